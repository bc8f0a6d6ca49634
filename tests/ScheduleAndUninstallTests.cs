/*
 * Tests ScheduleHelper and the silent purge uninstall against the schtasks program, which keeps
 * each task as an XML file in SCHTASKS_STUB_DIR. The constructor gives every test its own task
 * folder, so tasks left by one test are not seen by the next.
 */
using System;
using System.IO;
using DalmeRo.Common;
using Microsoft.Win32;
using Xunit;

namespace DalmeRo.Tests
{
    /// <summary>ScheduleHelper e o desinstalador com o stand-in de schtasks (e o de cmd.exe).</summary>
    public class ScheduleAndUninstallTests
    {

        public ScheduleAndUninstallTests()
        {
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", Path.Combine(Host.NewDir(), "tasks"));
        }

        [Fact]
        public void WeeklySystemTaskIsRegisteredReadBackAndDeleted()
        {
            ScheduleConfig sched = new ScheduleConfig { Hour = 7, Minute = 45, Frequency = "WEEKLY", DaysOfWeek = "MON,FRI", RunAsSystem = true };
            string msg;
            bool denied;
            // msg is passed as the assert message, so a failed registration shows its reason.
            Assert.True(ScheduleHelper.CreateOrUpdateTask(sched, "/opt/brineno/" + AppConstants.RunnerExeName, out msg, out denied), msg);

            string nextRun, status;
            ScheduleConfig read;
            ScheduleHelper.QueryTaskInfo(out nextRun, out status, out read);
            // The schedule goes round through the task XML, and all five fields must come back as
            // they were set.
            Assert.Equal(new object[] { 7, 45, "WEEKLY", "MON,FRI", true }, new object[] { read.Hour, read.Minute, read.Frequency, read.DaysOfWeek, read.RunAsSystem });
            Assert.Equal("Ready", status);
            DateTime next = DateTime.ParseExact(nextRun, "dd/MM/yyyy HH:mm:ss", null);
            // The next run is computed from the stored trigger. It must lie in the future, on a
            // Monday or a Friday, at hour 7.
            Assert.True(next > DateTime.Now && (next.DayOfWeek == DayOfWeek.Monday || next.DayOfWeek == DayOfWeek.Friday) && next.Hour == 7);

            Assert.True(ScheduleHelper.DeleteTask(out msg), msg);
            ScheduleHelper.QueryTaskInfo(out nextRun, out status, out read);
            // After deletion the query reports "Não agendado" and returns no schedule.
            Assert.Equal("Não agendado", nextRun);
            Assert.Null(read);
        }

        [Fact]
        public void SilentPurgeUninstallRemovesEverything()
        {
            string data = Host.UseNewDataDir();
            ConfigStore.Save(new BackupConfig());
            string msg;
            bool denied;
            // A default schedule with no runner path is enough to leave a task for the uninstaller
            // to remove.
            Assert.True(ScheduleHelper.CreateOrUpdateTask(new ScheduleConfig { RunAsSystem = true }, null, out msg, out denied), msg);
            // The Run value goes under HKCU, and the uninstaller must remove it.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Host.RunKey))
                run.SetValue(AppConstants.RegistryRunValueName, "\"x\"");

            string install = Path.Combine(Host.NewDir(), "BRINENO Backup Total");
            Directory.CreateDirectory(install);
            // Only the uninstaller and DalmeRo.Common.dll are copied into the new folder.
            foreach (string f in new[] { AppConstants.UninstallExeName, "DalmeRo.Common.dll" })
                File.Copy(Path.Combine(Host.Bin, f), Path.Combine(install, f));

            // /S /PURGE must remove the data dir, the Run value and the task. The folder itself is
            // removed after the process exits.
            Assert.Equal(0, Host.Run(Path.Combine(install, AppConstants.UninstallExeName), "/S /PURGE", Path.GetTempPath()));

            Assert.False(Directory.Exists(data));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Host.RunKey))
                Assert.Null(run.GetValue(AppConstants.RegistryRunValueName));
            string nextRun, status;
            ScheduleConfig read;
            ScheduleHelper.QueryTaskInfo(out nextRun, out status, out read);
            Assert.Null(read);
            Host.AssertRemovedSoon(install);
        }
    }
}
