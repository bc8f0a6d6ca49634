/*
 * Installer entry point: it builds default InstallOptions and overrides them from command-line
 * switches. It then shows a help box, runs InstallEngine.Execute directly in silent mode, or opens
 * InstallerForm with the options. Switches are matched case-insensitively after trimming, unknown
 * ones are ignored, and when a switch repeats the last one wins. The exit code is 1 only for a
 * failed silent install; help, a successful silent install and the form path all return 0.
 */
using System;
using System.Windows.Forms;
using DalmeRo.Common;

namespace DalmeRo.Installer
{
    /// <summary>
    /// Carries the installer's choices from the command line into InstallEngine or the form; each
    /// property starts from the value set in the constructor.
    /// </summary>
    public class InstallOptions
    {
        public bool Silent { get; set; }
        public string InstallDir { get; set; }
        public int ScheduleHour { get; set; }
        public int ScheduleMinute { get; set; }
        public bool RunAsSystem { get; set; }
        public bool CreateDesktopShortcut { get; set; }
        public bool LaunchAfterInstall { get; set; }

        public InstallOptions()
        {
            Silent = false;
            InstallDir = @"C:\Program Files\BRINENO Backup Total";
            ScheduleHour = 18;
            ScheduleMinute = 0;
            // The default run mode follows the OS: server editions schedule the task as SYSTEM,
            // workstations in the user's session, and /SERVERMODE or /USERMODE override this.
            // Every new instance runs a WMI query, and possibly a registry read, to decide.
            RunAsSystem = NetworkAndTailscaleHelper.IsWindowsServerOs();
            CreateDesktopShortcut = true;
            LaunchAfterInstall = true;
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            InstallOptions options = new InstallOptions();
            bool showHelp = false;

            if (args != null)
            {
                foreach (string arg in args)
                {
                    // Despite the name, the value is only trimmed, not upper-cased; the
                    // comparisons below ignore case instead. A null argument becomes empty and
                    // matches no switch.
                    string upperArg = (arg ?? "").Trim();
                    if (string.Equals(upperArg, "/S", StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(upperArg, "/SILENT", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Silent = true;
                    }
                    else if (upperArg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the text after "/DIR=" and strips surrounding quotes, e.g.
                        // /DIR="D:\App" gives D:\App; an empty value keeps the default directory.
                        string dir = upperArg.Substring(5).Trim().Trim('"');
                        if (!string.IsNullOrEmpty(dir))
                        {
                            options.InstallDir = dir;
                        }
                    }
                    else if (upperArg.StartsWith("/TIME=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Needs at least an hour and a minute separated by ':', and ignores extra
                        // parts such as seconds. Out-of-range values are clamped, e.g. /TIME=25:70
                        // becomes 23:59, while an unparsable value keeps 18:00.
                        string timeStr = upperArg.Substring(6).Trim();
                        string[] parts = timeStr.Split(':');
                        int h, m;
                        if (parts.Length >= 2 && int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m))
                        {
                            options.ScheduleHour = Math.Max(0, Math.Min(23, h));
                            options.ScheduleMinute = Math.Max(0, Math.Min(59, m));
                        }
                    }
                    else if (string.Equals(upperArg, "/SERVERMODE", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(upperArg, "/SYSTEM", StringComparison.OrdinalIgnoreCase))
                    {
                        options.RunAsSystem = true;
                    }
                    else if (string.Equals(upperArg, "/USERMODE", StringComparison.OrdinalIgnoreCase))
                    {
                        options.RunAsSystem = false;
                    }
                    else if (string.Equals(upperArg, "/NODESKTOP", StringComparison.OrdinalIgnoreCase))
                    {
                        options.CreateDesktopShortcut = false;
                    }
                    else if (string.Equals(upperArg, "/NOSTART", StringComparison.OrdinalIgnoreCase))
                    {
                        options.LaunchAfterInstall = false;
                    }
                    else if (string.Equals(upperArg, "/?", StringComparison.OrdinalIgnoreCase) || 
                             string.Equals(upperArg, "/HELP", StringComparison.OrdinalIgnoreCase))
                    {
                        showHelp = true;
                    }
                }
            }

            // Help wins over every other switch, /S included, and exits without installing.
            if (showHelp)
            {
                MessageBox.Show(
                    "BRINENO Backup Total v1.0.0 - Parâmetros de Instalação Silenciosa:\n\n" +
                    "/S ou /SILENT       Instalação silenciosa sem interface gráfica\n" +
                    "/DIR=\"C:\\Pasta\"     Define o diretório de instalação\n" +
                    "/TIME=18:00         Horário diário da rotina no Agendador do Windows\n" +
                    "/SERVERMODE         Executa tarefa agendada como SYSTEM (mesmo sem logon)\n" +
                    "/USERMODE           Executa tarefa agendada na sessão do usuário atual\n" +
                    "/NODESKTOP          Não cria atalho na Área de Trabalho\n" +
                    "/NOSTART            Não inicia o monitor na bandeja após instalar",
                    "BRINENO Backup Total - Ajuda do Instalador",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 0;
            }

            // Silent mode passes null as the second argument and discards the error text, so only
            // the exit code reports the outcome.
            if (options.Silent)
            {
                string err;
                bool success = InstallEngine.Execute(options, null, out err);
                if (!success) return 1;
                return 0;
            }
            else
            {
                // Visual-style setup has to happen before the first window is created, which is
                // why it comes before Application.Run.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallerForm(options));
                // The form's outcome is not passed on; the GUI path always exits with 0.
                return 0;
            }
        }
    }
}
