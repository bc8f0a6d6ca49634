/*
 * Runs the built setup program as a child process under mono, once silently and once with its
 * window driven through xdotool and X11. It checks the files, config, task XML and registry values
 * the setup leaves, then has the installed uninstaller remove them. Both tests point
 * BRINENO_BACKUP_DATA_DIR and SCHTASKS_STUB_DIR at new temp folders, so the child processes and
 * this process read the same data and task files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalmeRo.Common;
using Microsoft.Win32;
using Xunit;

namespace DalmeRo.Tests
{
    /// <summary>Instalação silenciosa como processo, e o desinstalador da cópia instalada desfazendo-a.</summary>
    public class InstallerTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppConstants.UninstallRegKeyName;

        [Fact]
        public void SilentInstallThenUninstall()
        {
            string data = Host.UseNewDataDir();
            // The task folder sits beside the data folder, so a single NewDir holds everything
            // this test creates.
            string tasks = Path.Combine(Path.GetDirectoryName(data), "tasks");
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", tasks);
            string install = Path.Combine(Path.GetDirectoryName(data), "Programa");

            // /S runs without a window. The asserts below check that /TIME=07:45 and /SERVERMODE
            // reach the saved schedule as 7, 45 and RunAsSystem.
            Assert.Equal(0, Host.Run(Path.Combine(Host.Bin, "BRINENO_Backup_Total_Setup.exe"),
                "/S \"/DIR=" + install + "\" /TIME=07:45 /SERVERMODE /NODESKTOP /NOSTART", Path.GetTempPath()));

            foreach (string exe in new[] { AppConstants.TrayExeName, AppConstants.RunnerExeName, AppConstants.UninstallExeName, "DalmeRo.Common.dll" })
                Assert.True(File.Exists(Path.Combine(install, exe)), exe);
            ScheduleConfig sched = ConfigStore.Load().Schedule;
            // Comparing one array reports all three values in a single failure message.
            Assert.Equal(new object[] { 7, 45, true }, new object[] { sched.Hour, sched.Minute, sched.RunAsSystem });
            // StartBoundary is expected to carry today's date and the chosen time, read from the
            // task file that schtasks wrote.
            Assert.Contains("<StartBoundary>" + DateTime.Today.ToString("yyyy-MM-dd") + "T07:45:00</StartBoundary>", File.ReadAllText(Path.Combine(tasks, AppConstants.ScheduledTaskName + ".xml")));
            string uninstaller = Path.Combine(install, AppConstants.UninstallExeName);
            // The tray's autostart goes under HKLM Run, as a quoted path into the install folder.
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(Host.RunKey))
                Assert.Equal("\"" + Path.Combine(install, AppConstants.TrayExeName) + "\"", run.GetValue(AppConstants.RegistryRunValueName));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
                Assert.Equal("\"" + uninstaller + "\" /S", key.GetValue("QuietUninstallString"));

            // /PURGE also removes the data folder. The checks that follow cover that, the task
            // file and both registry entries.
            Assert.Equal(0, Host.Run(uninstaller, "/S /PURGE", Path.GetTempPath()));

            Assert.False(File.Exists(Path.Combine(tasks, AppConstants.ScheduledTaskName + ".xml")));
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(Host.RunKey))
                Assert.Null(run.GetValue(AppConstants.RegistryRunValueName));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
            Assert.False(Directory.Exists(data));
            // This polls because the install folder outlives the uninstaller process.
            Host.AssertRemovedSoon(install);
        }

        [Fact]
        public void WindowStaysOpenWhileInstalling()
        {
            string data = Host.UseNewDataDir();
            string root = Path.GetDirectoryName(data);
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", Path.Combine(root, "tasks"));
            string install = Path.Combine(root, "Programa");
            // schtasks lento: a instalação passa 3 s no registro da tarefa
            var env = Host.ScriptFirstInPath("schtasks.exe", "sleep 3; exec mono \"" + Path.Combine(Host.Stubs, "schtasks.exe") + "\" \"$@\"", out _);

            // Without /S the setup opens its window. env puts the slow schtasks script first in
            // PATH for this child only.
            using (Process setup = Host.Start(Path.Combine(Host.Bin, "BRINENO_Backup_Total_Setup.exe"), "\"/DIR=" + install + "\" /SERVERMODE /NODESKTOP /NOSTART", root, env))
            {
                try
                {
                    // Waits up to 60 s for a visible window whose title starts with Instalador,
                    // and takes its X window id.
                    string window = Host.Output("timeout", "60 xdotool search --sync --onlyvisible --name ^Instalador").Trim();
                    Thread.Sleep(1000);
                    // Clicks a fixed point inside the window; the sleeps around it give the window
                    // time to react.
                    Host.Output("xdotool", "mousemove --window " + window + " 409 446 click 1");
                    Thread.Sleep(1000);
                    // Asks the window to close while the 3 s task registration is still running.
                    // The asserts then require the install to finish and the process to stay
                    // alive.
                    Host.RequestClose(window);

                    string log = Path.Combine(data, "backup_execution.log");
                    // Polls up to 15 s (60 × 250 ms) for the success line in the log.
                    for (int i = 0; i < 60 && !(File.Exists(log) && File.ReadAllText(log).Contains("instalado com sucesso")); i++) Thread.Sleep(250);
                    Assert.Contains("instalado com sucesso", File.ReadAllText(log));
                    Assert.False(setup.HasExited);
                }
                finally
                {
                    // Kills the process so an open window does not outlive the test.
                    if (!setup.HasExited) setup.Kill();
                }
            }
            // The installed uninstaller cleans up what this install left.
            Assert.Equal(0, Host.Run(Path.Combine(install, AppConstants.UninstallExeName), "/S /PURGE", Path.GetTempPath()));
            Host.AssertRemovedSoon(install);
        }
    }
}
