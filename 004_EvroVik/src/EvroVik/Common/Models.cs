/*
 * Data types for the persisted backup configuration and the run status. Each constructor fills
 * every field with a usable default, so a freshly built object can be saved or read without null
 * checks. BackupConfig gathers the sources, destination, remote network settings, copy options and
 * schedule. A few members build display text or decide which path a source should use.
 */
using System;
using System.Collections.Generic;

namespace DalmeRo.Common
{
    /// <summary>
    /// One item to back up, with an optional stored UNC path for mapped drives and optional
    /// per-source credentials.
    /// </summary>
    public class BackupSource
    {
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public SourceType Type { get; set; }
        public string Path { get; set; } // Ex: C:\, Q:\

        // Resolved UNC path for Mapped Drive sources (captured at setup while NET USE was authenticated)
        public string ResolvedUncPath { get; set; }

        // Subdirectory under destination to organize the backup (e.g. "C_Local", "P_Administrativo")
        public string DestinationSubfolder { get; set; }

        // Custom authentication credentials for this specific source (NetworkShare type)
        public bool UseCustomCredentials { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }

        public BackupSource()
        {
            // The Id is the first 8 of the 32 hex digits of a new GUID in N format. It is short
            // enough to display but not guaranteed unique.
            Id = Guid.NewGuid().ToString("N").Substring(0, 8);
            Enabled = true;
            Type = SourceType.LocalFolder;
            Path = "";
            ResolvedUncPath = "";
            DestinationSubfolder = "";
            UseCustomCredentials = false;
            Username = "";
            EncryptedPassword = "";
        }

        /// <summary>
        /// Gets the effective physical path to backup, resolving Mapped Drives invisible to SYSTEM user.
        /// </summary>
        public string GetEffectiveSourcePath()
        {
            // Only a mapped-drive source with a stored UNC path can be redirected. If its mapped
            // path exists for the current account it is used as is; otherwise the UNC path is
            // returned. Every other source returns Path unchanged, even when that path does not
            // exist.
            if (Type == SourceType.MappedDrive && !string.IsNullOrEmpty(ResolvedUncPath))
            {
                // Se rodando com algum perfil onde a unidade não está disponível fisicamente (ex: SYSTEM),
                // checa a letra física na raiz.
                if (!System.IO.Directory.Exists(Path))
                {
                    return ResolvedUncPath;
                }
            }
            return Path;
        }

        /// <summary>
        /// Returns Portuguese labels, and any enum value not listed maps to Outro.
        /// </summary>
        public string GetTypeDisplayName()
        {
            switch (Type)
            {
                case SourceType.LocalDrive: return "Unidade Local";
                case SourceType.LocalFolder: return "Pasta Local";
                case SourceType.MappedDrive: return "Unidade de Rede";
                case SourceType.NetworkShare: return "Pasta de Rede / Tailscale";
                default: return "Outro";
            }
        }
    }

    /// <summary>
    /// Stored identity of the authorized backup disk. The defaults, empty strings and zero size,
    /// mean that no disk is authorized yet.
    /// </summary>
    public class AuthorizedDriveInfo
    {
        public string Model { get; set; }
        public string PNPDeviceID { get; set; }
        public string DiskSerialNumber { get; set; }
        public string VolumeSerialNumber { get; set; }
        public string VolumeLabel { get; set; }
        public long DiskSizeBytes { get; set; }
        public string LastKnownDriveLetter { get; set; }

        public AuthorizedDriveInfo()
        {
            Model = "";
            PNPDeviceID = "";
            DiskSerialNumber = "";
            VolumeSerialNumber = "";
            VolumeLabel = "";
            DiskSizeBytes = 0;
            LastKnownDriveLetter = "";
        }

        /// <summary>
        /// Only the PNP ID or the disk serial counts; a volume serial or model alone is not enough.
        /// A whitespace-only value passes here but is trimmed to empty in FindAuthorizedDrive.
        /// </summary>
        public bool HasValidHardwareId()
        {
            return !string.IsNullOrEmpty(PNPDeviceID) || !string.IsNullOrEmpty(DiskSerialNumber);
        }

        /// <summary>
        /// The ID tag prefers the disk serial over the PNP ID, and a missing volume serial is shown
        /// as a dash.
        /// </summary>
        public string GetDisplaySummary()
        {
            if (!HasValidHardwareId()) return "Nenhum HD autorizado";
            string idTag = !string.IsNullOrEmpty(DiskSerialNumber) ? DiskSerialNumber : PNPDeviceID;
            return string.Format("{0} | HW ID: {1} | Vol: {2}",
                string.IsNullOrEmpty(Model) ? "HD Externo" : Model,
                idTag,
                string.IsNullOrEmpty(VolumeSerialNumber) ? "-" : VolumeSerialNumber);
        }
    }

    /// <summary>
    /// The default is an external hard drive destination with an empty authorized drive, so no disk
    /// is bound until one is chosen.
    /// </summary>
    public class DestinationConfig
    {
        public DestinationType Type { get; set; }
        public AuthorizedDriveInfo AuthorizedDrive { get; set; }

        // Folder name on remote/external destination
        public string RootFolderName { get; set; }

