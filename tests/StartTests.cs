/*
 * Starts the tray and runner executables as child processes and checks what they leave behind: the
 * tray's HKCU Run value, and the runner's exit codes for configs it cannot use. A ConfigStore
 * save-and-load round trip is checked in-process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using DalmeRo.Common;
using Microsoft.Win32;
using Xunit;

namespace DalmeRo.Tests
{
    public class StartTests
    {

        [Fact]
        public void TrayStartsAndRegistersItsRunValue()
        {
            string data = Host.UseNewDataDir();
            // Clears any Run value left by an earlier test, so the loop below sees only what this
            // tray writes; false means a missing value is not an error.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Host.RunKey))
                run.DeleteValue(AppConstants.RegistryRunValueName, false);

            string exe = Path.Combine(Host.Bin, AppConstants.TrayExeName);
            using (Process tray = Host.Start(exe, "", Path.GetDirectoryName(data)))
            {
                try
                {
                    object value = null;
                    // Polls up to 30 s (60 × 500 ms) for the value to appear.
                    for (int i = 0; i < 60 && value == null; i++)
                    {
                        Thread.Sleep(500);
                        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Host.RunKey))
                            value = run.GetValue(AppConstants.RegistryRunValueName);
                    }
                    // The value must be the quoted exe path, and the tray must still be running.
                    Assert.Equal("\"" + exe + "\"", value);
                    Assert.False(tray.HasExited);
                }
                finally
                {
                    if (!tray.HasExited) tray.Kill();
                }
            }
        }

        [Fact]
        public void RunnerRefusesWhatItCannotBackUp()
        {
            string data = Host.UseNewDataDir();
            string work = Path.GetDirectoryName(data);

            // Sem config.json
            Assert.Equal(4, Host.Runner("--run", work));
            // Even a refused run records Error in the status file.
            Assert.Equal("Error", StatusStore.Load().LastResult);

            // Todas as origens desativadas
            BackupConfig cfg = Host.ConfigWithSource(work);
            cfg.Sources[0].Enabled = false;
            ConfigStore.Save(cfg);
            // When every source is disabled the runner also exits with 4.
            Assert.Equal(4, Host.Runner("--run", work));

            // HD vinculado que não está conectado
            cfg.Sources[0].Enabled = true;
            cfg.Destination.AuthorizedDrive = new AuthorizedDriveInfo { Model = "WD Elements", PNPDeviceID = @"USBSTOR\DISK&VEN_WD\999", DiskSerialNumber = "999999999" };
            ConfigStore.Save(cfg);
            // The bound drive's ids match no listed disk, so the runner exits with 2.
            Assert.Equal(2, Host.Runner("--run", work));
        }

        [Fact]
        public void ConfigStoreSavesAndLoadsTheSameConfig()
        {
            Host.UseNewDataDir();
            // The profile name holds an accent and quotes, so escaping in the saved file is
            // exercised.
            BackupConfig cfg = new BackupConfig { Configured = true, ProfileName = "Escritório \"Central\"" };
            cfg.Sources.Add(new BackupSource { Type = SourceType.NetworkShare, Path = @"\\100.64.1.5\Dados\", UseCustomCredentials = true, Username = @"DOM\ana" });
            cfg.Sources.Add(new BackupSource { Type = SourceType.LocalFolder, Path = @"C:\Users\Ana\Documents", Enabled = false });
            cfg.Destination.Type = DestinationType.TailscaleNetworkShare;
            cfg.Destination.RemoteSharePath = @"\\100.64.1.9\Backups";
            cfg.Options.CopyMode = CopyMode.Incremental;
            cfg.Options.ExcludedFiles.Add("*.tmp");
            cfg.Schedule.DaysOfWeek = "MON,FRI";

            ConfigStore.Save(cfg);

            JavaScriptSerializer json = new JavaScriptSerializer();
            // Serializing both objects with JavaScriptSerializer compares every public property at
            // once, with no per-field asserts.
            Assert.Equal(json.Serialize(cfg), json.Serialize(ConfigStore.Load()));
        }
    }
}
