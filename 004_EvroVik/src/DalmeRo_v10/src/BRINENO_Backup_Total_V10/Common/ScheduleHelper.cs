/*
 * Manages one fixed-name Windows scheduled task by driving schtasks.exe. CreateOrUpdateTask and
 * its elevated twin render a ScheduleConfig into Task Scheduler XML through BuildTaskXml, write it
 * to a uniquely named temp file, register it with /create /xml /f and then delete the file.
 * QueryTaskInfo reads the same task back twice: once as a headerless CSV row for the next-run time
 * and status, and once as XML that ParseTaskXml turns back into a ScheduleConfig. BuildTaskXml and
 * ParseTaskXml mirror each other on trigger time, SYSTEM principal and daily versus weekly days,
 * so a config written by one reads back through the other. Failures are reported mainly through
 * return values and out strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Security;
using System.Xml;
using System.Text;

namespace DalmeRo.Common
{
    public static class ScheduleHelper
    {
        /// <summary>
        /// Cria ou atualiza a tarefa agendada no Windows Task Scheduler.
        /// Retorna true se sucesso. Se out accessDenied=true, indica que o erro foi por falta de privilégios.
        /// </summary>
        public static bool CreateOrUpdateTask(ScheduleConfig sched, string runnerExePath, out string message, out bool accessDenied)
        {
            message = "";
            accessDenied = false;
            // A null config is replaced by a fresh ScheduleConfig, so the task is built from that
            // type's defaults instead of failing.
            if (sched == null) sched = new ScheduleConfig();
            // An empty runner path falls back to the runner executable inside the directory
            // returned by AppConstants.GetInstallDir.
            if (string.IsNullOrEmpty(runnerExePath))
                runnerExePath = Path.Combine(AppConstants.GetInstallDir(), "BRINENOBackupRunner.exe");

            string xml = BuildTaskXml(sched, runnerExePath);
            // The GUID in the file name keeps repeated or concurrent calls from overwriting each
            // other's XML; the finally block removes the file whatever the outcome.
            string tmpXml = Path.Combine(Path.GetTempPath(), "brineno_task_" + Guid.NewGuid().ToString("N") + ".xml");

            try
            {
                // Encoding.Unicode writes UTF-16, matching the encoding declared in the XML prolog
                // that BuildTaskXml emits.
                File.WriteAllText(tmpXml, xml, Encoding.Unicode);
                // /f replaces an existing task of the same name, which is what makes this
                // create-or-update rather than create-only.
                string args = string.Format(@"/create /tn ""{0}"" /xml ""{1}"" /f", "BRINENO_Backup_Total_Daily", tmpXml);

                using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }))
                {
                    // The redirected streams are drained before WaitForExit, because waiting first
                    // could stall if the child blocks while writing to a full pipe.
                    string output = p.StandardOutput.ReadToEnd();
                    string error = p.StandardError.ReadToEnd();
                    p.WaitForExit(10000);
                    if (p.ExitCode == 0)
                    {
                        message = "Tarefa agendada com sucesso para " + string.Format("{0:D2}:{1:D2}", sched.Hour, sched.Minute) + ".";
                        return true;
                    }
                    // Stderr and stdout are joined so that both the access check and the returned
                    // message see text from either stream.
                    string combined = (error + " " + output).Trim();
                    // Access denial is recognised only by matching the Portuguese or English
                    // schtasks wording, so that accessDenied can signal a privilege problem; any
                    // other display language leaves it false.
                    if (combined.IndexOf("Acesso negado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        combined.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        accessDenied = true;
                    }
                    // If schtasks printed nothing, the message falls back to the bare exit code.
                    message = string.IsNullOrEmpty(combined) ? ("schtasks retornou código " + p.ExitCode) : combined;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            finally
            {
                // Delete errors are swallowed so that cleanup never replaces the result or message
                // already set above.
                try { if (File.Exists(tmpXml)) File.Delete(tmpXml); } catch { }
            }
        }

        /// <summary>
        /// Tenta criar a tarefa agendada executando schtasks.exe com privilégios elevados (Verb=runas).
        /// </summary>
        public static bool CreateOrUpdateTaskElevated(ScheduleConfig sched, string runnerExePath, out string message)
        {
            message = "";
            if (sched == null) sched = new ScheduleConfig();
            if (string.IsNullOrEmpty(runnerExePath))
                runnerExePath = Path.Combine(AppConstants.GetInstallDir(), "BRINENOBackupRunner.exe");

            // Uses the same XML and temp-file scheme as CreateOrUpdateTask, with its own file-name
            // prefix.
            string xml = BuildTaskXml(sched, runnerExePath);
            string tmpXml = Path.Combine(Path.GetTempPath(), "brineno_task_elev_" + Guid.NewGuid().ToString("N") + ".xml");

            try
            {
                File.WriteAllText(tmpXml, xml, Encoding.Unicode);
                string args = string.Format(@"/create /tn ""{0}"" /xml ""{1}"" /f", "BRINENO_Backup_Total_Daily", tmpXml);

                // Verb runas needs UseShellExecute = true, which rules out redirecting output, so
                // only the exit code comes back and the message cannot carry schtasks' own text.
                using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    p.WaitForExit(15000);
                    if (p.ExitCode == 0)
                    {
                        message = "Tarefa agendada (elevada) atualizada para " + string.Format("{0:D2}:{1:D2}", sched.Hour, sched.Minute) + ".";
                        return true;
                    }
                    message = "schtasks elevado retornou código " + p.ExitCode;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // This also covers a declined elevation prompt, which Process.Start reports by
                // throwing.
                message = ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(tmpXml)) File.Delete(tmpXml); } catch { }
            }
        }

        /// <summary>
        /// Removes the task by its fixed name, with /f suppressing the confirmation prompt; on
        /// failure the message is schtasks' stderr text, which can be empty.
        /// </summary>
        public static bool DeleteTask(out string message)
        {
            message = "";
            try
            {
                string args = string.Format(@"/delete /tn ""{0}"" /f", "BRINENO_Backup_Total_Daily");
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string error = p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                    if (p.ExitCode == 0) return true;
                    message = error;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The outs get placeholder texts and a null schedule first, so a missing task or any
        /// failed query leaves those values in place.
        /// </summary>
        public static void QueryTaskInfo(out string nextRun, out string status, out ScheduleConfig parsedSchedule)
        {
            nextRun = "Não agendado";
            status = "Inexistente";
            parsedSchedule = null;

            // Query CSV do comando schtasks
            try
            {
                // /fo CSV /NH prints one row without a header. Fields 1 and 2 are taken as the
                // next run time and the status, e.g. "task","10:00","Ready" yields 10:00 and
                // Ready; a row with fewer than three fields keeps the placeholders.
                string args = string.Format(@"/query /tn ""{0}"" /fo CSV /NH", "BRINENO_Backup_Total_Daily");
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    if (p.ExitCode == 0 && !string.IsNullOrEmpty(output))
                    {
                        string[] parts = ParseCsvLine(output.Trim());
                        if (parts.Length >= 3)
                        {
                            nextRun = parts[1].Trim();
                            status = parts[2].Trim();
                        }
                    }
                }
            }
            catch { }

            // Tentar extrair via XML para obter Horas/Dias da Semana originais
            try
            {
                // A second query fetches the registered XML, because the CSV row does not carry
                // the hour, run mode or weekdays.
                string args = string.Format(@"/query /tn ""{0}"" /XML", "BRINENO_Backup_Total_Daily");
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string xmlText = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    if (p.ExitCode == 0 && !string.IsNullOrEmpty(xmlText))
                    {
                        // Malformed XML makes LoadXml throw inside ParseTaskXml; the catch below
                        // swallows that and parsedSchedule stays null.
                        parsedSchedule = ParseTaskXml(xmlText);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the full task definition. Because it is registered with /xml /f, every setting
        /// written here replaces whatever the previous task had.
        /// </summary>
        private static string BuildTaskXml(ScheduleConfig sched, string runnerExePath)
        {
            // Compõe StartBoundary em formato local (sem DateTimeOffset)
            string boundary = string.Format("{0}T{1:D2}:{2:D2}:00", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), sched.Hour, sched.Minute);

            // Configurações específicas do modo de execução
            string principalXml;
            // The SYSTEM branch uses the well-known LocalSystem SID with no LogonType, so the task
            // can run with nobody logged on. The user branch binds to the calling process's SID
            // with InteractiveToken, so it runs only inside that user's session.
            if (sched.RunAsSystem)
            {
                principalXml = "      <UserId>S-1-5-18</UserId>\r\n" +
                               "      <RunLevel>HighestAvailable</RunLevel>";
            }
            else
            {
                string currentUserSid = WindowsIdentity.GetCurrent().User.Value;
                principalXml = string.Format("      <UserId>{0}</UserId>\r\n" +
                                             "      <LogonType>InteractiveToken</LogonType>",
                                             SecurityElement.Escape(currentUserSid));
            }

            // Agendamento
            string scheduleXml;
            // Only WEEKLY, in any letter case, produces a weekly trigger; any other value,
            // including null, becomes a trigger that fires every day.
            if (string.Equals(sched.Frequency, "WEEKLY", StringComparison.OrdinalIgnoreCase))
            {
                string daysXml = BuildDaysOfWeekXml(sched.DaysOfWeek);
                scheduleXml = "      <ScheduleByWeek>\r\n" +
                              "        <DaysOfWeek>\r\n" + daysXml + "        </DaysOfWeek>\r\n" +
                              "        <WeeksInterval>1</WeeksInterval>\r\n" +
                              "      </ScheduleByWeek>";
            }
            else
            {
                scheduleXml = "      <ScheduleByDay>\r\n" +
                              "        <DaysInterval>1</DaysInterval>\r\n" +
                              "      </ScheduleByDay>";
            }

            // Exec e argumentos seguros
            string exeCmd = SecurityElement.Escape(runnerExePath);
            // The runner is always started with the --scheduled argument.
            string cmdArgs = "--scheduled";

            // Placeholders {0} to {5} are the description name, principal, start boundary,
            // schedule, command and arguments; the template has no other braces, so Format needs
            // no escaping. IgnoreNew skips a start while a run is still going, StartWhenAvailable
            // runs a missed start later, and PT12H caps one run at twelve hours.
            string xml = string.Format(
@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.3"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Description>Rotina automática de sincronização do {0}</Description>
  </RegistrationInfo>
  <Principals>
    <Principal id=""Author"">
{1}
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings>
      <StopOnIdleEnd>false</StopOnIdleEnd>
      <RestartOnIdle>false</RestartOnIdle>
    </IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <ExecutionTimeLimit>PT12H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Triggers>
    <CalendarTrigger>
      <StartBoundary>{2}</StartBoundary>
      <Enabled>true</Enabled>
{3}
    </CalendarTrigger>
  </Triggers>
  <Actions Context=""Author"">
    <Exec>
      <Command>{4}</Command>
      <Arguments>{5}</Arguments>
    </Exec>
  </Actions>
</Task>",
                SecurityElement.Escape("BRINENO Backup Total"),
                principalXml,
                boundary,
                scheduleXml,
                exeCmd,
                cmdArgs);

            return xml;
        }

        /// <summary>
        /// Turns a comma list such as "mon, Wed,fri" into day elements in Sunday-to-Saturday order.
        /// Tokens are trimmed and upper-cased, duplicates collapse in the set, and unknown tokens
        /// are dropped. A null or empty list defaults to Monday to Friday, but a list holding only
        /// unknown tokens or blanks (e.g. ",") is not empty and so yields no day elements.
        /// </summary>
        private static string BuildDaysOfWeekXml(string daysCsv)
        {
            HashSet<string> days = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(daysCsv))
            {
                foreach (string d in daysCsv.Split(','))
                {
                    days.Add(d.Trim().ToUpperInvariant());
                }
            }
            if (days.Count == 0)
            {
                days.Add("MON");
                days.Add("TUE");
                days.Add("WED");
                days.Add("THU");
                days.Add("FRI");
            }

            StringBuilder sb = new StringBuilder();
            if (days.Contains("SUN")) sb.AppendLine("          <Sunday />");
            if (days.Contains("MON")) sb.AppendLine("          <Monday />");
            if (days.Contains("TUE")) sb.AppendLine("          <Tuesday />");
            if (days.Contains("WED")) sb.AppendLine("          <Wednesday />");
            if (days.Contains("THU")) sb.AppendLine("          <Thursday />");
            if (days.Contains("FRI")) sb.AppendLine("          <Friday />");
            if (days.Contains("SAT")) sb.AppendLine("          <Saturday />");
            return sb.ToString();
        }

        /// <summary>
        /// Reverses BuildTaskXml. The time comes from the first CalendarTrigger StartBoundary,
        /// RunAsSystem from whether the principal's UserId is the LocalSystem SID, and Frequency
        /// from whether a ScheduleByWeek element is present. Anything the XML lacks keeps
        /// ScheduleConfig's defaults.
        /// </summary>
        private static ScheduleConfig ParseTaskXml(string xmlText)
        {
            ScheduleConfig sched = new ScheduleConfig();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlText);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Task XML uses a default namespace, so XPath needs a prefix bound to it; unprefixed
            // queries would match nothing.
            nsmgr.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");

            XmlNode boundaryNode = doc.SelectSingleNode("//t:CalendarTrigger/t:StartBoundary", nsmgr);
            if (boundaryNode != null)
            {
                DateTime dt;
                // A StartBoundary that does not parse leaves Hour and Minute at their defaults.
                if (DateTime.TryParse(boundaryNode.InnerText.Trim(), out dt))
                {
                    sched.Hour = dt.Hour;
                    sched.Minute = dt.Minute;
                }
            }

            XmlNode userIdNode = doc.SelectSingleNode("//t:Principals/t:Principal/t:UserId", nsmgr);
            if (userIdNode != null && userIdNode.InnerText.Trim().Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase))
            {
                sched.RunAsSystem = true;
            }
            else
            {
                sched.RunAsSystem = false;
            }

            XmlNode weekNode = doc.SelectSingleNode("//t:CalendarTrigger/t:ScheduleByWeek", nsmgr);
            if (weekNode != null)
            {
                sched.Frequency = "WEEKLY";
                List<string> days = new List<string>();
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Sunday", nsmgr) != null) days.Add("SUN");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Monday", nsmgr) != null) days.Add("MON");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Tuesday", nsmgr) != null) days.Add("TUE");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Wednesday", nsmgr) != null) days.Add("WED");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Thursday", nsmgr) != null) days.Add("THU");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Friday", nsmgr) != null) days.Add("FRI");
                if (weekNode.SelectSingleNode("t:DaysOfWeek/t:Saturday", nsmgr) != null) days.Add("SAT");
                // Days are joined again in Sunday-first order, e.g. Monday and Friday give
                // "MON,FRI", the same tokens BuildDaysOfWeekXml accepts.
                sched.DaysOfWeek = string.Join(",", days.ToArray());
            }
            else
            {
                // Any trigger that is not weekly, and a task with no calendar trigger at all,
                // reads back as DAILY.
                sched.Frequency = "DAILY";
            }

            return sched;
        }

        /// <summary>
        /// Splits one CSV line. Each quote flips quoted mode and is itself dropped, and commas
        /// split fields only outside quotes, so a doubled quote inside a field disappears instead
        /// of becoming a literal quote.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            List<string> parts = new List<string>();
            bool inQuotes = false;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { inQuotes = !inQuotes; }
                else if (c == ',' && !inQuotes) { parts.Add(sb.ToString()); sb.Clear(); }
                else { sb.Append(c); }
            }
            // The last field has no trailing comma, so it is added after the loop; an empty line
            // yields a single empty field.
            parts.Add(sb.ToString());
            return parts.ToArray();
        }
    }
}
