using System;
using System.Collections.Generic;

namespace DalmeRo.Common
{
    /// <summary>
    /// Raiz das configurações persistidas do BRINENO Backup Total (config.json)
    /// </summary>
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

    /// <summary>
    /// Fonte de backup configurada (pasta, unidade local, unidade mapeada ou compartilhamento UNC/Tailscale)
    /// </summary>
    public class BackupSource
    {
        public string Id { get; set; }
        public bool Enabled { get; set; }
        public SourceType Type { get; set; }

        // Caminho original do usuário (ex: P:, R:\Pasta, \\10.10.1.1\Backups)
        public string Path { get; set; }

        // Caminho alternativo calculado da unidade mapeada (se aplicável)
        public string ResolvedUncPath { get; set; }

        // Pasta de destino de rede para dentro da pasta raiz da estação de backup
        public string DestinationSubfolder { get; set; }

        // Credenciais específicas opcionais desta fonte (protegidas por DPAPI LocalMachine)
        public bool UseCustomCredentials { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }

        public BackupSource()
        {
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
        /// Retorna o caminho efetivo de origem para execução do Robocopy.
        /// Se for unidade mapeada (MappedDrive) e a unidade já desconectou da sessão atual, usa automaticamente o UNC dinâmico.
        /// </summary>
        public string GetEffectiveSourcePath()
        {
            if (Type == SourceType.MappedDrive && !string.IsNullOrEmpty(ResolvedUncPath))
            {
                if (!System.IO.Directory.Exists(Path))
                {
                    return ResolvedUncPath;
                }
            }
            return Path;
        }

        /// <summary>
        /// Nome legível do tipo de fonte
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
    /// Assinatura física de um HD externo autorizado como único destino válido de backup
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
            DiskSizeBytes = 0L;
            LastKnownDriveLetter = "";
        }

        /// <summary>
        /// Verifica se o HD autorizado possui pelo menos um identificador físico de hardware válido
        /// </summary>
        public bool HasValidHardwareId()
        {
            return !string.IsNullOrEmpty(PNPDeviceID) || !string.IsNullOrEmpty(DiskSerialNumber);
        }

        public string GetDisplaySummary()
        {
            if (!HasValidHardwareId())
            {
                return "Nenhum HD autorizado";
            }
            string hwKey = !string.IsNullOrEmpty(DiskSerialNumber) ? DiskSerialNumber : PNPDeviceID;
            return string.Format("{0} | HW ID: {1} | Vol: {2}",
                string.IsNullOrEmpty(Model) ? "HD Externo" : Model,
                hwKey,
                string.IsNullOrEmpty(VolumeSerialNumber) ? "-" : VolumeSerialNumber);
        }
    }

    /// <summary>
    /// Configuração do destino principal de backup (HD externo autorizado, compartilhamento UNC ou backup em rede)
    /// </summary>
    public class DestinationConfig
    {
        public DestinationType Type { get; set; }
        public AuthorizedDriveInfo AuthorizedDrive { get; set; }
        public string RootFolderName { get; set; }

        // Parâmetros de destino de rede / Tailscale
        public string RemoteServerIp { get; set; }
        public string RemoteSharePath { get; set; }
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

    /// <summary>
    /// Configurações de rede VPN/Overlay Tailscale (IP virtual, credenciais de rede padrão de fallback)
    /// </summary>
    public class TailscaleConfig
    {
        public bool Enabled { get; set; }
        public string ServerIp { get; set; }
        public bool AutoStartTailscale { get; set; }
        public string TailscaleExePath { get; set; }

        // Credenciais padrão opcionais para autenticação SMB do IP Tailscale
        public string DefaultUsername { get; set; }
        public string EncryptedDefaultPassword { get; set; }

        public TailscaleConfig()
        {
            Enabled = false;
            ServerIp = "";
            AutoStartTailscale = true;
            TailscaleExePath = AppConstants.DefaultTailscaleExe;
            DefaultUsername = "";
            EncryptedDefaultPassword = "";
        }
    }

    /// <summary>
    /// Opções de executação do Robocopy
    /// </summary>
    public class BackupOptions
    {
        public CopyMode CopyMode { get; set; }
        public int Threads { get; set; }
        public int RetryCount { get; set; }
        public int RetryWaitSeconds { get; set; }

        public List<string> ExcludedFolders { get; set; }
        public List<string> ExcludedFiles { get; set; }

        public BackupOptions()
        {
            CopyMode = CopyMode.Mirror;
            Threads = 16;
            RetryCount = 1;
            RetryWaitSeconds = 1;
            ExcludedFolders = new List<string> { "$RECYCLE.BIN", "System Volume Information", ".tmp.driveupload", "._nfs" };
            ExcludedFiles = new List<string> { "pagefile.sys", "hiberfil.sys", "swapfile.sys" };
        }
    }

    /// <summary>
    /// Programação do Task Scheduler para execução silenciosa do BRINENOBackupRunner.exe
    /// </summary>
    public class ScheduleConfig
    {
        public int Hour { get; set; }
        public int Minute { get; set; }
        public string Frequency { get; set; }
        public string DaysOfWeek { get; set; }
        public bool RunAsSystem { get; set; }

        public ScheduleConfig()
        {
            Hour = 18;   // 18:00 por padrão
            Minute = 0;
            Frequency = "DAILY";
            DaysOfWeek = "MON,TUE,WED,THU,FRI,SAT,SUN";
            RunAsSystem = false; // Roda como usuário logado para ter acesso aos drives do usuário por padrão
        }
    }

    /// <summary>
    /// Status persistido da execução mais recente do backup
    /// </summary>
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
