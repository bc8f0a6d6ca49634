// STAND-IN: schtasks.exe para Mono/Linux. Não é o Agendador de Tarefas do Windows: guarda cada tarefa como
// o seu XML numa pasta (SCHTASKS_STUB_DIR, senão ~/.schtasks-stub) e atende só às chamadas do ScheduleHelper:
//   /create /tn NOME /xml ARQUIVO /f      grava (ou substitui) a tarefa
//   /query /tn NOME /fo CSV /NH           "\NOME","<próxima execução>","Ready"
//   /query /tn NOME /XML                  o XML gravado
//   /delete /tn NOME /f                   remove a tarefa
// A próxima execução sai do XML: a hora do StartBoundary no próximo dia que ScheduleByDay ou ScheduleByWeek
// permite. Nada é executado na hora marcada: não há serviço de agendamento neste host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

internal static class Schtasks
{
    private const string TaskNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    private static int Main(string[] args)
    {
        Dictionary<string, string> opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        for (int i = 1; i < args.Length; i++)
        {
            string key = args[i].ToLowerInvariant();
            bool takesValue = key == "/tn" || key == "/fo" || (key == "/xml" && verb == "/create");
            opts[key] = takesValue && i + 1 < args.Length ? args[++i] : "";
        }

        string name;
        if (!opts.TryGetValue("/tn", out name) || name.Length == 0) return Fail("Invalid syntax. /TN is required.");
        string dir = Environment.GetEnvironmentVariable("SCHTASKS_STUB_DIR");
        if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".schtasks-stub");
        string taskFile = Path.Combine(dir, name.Trim('\\') + ".xml");

        try
        {
            if (verb == "/create" && opts.ContainsKey("/xml"))
            {
                string xml = File.ReadAllText(opts["/xml"]);
                Load(xml);
                Directory.CreateDirectory(dir);
                File.WriteAllText(taskFile, xml, Encoding.Unicode);
                Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" has successfully been created.");
                return 0;
            }
            if (verb != "/query" && verb != "/delete") return Fail("Invalid argument/option - '" + verb + "'.");
            if (!File.Exists(taskFile)) return Fail("The system cannot find the file specified.");
            if (verb == "/delete")
            {
                File.Delete(taskFile);
                Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" was successfully deleted.");
            }
            else if (opts.ContainsKey("/xml"))
            {
                Console.Write(File.ReadAllText(taskFile));
            }
            else
            {
                Console.WriteLine("\"\\{0}\",\"{1:dd/MM/yyyy HH:mm:ss}\",\"Ready\"", name.Trim('\\'), NextRun(Load(File.ReadAllText(taskFile)), DateTime.Now));
            }
            return 0;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is XmlException || ex is FormatException)
        {
            return Fail(ex.Message);
        }
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("ERROR: " + message);
        return 1;
    }

    private static XmlDocument Load(string xml)
    {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(xml);
        return doc;
    }

    private static DateTime NextRun(XmlDocument doc, DateTime now)
    {
        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("t", TaskNs);
        XmlNode start = doc.SelectSingleNode("//t:CalendarTrigger/t:StartBoundary", ns);
        if (start == null) throw new FormatException("A tarefa não tem CalendarTrigger/StartBoundary.");
        TimeSpan timeOfDay = DateTime.Parse(start.InnerText.Trim()).TimeOfDay;

        XmlNode days = doc.SelectSingleNode("//t:CalendarTrigger/t:ScheduleByWeek/t:DaysOfWeek", ns);
        for (int offset = 0; offset <= 7; offset++)
        {
            DateTime candidate = now.Date.AddDays(offset) + timeOfDay;
            if (candidate <= now) continue;
            if (days == null || days.SelectSingleNode("t:" + candidate.DayOfWeek, ns) != null) return candidate;
        }
        throw new FormatException("ScheduleByWeek sem nenhum dia da semana.");
    }
}
