/*
 * Entry point of the uninstaller. It reads switches, asks for confirmation unless running
 * silently, and then removes the installation step by step. The running processes are stopped
 * first, then the scheduled task, startup values, shortcuts and uninstall registry entry are
 * removed, then the data folder if requested. Last, a detached cmd process deletes the install
 * folder after this process exits. Each step swallows its own errors, so the exit code is 1 only
 * when an exception escapes the sequence; cancelling returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;
using DalmeRo.Common;

namespace DalmeRo.Uninstaller
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // /S or /SILENT suppresses all dialogs; /PURGE asks for the data folder to be deleted.
            bool silent = false;
            bool purgeData = false;

            if (args != null)
            {
                foreach (string a in args)
                {
                    if (string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(a, "/SILENT", StringComparison.OrdinalIgnoreCase))
                    {
                        silent = true;
                    }
                    if (string.Equals(a, "/PURGE", StringComparison.OrdinalIgnoreCase))
                    {
                        purgeData = true;
                    }
                }
            }

            if (!silent)
            {
                Application.EnableVisualStyles();
                DialogResult confirmResult = MessageBox.Show(
                    "Deseja desinstalar o BRINENO Backup Total deste computador?\n\n(Nota: Outras ferramentas como o VELLELOR Backup Remoto não serão afetadas.)",
                    "Desinstalar BRINENO Backup Total",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                // Answering No, or closing the dialog, exits with the same code 0 as a completed
                // uninstall.
                if (confirmResult != DialogResult.Yes)
                {
                    return 0;
                }

                DialogResult purgeResult = MessageBox.Show(
                    "Deseja também apagar as configurações e o histórico de logs em:\n" + AppConstants.GetDataDir() + "?",
                    "Remover Dados e Logs",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                // In interactive mode this answer replaces any /PURGE switch, so /PURGE only
                // matters together with /S or /SILENT.
                purgeData = (purgeResult == DialogResult.Yes);
            }

            // Processes are stopped before anything is deleted so their files are unlocked. The
            // short sleep gives the killed processes time to release them.
            try
            {
                // 1. Encerrar processo BRINENOTrayApp.exe
                StopProcessByName("BRINENOTrayApp");

                // 2. Encerrar BRINENOBackupRunner.exe e seus filhos (robocopy) de forma recursiva
                StopRunnerTree();

                // Aguardar desbloqueio de arquivos
                System.Threading.Thread.Sleep(500);

                // 3. Remover tarefa agendada
                string taskMsg;
                ScheduleHelper.DeleteTask(out taskMsg);

                // 4. Remover de Inicialização no Windows (HKLM e HKCU)
                RemoveStartupValue(Registry.LocalMachine);
                // Both hives are cleared because the startup value may have been written to either
                // one.
                RemoveStartupValue(Registry.CurrentUser);

                // 5. Excluir atalhos
                try
                {
                    string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "BRINENO Backup Total");
                    if (Directory.Exists(startMenuPath))
                    {
                        Directory.Delete(startMenuPath, true);
                    }
                }
                catch { /* ignore */ }

                try
                {
                    string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "BRINENO Backup Total.lnk");
                    if (File.Exists(desktopShortcut))
                    {
                        File.Delete(desktopShortcut);
                    }
                }
                catch { /* ignore */ }

                // 6. Remover entrada em Adicionar/Remover Programas
                try
                {
                    // Passing false makes a missing key a no-op instead of an exception.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BRINENO_Backup_Total", false);
                }
                catch { /* ignore */ }

                // 7. Purge opcional da pasta de dados e logs
                if (purgeData)
                {
                    try
                    {
                        string dataDir = AppConstants.GetDataDir();
                        if (Directory.Exists(dataDir))
                        {
                            Directory.Delete(dataDir, true);
                        }
                    }
                    catch { /* ignore */ }
                }

                // 8. Auto-excluir a própria pasta de instalação ao final usando CMD com espera de liberação
                string installDir = AppDomain.CurrentDomain.BaseDirectory;
                // BaseDirectory ends with a backslash; trimming it leaves a plain folder path for
                // the rmdir command line.
                if (installDir.EndsWith(@"\")) installDir = installDir.TrimEnd('\\');

                // This must be the final step: it targets the folder this executable runs from, so
                // it waits until this process has ended.
                ScheduleSelfFolderDelete(installDir);

                if (!silent)
                {
                    MessageBox.Show("BRINENO Backup Total foi desinstalado com sucesso!", "Desinstalação Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    MessageBox.Show("Erro durante a desinstalação: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }

        /// <summary>
        /// Kills every process with the given name and waits up to three seconds for each one, so
        /// its files are released. Failures on one process, such as one that has already exited, do
        /// not stop the others.
        /// </summary>
        private static void StopProcessByName(string procName)
        {
            Process[] procs = Process.GetProcessesByName(procName);
            foreach (var p in procs)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(3000);
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Each running runner instance is killed together with all its descendants, such as the
        /// copy processes it started.
        /// </summary>
        private static void StopRunnerTree()
        {
            Process[] procs = Process.GetProcessesByName("BRINENOBackupRunner");
            foreach (var p in procs)
            {
                try
                {
                    KillTree(p.Id);
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Finds direct children through WMI by ParentProcessId and recurses into them before
        /// killing pid, so the tree is killed leaves first. For example, with runner → robocopy,
        /// robocopy dies before the runner. Any failure silently ends the work on that branch.
        /// </summary>
        private static void KillTree(int pid)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {0}", pid)))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        int childPid;
                        if (obj["ProcessId"] != null && int.TryParse(obj["ProcessId"].ToString(), out childPid))
                        {
                            KillTree(childPid);
                        }
                    }
                }

                // GetProcessById throws when the process has already exited; the catch covers
                // that.
                Process child = Process.GetProcessById(pid);
                if (child != null && !child.HasExited)
                {
                    child.Kill();
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Opens the Run key for writing and removes the tray startup value; a missing key or
        /// missing value is skipped.
        /// </summary>
        private static void RemoveStartupValue(RegistryKey hive)
        {
            try
            {
                using (RegistryKey runKey = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (runKey != null)
                    {
                        runKey.DeleteValue("BRINENO_Backup_Total_Tray", false);
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Starts cmd without waiting for it. Three ping echoes delay rmdir for roughly two
        /// seconds, long enough for this process to exit and unlock its executable. The working
        /// directory is set to the system folder so cmd does not hold the install folder open as
        /// its current directory.
        /// </summary>
        private static void ScheduleSelfFolderDelete(string folder)
        {
            try
            {
                // Invoca ping para aguardar a finalização total do processo atual antes de executar o rmdir
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                    string.Format("/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"{0}\"", folder));
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Environment.SystemDirectory;
                Process.Start(psi);
            }
            catch { /* ignore */ }
        }
    }
}