        // Remote destination (via Tailscale or LAN)
        public string RemoteServerIp { get; set; }
        public string RemoteSharePath { get; set; } // e.g. "BackupReceipt"
        public string RemoteUsername { get; set; }
        public string EncryptedRemotePassword { get; set; }

        public DestinationConfig()
        {
            Type = DestinationType.ExternalHardDrive;
            AuthorizedDrive = new AuthorizedDriveInfo();
            RootFolderName = "BRINENO_Backup_Total";
            RemoteServerIp = "";
            RemoteSharePath = "";
            RemoteUsername = "";
            EncryptedRemotePassword = "";
        }
    }

    public class TailscaleConfig
    {
        public bool Enabled { get; set; }
        public string ServerIp { get; set; }
        public bool AutoStartTailscale { get; set; } // Try starting Tailscale service/exe if offline
        public string TailscaleExePath { get; set; }
        public string DefaultUsername { get; set; }
        public string EncryptedDefaultPassword { get; set; }

        /// <summary>
        /// The defaults leave remote access disabled, turn auto-start on, and point at the standard
        /// install path of the tailscale executable.
        /// </summary>
        public TailscaleConfig()
        {
            Enabled = false;
            ServerIp = "";
            AutoStartTailscale = true;
            TailscaleExePath = @"C:\Program Files\Tailscale\tailscale.exe";
            DefaultUsername = "";
            EncryptedDefaultPassword = "";
        }
    }

    public class BackupOptions
    {
        public CopyMode CopyMode { get; set; }
        public int Threads { get; set; } // Multi-threaded robocopy (default 16)
        public int RetryCount { get; set; } // Default 1
        public int RetryWaitSeconds { get; set; } // Default 1
        public List<string> ExcludedFolders { get; set; }
        public List<string> ExcludedFiles { get; set; }

        /// <summary>
        /// The defaults are mirror mode, 16 threads and one retry after a 1-second wait.
        /// </summary>
        public BackupOptions()
        {
            CopyMode = CopyMode.Mirror;
            Threads = 16;
            RetryCount = 1;
            RetryWaitSeconds = 1;
            // ConfigStore.Load refills these lists only when they are null, so a saved config
            // whose lists were emptied keeps them empty.
            ExcludedFolders = new List<string> { "$RECYCLE.BIN", "System Volume Information", ".tmp.driveupload", "._nfs" };
            ExcludedFiles = new List<string> { "pagefile.sys", "hiberfil.sys", "swapfile.sys" };
        }
    }

    public class ScheduleConfig
    {
        public int Hour { get; set; } // 0-23
        public int Minute { get; set; } // 0-59
        public string Frequency { get; set; } // DAILY, WEEKLY
        public string DaysOfWeek { get; set; } // MON,TUE,WED,THU,FRI,SAT,SUN
        public bool RunAsSystem { get; set; } // NT AUTHORITY\SYSTEM (no user password needed)

        /// <summary>
        /// The default schedule runs daily at 18:00 on all seven days, without the SYSTEM account.
        /// </summary>
        public ScheduleConfig()
        {
            Hour = 18;
            Minute = 0;
            Frequency = "DAILY";
            DaysOfWeek = "MON,TUE,WED,THU,FRI,SAT,SUN";
            RunAsSystem = false;
        }
    }

    public class BackupConfig
    {
        public int ConfigVersion { get; set; }
        public string ProfileName { get; set; }
        public bool Configured { get; set; }
        public List<BackupSource> Sources { get; set; }
        public DestinationConfig Destination { get; set; }
        public TailscaleConfig Tailscale { get; set; }
        public BackupOptions Options { get; set; }
        public ScheduleConfig Schedule { get; set; }

        /// <summary>
        /// New configs start at version 1 with the machine name as profile name and Configured
        /// false. ConfigStore.Load also returns this default when the file is missing or
        /// unreadable.
        /// </summary>
        public BackupConfig()
        {
            ConfigVersion = 1;
            ProfileName = Environment.MachineName;
            Configured = false;
            Sources = new List<BackupSource>();
            Destination = new DestinationConfig();
            Tailscale = new TailscaleConfig();
            Options = new BackupOptions();
            Schedule = new ScheduleConfig();
        }
    }

    public class BackupRunStatus
    {
        public bool IsRunning { get; set; }
        public int RunnerPid { get; set; }
        public string StartedAt { get; set; }
        public string FinishedAt { get; set; }
        public string LastResult { get; set; }
        public string LastSummary { get; set; }
        public string CurrentSource { get; set; }
        public long TotalFilesCopied { get; set; }
        public long TotalBytesCopied { get; set; }
        public long TotalFailures { get; set; }
        public string RunId { get; set; }

        /// <summary>
        /// A fresh status has LastResult None and a summary saying that no run has been recorded
        /// yet. Timestamps are strings and start empty.
        /// </summary>
        public BackupRunStatus()
        {
            IsRunning = false;
            RunnerPid = 0;
            StartedAt = "";
            FinishedAt = "";
            LastResult = "None";
            LastSummary = "Nenhuma execução registrada ainda.";
            CurrentSource = "";
            TotalFilesCopied = 0;
            TotalBytesCopied = 0;
            TotalFailures = 0;
            RunId = "";
        }
    }
}
