/*
 * Central names, fixed paths and executable file names used across the backup programs. The data
 * directory is resolved at call time, so every derived file path follows the environment-variable
 * override.
 */
using System;
using System.IO;

namespace DalmeRo.Common
{
    public static class AppConstants
    {
        public const string AppName = "BRINENO Backup Total";
        public const string AppShortName = "DalmeRo";
        public const string AppVersion = "1.0.0";
        public const string Publisher = "BRINENO Tech";

        public const string MutexName = "BRINENO_Backup_Total_SingleInstance_Mutex";
        public const string RunnerMutexName = "BRINENO_Backup_Total_Runner_Mutex";

        public const string RegistryRunValueName = "BRINENO_Backup_Total_Tray";
        public const string ScheduledTaskName = "BRINENO_Backup_Total_Daily";
        public const string UninstallRegKeyName = "BRINENO_Backup_Total";

        public const string DefaultInstallDir = @"C:\Program Files\BRINENO Backup Total";
        public const string DefaultDataDir = @"C:\ProgramData\BRINENO_Backup_Total";
        public const string DefaultTailscaleExe = @"C:\Program Files\Tailscale\tailscale.exe";

        public const string TrayExeName = "BRINENOTrayApp.exe";
        public const string RunnerExeName = "BRINENOBackupRunner.exe";
        public const string UninstallExeName = "BRINENOUninstall.exe";

        /// <summary>
        /// The override is read on every call rather than cached, so setting the variable before
        /// any store runs redirects the config, status, log and flag files. An empty or missing
        /// value falls back to the fixed default.
        /// </summary>
        public static string GetDataDir()
        {
            string overrideDir = Environment.GetEnvironmentVariable("BRINENO_BACKUP_DATA_DIR");
            if (!string.IsNullOrEmpty(overrideDir)) return overrideDir;
            return DefaultDataDir;
        }

        public static string GetConfigPath() => Path.Combine(GetDataDir(), "config.json");
        public static string GetStatusPath() => Path.Combine(GetDataDir(), "status.json");
        public static string GetLogPath() => Path.Combine(GetDataDir(), "backup_execution.log");
        public static string GetRunningFlagPath() => Path.Combine(GetDataDir(), "backup_running.flag");

        /// <summary>
        /// BaseDirectory normally ends in a backslash, and trimming it gives a folder path that
        /// callers can join with their own separator. The default is used only when the base
        /// directory is empty.
        /// </summary>
        public static string GetInstallDir()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(exeDir)) return exeDir.TrimEnd('\\');
            return DefaultInstallDir;
        }
    }
}
