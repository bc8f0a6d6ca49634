/*
 * Manages one Windows scheduled task, under a fixed name, by running schtasks.exe. The two create
 * methods turn a ScheduleConfig into task XML through BuildTaskXml, which uses BuildDaysOfWeekXml
 * for weekly runs. They write that XML to a uniquely named temp file and register it with /create
 * /xml /f, so the same call both creates and replaces the task. The plain variant captures output
 * and flags access-denied failures, so a caller can retry through the elevated variant.
 * QueryTaskInfo reads status and next run from a CSV query, then turns the XML query back into a
 * ScheduleConfig with ParseTaskXml, the inverse of BuildTaskXml. DeleteTask removes the task with
 * that same name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace DalmeRo.Common
{
    /// <summary>
    /// Helper para criar, consultar e deletar tarefas agendadas do Windows via schtasks.exe.
    /// </summary>
    public static class ScheduleHelper
    {
        /// <summary>
        /// Returns true only when schtasks exits with code 0. Otherwise message holds the combined
        /// error output, or the exit code when there is no output. Exceptions, such as a failed
        /// temp write, end up in message. accessDenied is set when the output contains the
        /// Portuguese or English access-denied wording, which lets a caller fall back to
        /// CreateOrUpdateTaskElevated.
        /// </summary>
        public static bool CreateOrUpdateTask(ScheduleConfig sched, string runnerExePath, out string message, out bool accessDenied)
        {
            message = "";
            accessDenied = false;
            // A null config is replaced by defaults, so BuildTaskXml always receives an object.
            if (sched == null) { sched = new ScheduleConfig(); }
            if (string.IsNullOrEmpty(runnerExePath))
            {
                // With no runner path given, the runner executable inside the install directory is
                // used.
                runnerExePath = Path.Combine(AppConstants.GetInstallDir(), "BRINENOBackupRunner.exe");
            }

            // This name is repeated in CreateOrUpdateTaskElevated, DeleteTask and QueryTaskInfo.
            // Changing it in one place only would leave the other methods working on a different
            // task.
            string taskName = "BRINENO_Backup_Total_Daily";
            // The GUID in the name keeps simultaneous calls from writing to the same temp file.
            string tempXmlFile = Path.Combine(Path.GetTempPath(), "brineno_task_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                string xml = BuildTaskXml(sched, runnerExePath);
                // Encoding.Unicode writes UTF-16, which agrees with the encoding named in the XML
                // prolog built by BuildTaskXml.
                File.WriteAllText(tempXmlFile, xml, Encoding.Unicode);
                // /f overwrites an existing task of the same name instead of failing, which is
                // what makes this an update as well as a create.
                string args = string.Format("/create /tn \"{0}\" /xml \"{1}\" /f", taskName, tempXmlFile);
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read to the end before WaitForExit, so the wait only starts
                    // after schtasks has closed its output.
                    string stdout = p.StandardOutput.ReadToEnd();
                    string stderr = p.StandardError.ReadToEnd();
                    p.WaitForExit(10000);
                    if (p.ExitCode == 0)
                    {
                        message = string.Format("Tarefa agendada com sucesso para {0:D2}:{1:D2}.", sched.Hour, sched.Minute);
                        return true;
                    }
                    else
                    {
                        // stderr comes first so the error text leads the message; Trim makes
                        // output that is all whitespace count as empty.
                        string combined = (stderr + " " + stdout).Trim();
                        // Both wordings are checked because schtasks prints its messages in the
                        // system language.
                        if (combined.IndexOf("Acesso negado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            combined.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            accessDenied = true;
                        }
                        message = string.IsNullOrEmpty(combined) ? "schtasks retornou código " + p.ExitCode : combined;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            finally
            {
                // The finally block deletes the temp file on success, on failure and after an
                // exception. Cleanup errors are swallowed so they never replace the real result.
                try { if (File.Exists(tempXmlFile)) File.Delete(tempXmlFile); } catch { /* ignore cleanup errors */ }
            }
        }

        /// <summary>
        /// Same XML and schtasks arguments as CreateOrUpdateTask, but the process is launched
        /// through the shell with the runas verb, which requests elevation. Because UseShellExecute
        /// is true, output cannot be redirected, so a failure message carries only the exit code.
        /// If elevation is refused, Process.Start throws and message receives the exception text.
        /// </summary>
        public static bool CreateOrUpdateTaskElevated(ScheduleConfig sched, string runnerExePath, out string message)
        {
            message = "";
            if (sched == null) { sched = new ScheduleConfig(); }
            if (string.IsNullOrEmpty(runnerExePath))
            {
                runnerExePath = Path.Combine(AppConstants.GetInstallDir(), "BRINENOBackupRunner.exe");
            }

            string taskName = "BRINENO_Backup_Total_Daily";
            // The XML is built before the try block, so an exception from BuildTaskXml here
            // reaches the caller instead of message.
            string xml = BuildTaskXml(sched, runnerExePath);
            string tempXmlFile = Path.Combine(Path.GetTempPath(), "brineno_task_elev_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(tempXmlFile, xml, Encoding.Unicode);
                string args = string.Format("/create /tn \"{0}\" /xml \"{1}\" /f", taskName, tempXmlFile);
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                // The runas verb only takes effect together with UseShellExecute = true.
                psi.Verb = "runas";
                psi.UseShellExecute = true; // ShellExecute with runas verb
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(15000);
                    if (p.ExitCode == 0)
                    {
                        message = string.Format("Tarefa agendada (elevada) atualizada para {0:D2}:{1:D2}.", sched.Hour, sched.Minute);
                        return true;
                    }
                    else
                    {
                        message = "schtasks elevado retornou código " + p.ExitCode;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(tempXmlFile)) File.Delete(tempXmlFile); } catch { /* ignore cleanup errors */ }
            }
        }

        /// <summary>
        /// Deletes the fixed-name task with /f so no confirmation is asked. On a nonzero exit,
        /// message receives stderr, for example when the task does not exist. The uninstaller calls
        /// this and ignores the result.
        /// </summary>
        public static bool DeleteTask(out string message)
        {
            message = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", string.Format("/delete /tn \"{0}\" /f", "BRINENO_Backup_Total_Daily"));
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string stderr = p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    if (p.ExitCode == 0)
                    {
                        return true;
                    }
                    else
                    {
                        message = stderr;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The out values keep their defaults ("Não agendado", "Inexistente", null) when the task
        /// is missing or a query fails. The two queries run in separate try blocks, so a failure in
        /// the first does not prevent the schedule from being parsed.
        /// </summary>
        public static void QueryTaskInfo(out string nextRun, out string status, out ScheduleConfig parsedSchedule)
        {
            nextRun = "Não agendado";
            status = "Inexistente";
            parsedSchedule = null;

            // query CSV for status and next run
            try
            {
                // /fo CSV /NH prints one CSV row with no header, in the column order task name,
                // next run time, status. That is why indexes 1 and 2 are read below.
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", string.Format("/query /tn \"{0}\" /fo CSV /NH", "BRINENO_Backup_Total_Daily"));
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string stdout = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    if (p.ExitCode == 0 && !string.IsNullOrEmpty(stdout))
                    {
                        // Trim strips the trailing line break before the row is split.
                        string[] parts = ParseCsvLine(stdout.Trim());
                        // A row with fewer than three fields leaves the default values in place.
                        if (parts.Length >= 3)
                        {
                            nextRun = parts[1].Trim();
                            status = parts[2].Trim();
                        }
                    }
                }
            }
            catch { /* ignore */ }

            // query XML to parse start time
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", string.Format("/query /tn \"{0}\" /XML", "BRINENO_Backup_Total_Daily"));
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string stdout = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    if (p.ExitCode == 0 && !string.IsNullOrEmpty(stdout))
                    {
                        // Malformed XML makes ParseTaskXml throw; the surrounding catch swallows
                        // it and parsedSchedule stays null.
                        parsedSchedule = ParseTaskXml(stdout);
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Builds the complete task definition as text, with fixed settings and only the principal,
        /// the trigger and the command varying. The trigger starts today at the configured local
        /// time without an offset. For example, Hour 2 and Minute 5 give a StartBoundary of today's
        /// date followed by T02:05:00.
        /// </summary>
        private static string BuildTaskXml(ScheduleConfig sched, string runnerExePath)
        {
            // Invariant culture keeps the date in ISO digits whatever the user's locale; D2 pads
            // single-digit hours and minutes.
            string startBoundary = string.Format("{0}T{1:D2}:{2:D2}:00", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), sched.Hour, sched.Minute);
            string userBlock;
            if (sched.RunAsSystem)
            {
                // S-1-5-18 is the well-known LocalSystem SID, and HighestAvailable gives the task
                // an elevated token.
                userBlock = "      <UserId>S-1-5-18</UserId>\r\n      <RunLevel>HighestAvailable</RunLevel>";
            }
            else
            {
                // Uses the SID of the user running this code. InteractiveToken makes the task run
                // only while that user is logged on.
                string sid = WindowsIdentity.GetCurrent().User.Value;
                userBlock = string.Format("      <UserId>{0}</UserId>\r\n      <LogonType>InteractiveToken</LogonType>", System.Security.SecurityElement.Escape(sid));
            }

            string scheduleByBlock;
            // The comparison ignores case, and every other value, null included, produces a daily
            // trigger.
            if (string.Equals(sched.Frequency, "WEEKLY", StringComparison.OrdinalIgnoreCase))
            {
                // ScheduleByWeek
                string daysXml = BuildDaysOfWeekXml(sched.DaysOfWeek);
                // daysXml already ends each day element with a line break, so it fits between the
                // DaysOfWeek tags as is.
                scheduleByBlock = string.Format(
                    "      <ScheduleByWeek>\r\n" +
                    "        <DaysOfWeek>\r\n" +
                    "{0}" +
                    "        </DaysOfWeek>\r\n" +
                    "        <WeeksInterval>1</WeeksInterval>\r\n" +
                    "      </ScheduleByWeek>", daysXml);
            }
            else
            {
                // ScheduleByDay
                scheduleByBlock = "      <ScheduleByDay>\r\n        <DaysInterval>1</DaysInterval>\r\n      </ScheduleByDay>";
            }

            // Placeholders {0} to {4} are filled by string.Format, so any literal brace added to
            // this text must be doubled. IgnoreNew skips a trigger while a run is still active.
            // StartWhenAvailable runs a missed start later. PT12H ends a run after twelve hours.
            // The runner always receives the --scheduled argument.
            string template =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                "<Task version=\"1.3\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                "  <RegistrationInfo>\r\n" +
                "    <Description>Rotina automática de sincronização do {0}</Description>\r\n" +
                "  </RegistrationInfo>\r\n" +
                "  <Principals>\r\n" +
                "    <Principal id=\"Author\">\r\n" +
                "{1}\r\n" +
                "    </Principal>\r\n" +
                "  </Principals>\r\n" +
                "  <Settings>\r\n" +
                "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
                "    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
                "    <StartWhenAvailable>true</StartWhenAvailable>\r\n" +
                "    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n" +
                "    <IdleSettings>\r\n" +
                "      <StopOnIdleEnd>false</StopOnIdleEnd>\r\n" +
                "      <RestartOnIdle>false</RestartOnIdle>\r\n" +
                "    </IdleSettings>\r\n" +
                "    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
                "    <Enabled>true</Enabled>\r\n" +
                "    <Hidden>false</Hidden>\r\n" +
                "    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n" +
                "    <ExecutionTimeLimit>PT12H</ExecutionTimeLimit>\r\n" +
                "    <Priority>7</Priority>\r\n" +
                "  </Settings>\r\n" +
                "  <Triggers>\r\n" +
                "    <CalendarTrigger>\r\n" +
                "      <StartBoundary>{2}</StartBoundary>\r\n" +
                "      <Enabled>true</Enabled>\r\n" +
                "{3}\r\n" +
                "    </CalendarTrigger>\r\n" +
                "  </Triggers>\r\n" +
                "  <Actions Context=\"Author\">\r\n" +
                "    <Exec>\r\n" +
                "      <Command>{4}</Command>\r\n" +
                "      <Arguments>--scheduled</Arguments>\r\n" +
                "    </Exec>\r\n" +
                "  </Actions>\r\n" +
                "</Task>";

            // Plain values are XML-escaped, for example an ampersand in the runner path. userBlock
            // and scheduleByBlock go in unescaped because they are markup.
            return string.Format(template,
                System.Security.SecurityElement.Escape("BRINENO Backup Total"),
                userBlock,
                startBoundary,
                scheduleByBlock,
                System.Security.SecurityElement.Escape(runnerExePath));
        }

        /// <summary>
        /// Reads a comma-separated list of three-letter English day codes, ignoring case, and emits
        /// the matching elements in fixed Sunday-to-Saturday order. For example, "sat, sun" gives
        /// Sunday then Saturday. A null or empty list defaults to Monday to Friday. The default
        /// applies only when the set is empty, so a list of unrecognized codes produces no day
        /// elements.
        /// </summary>
        private static string BuildDaysOfWeekXml(string daysCsv)
        {
            HashSet<string> selectedDays = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(daysCsv))
            {
                foreach (var d in daysCsv.Split(','))
                {
                    selectedDays.Add(d.Trim().ToUpperInvariant());
                }
            }

            if (selectedDays.Count == 0)
            {
                selectedDays.Add("MON");
                selectedDays.Add("TUE");
                selectedDays.Add("WED");
                selectedDays.Add("THU");
                selectedDays.Add("FRI");
            }

            StringBuilder sb = new StringBuilder();
            if (selectedDays.Contains("SUN")) sb.AppendLine("          <Sunday />");
            if (selectedDays.Contains("MON")) sb.AppendLine("          <Monday />");
            if (selectedDays.Contains("TUE")) sb.AppendLine("          <Tuesday />");
            if (selectedDays.Contains("WED")) sb.AppendLine("          <Wednesday />");
            if (selectedDays.Contains("THU")) sb.AppendLine("          <Thursday />");
            if (selectedDays.Contains("FRI")) sb.AppendLine("          <Friday />");
            if (selectedDays.Contains("SAT")) sb.AppendLine("          <Saturday />");
            return sb.ToString();
        }

        /// <summary>
        /// Reads back only what BuildTaskXml writes: start time, principal and weekly days. Fields
        /// that are not found keep the ScheduleConfig defaults. Setting XmlResolver to null stops
        /// any external references in the document from being resolved. LoadXml throws on malformed
        /// text, and the caller handles that.
        /// </summary>
        private static ScheduleConfig ParseTaskXml(string xmlText)
        {
            ScheduleConfig result = new ScheduleConfig();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlText);

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            // The task XML uses a default namespace, so every XPath step needs the t prefix;
            // unprefixed names would match nothing.
            nsMgr.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");

            // StartBoundary
            XmlNode startNode = doc.SelectSingleNode("//t:CalendarTrigger/t:StartBoundary", nsMgr);
            if (startNode != null)
            {
                DateTime dt;
                // Only the hour and minute are kept; the date part of StartBoundary is dropped.
                if (DateTime.TryParse(startNode.InnerText.Trim(), out dt))
                {
                    result.Hour = dt.Hour;
                    result.Minute = dt.Minute;
                }
            }

            // User SID in Principal
            XmlNode sidNode = doc.SelectSingleNode("//t:Principals/t:Principal/t:UserId", nsMgr);
            // Any other UserId, or a missing one, is read as running as the user.
            if (sidNode != null && sidNode.InnerText.Trim().Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase))
            {
                result.RunAsSystem = true;
            }
            else
            {
                result.RunAsSystem = false;
            }

            // Frequency and DaysOfWeek
            XmlNode weekNode = doc.SelectSingleNode("//t:CalendarTrigger/t:ScheduleByWeek", nsMgr);
            // The absence of ScheduleByWeek is read as DAILY. Days are collected in Sunday-first
            // order, so Monday and Friday become "MON,FRI", which BuildDaysOfWeekXml turns back
            // into the same elements.
            if (weekNode != null)
            {
                result.Frequency = "WEEKLY";
                List<string> days = new List<string>();
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Sunday", nsMgr) != null) days.Add("SUN");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Monday", nsMgr) != null) days.Add("MON");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Tuesday", nsMgr) != null) days.Add("TUE");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Wednesday", nsMgr) != null) days.Add("WED");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Thursday", nsMgr) != null) days.Add("THU");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Friday", nsMgr) != null) days.Add("FRI");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Saturday", nsMgr) != null) days.Add("SAT");
                result.DaysOfWeek = string.Join(",", days.ToArray());
            }
            else
            {
                result.Frequency = "DAILY";
            }

            return result;
        }

        /// <summary>
        /// Splits on commas outside quotes. Quote characters only toggle the quoted state and are
        /// dropped, so "\"a,b\",\"c\"" yields a,b and c.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            // Simple CSV split handling quoted fields
            List<string> parts = new List<string>();
            bool inQuotes = false;
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field is added after the loop, so an empty line yields one empty field
            // rather than none.
            parts.Add(current.ToString());
            return parts.ToArray();
        }
    }
}
