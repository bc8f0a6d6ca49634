// STAND-IN: robocopy.exe para Mono/Linux. Não é o robocopy do Windows: é um substituto pequeno que faz
// a cópia de verdade com os argumentos que o runner (BuildRobocopyArguments) escreve, e só esses:
//   "SRC" "DST" /MIR|/E /XJ /MT:n /FFT /R:n /W:n /BYTES /NP /NDL [/L] [/XD nome…] [/XF padrão…] "/UNILOG:arquivo"
// Copia a árvore de SRC em DST (arquivo novo, ou de tamanho ou data diferente, com folga de 2 s do /FFT),
// /MIR apaga do destino o que a origem não tem mais, /L só conta, /XD e /XF excluem, /XJ não segue links,
// /R e /W repetem uma falha. Grava o UNILOG em UTF-16 LE com a tabela de totais do robocopy e sai com
// o código dele: 1 copiou, 2 extras, 8 falhas (somados), 16 erro fatal. /MT, /BYTES, /NP e /NDL são aceitos.
// O Mono, ao partir a linha de comando do runner, lê "\\" entre aspas como "\": um caminho que chega com uma
// só barra invertida no início é um UNC ("\\servidor\pasta", neste host uma pasta com esse nome) e a recupera.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Robocopy
{
    private static bool mirror, listOnly, noJunctions;
    private static int retries = 1000000, waitSeconds = 30;
    private static readonly List<Regex> excludedDirs = new List<Regex>();
    private static readonly List<Regex> excludedFiles = new List<Regex>();
    // Linhas da tabela: Total, Copied, Skipped, Mismatch, FAILED, Extras
    private static readonly long[] dirs = new long[6], files = new long[6], bytes = new long[6];
    private static readonly StringBuilder log = new StringBuilder();

    private static int Main(string[] args)
    {
        string logFile = null;
        try
        {
            if (args.Length < 2) throw new ArgumentException("Uso: robocopy ORIGEM DESTINO [opções]");
            string source = Unc(args[0]), dest = Unc(args[1]);
            List<Regex> list = null;
            for (int i = 2; i < args.Length; i++)
            {
                string a = args[i];
                string upper = a.ToUpperInvariant();
                if (upper.StartsWith("/UNILOG:")) { logFile = Unc(a.Substring(8)); list = null; }
                else if (upper == "/XD") list = excludedDirs;
                else if (upper == "/XF") list = excludedFiles;
                else if (upper == "/MIR") { mirror = true; list = null; }
                else if (upper == "/L") { listOnly = true; list = null; }
                else if (upper == "/XJ") { noJunctions = true; list = null; }
                else if (upper.StartsWith("/R:")) { retries = int.Parse(a.Substring(3)); list = null; }
                else if (upper.StartsWith("/W:")) { waitSeconds = int.Parse(a.Substring(3)); list = null; }
                else if (upper == "/E" || upper == "/FFT" || upper == "/BYTES" || upper == "/NP" || upper == "/NDL" || upper.StartsWith("/MT:")) list = null;
                else if (list != null) list.Add(Wildcard(a));
                else throw new ArgumentException("Parâmetro inválido: " + a);
            }

            log.AppendLine("-------------------------------------------------------------------------------");
            log.AppendLine("   ROBOCOPY (stand-in)");
            log.AppendLine("-------------------------------------------------------------------------------");
            log.AppendLine("  Started : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log.AppendLine("   Source : " + source);
            log.AppendLine("     Dest : " + dest);
            log.AppendLine("  Options : " + string.Join(" ", args, 2, args.Length - 2));
            log.AppendLine();
            if (!Directory.Exists(source))
            {
                log.AppendLine("ERROR : Source directory does not exist: " + source);
                return Finish(logFile, 16);
            }

            Sync(source, dest);
            int code = (files[1] > 0 ? 1 : 0) + (files[5] + dirs[5] > 0 ? 2 : 0) + (files[4] + dirs[4] > 0 ? 8 : 0);
            return Finish(logFile, code);
        }
        catch (Exception ex)
        {
            log.AppendLine("ERROR : " + ex.Message);
            Console.Error.WriteLine("ERROR : " + ex.Message);
            return Finish(logFile, 16);
        }
    }

    private static string Unc(string path)
    {
        return path.StartsWith("\\") && !path.StartsWith("\\\\") ? "\\" + path : path;
    }

    private static Regex Wildcard(string pattern)
    {
        return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
    }

    private static bool Excluded(List<Regex> patterns, string path)
    {
        string name = Path.GetFileName(path);
        foreach (Regex r in patterns)
            if (r.IsMatch(name) || r.IsMatch(path)) return true;
        return false;
    }

    private static void Sync(string src, string dst)
    {
        dirs[0]++;
        if (!Directory.Exists(dst))
        {
            dirs[1]++;
            if (!listOnly) Directory.CreateDirectory(dst);
        }
        else dirs[2]++;

        HashSet<string> names = new HashSet<string>();
        foreach (string file in Directory.GetFiles(src))
        {
            string name = Path.GetFileName(file);
            if (Excluded(excludedFiles, file)) continue;
            names.Add(name);
            FileInfo s = new FileInfo(file);
            FileInfo d = new FileInfo(Path.Combine(dst, name));
            files[0]++;
            bytes[0] += s.Length;
            if (d.Exists && d.Length == s.Length && Math.Abs((d.LastWriteTimeUtc - s.LastWriteTimeUtc).TotalSeconds) <= 2)
            {
                files[2]++;
                bytes[2] += s.Length;
                continue;
            }
            log.AppendLine(string.Format("\t    {0,-12}{1,14}\t{2}", d.Exists ? "Newer" : "New File", s.Length, file));
            if (listOnly || CopyWithRetries(s, d.FullName))
            {
                files[1]++;
                bytes[1] += s.Length;
            }
            else
            {
                files[4]++;
                bytes[4] += s.Length;
            }
        }

        foreach (string dir in Directory.GetDirectories(src))
        {
            if (Excluded(excludedDirs, dir)) continue;
            if (noJunctions && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
            names.Add(Path.GetFileName(dir));
            Sync(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }

        if (!mirror || !Directory.Exists(dst)) return;
        foreach (string file in Directory.GetFiles(dst))
        {
            if (names.Contains(Path.GetFileName(file)) || Excluded(excludedFiles, file)) continue;
            files[5]++;
            log.AppendLine("\t*EXTRA File \t" + file);
            if (!listOnly) File.Delete(file);
        }
        foreach (string dir in Directory.GetDirectories(dst))
        {
            if (names.Contains(Path.GetFileName(dir)) || Excluded(excludedDirs, dir)) continue;
            dirs[5]++;
            log.AppendLine("\t*EXTRA Dir  \t" + dir);
            if (!listOnly) Directory.Delete(dir, true);
        }
    }

    private static bool CopyWithRetries(FileInfo source, string target)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                source.CopyTo(target, true);
                File.SetLastWriteTimeUtc(target, source.LastWriteTimeUtc);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log.AppendLine("ERROR : copiando " + source.FullName + ": " + ex.Message);
                if (attempt >= retries) return false;
                Thread.Sleep(waitSeconds * 1000);
            }
        }
    }

    private static int Finish(string logFile, int code)
    {
        log.AppendLine();
        log.AppendLine("------------------------------------------------------------------------------");
        log.AppendLine();
        log.AppendLine("               Total    Copied   Skipped  Mismatch    FAILED    Extras");
        log.AppendLine(Row("Dirs :", dirs));
        log.AppendLine(Row("Files :", files));
        log.AppendLine(Row("Bytes :", bytes));
        log.AppendLine("   Ended : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        if (logFile != null)
        {
            try { File.WriteAllText(logFile, log.ToString(), Encoding.Unicode); }
            catch (Exception ex) { Console.Error.WriteLine("ERROR : UNILOG " + logFile + ": " + ex.Message); }
        }
        return code;
    }

    private static string Row(string title, long[] values)
    {
        StringBuilder sb = new StringBuilder(title.PadLeft(10));
        foreach (long v in values) sb.Append(" ").Append(v.ToString().PadLeft(9));
        return sb.ToString();
    }
}
