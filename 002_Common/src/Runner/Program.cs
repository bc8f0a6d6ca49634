/*
 * Runs one backup pass from the command line. Main reads the --scheduled and --dry-run flags and
 * takes a machine-wide named mutex, then hands off to RunBackup. RunBackup loads the configuration
 * and picks a destination: either the external disk whose hardware ID matches, or a UNC share
 * reached through Tailscale and SMB. It then copies each active source with robocopy, and totals
 * come from each robocopy Unicode log. Progress and results are saved through StatusStore during
 * the run. FailRun is the shared abort path, and the finally block always removes the running flag
 * file and clears a stale running status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DalmeRo.Common;

namespace DalmeRo.Runner
{
    /// <summary>
    /// Executável de linha de comando que sincroniza as origens de backup configuradas
    /// usando o robocopy nativo, com suporte a destinos UNC / Tailscale.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Flags are matched case-insensitively anywhere in args, so "--DRY-RUN" also counts, and
        /// unknown arguments are ignored. Returns 10 without touching status when another run
        /// already holds the mutex; otherwise it returns the code from RunBackup.
        /// </summary>
        private static int Main(string[] args)
        {
            bool isScheduled = false;
            bool isDryRun = false;
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (string.Equals(arg, "--scheduled", StringComparison.OrdinalIgnoreCase))
                        isScheduled = true;
                    if (string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase))
                        isDryRun = true;
                }
            }

            bool createdNew;
            // The Global\ prefix makes the name machine-wide across sessions, so a scheduled run
            // and a manual run in another session still exclude each other. createdNew is false
            // when the named mutex already existed, and then initial ownership is not granted. The
            // using block keeps the mutex alive for the whole run.
            using (Mutex mutex = new Mutex(true, @"Global\" + AppConstants.RunnerMutexName, out createdNew))
            {
                if (!createdNew)
                {
                    BackupLogger.Write("Já existe uma execução do backup em andamento. Nova solicitação ignorada.", "WARN");
                    return 10;
                }

                return RunBackup(isScheduled, isDryRun);
            }
        }

        /// <summary>
        /// Returns the process exit code: 0 when every source finished cleanly; 1 for file or
        /// source failures or an exception; 2 when the external disk is unbound or absent; 3 when a
        /// server or share is unreachable or SMB fails; 4 when the tool is unconfigured or has no
        /// active source. Every early exit goes through FailRun, so status is never left
        /// half-written.
        /// </summary>
        private static int RunBackup(bool isScheduled, bool isDryRun)
        {
            string runningFlagPath = AppConstants.GetRunningFlagPath();
            int currentPid = Process.GetCurrentProcess().Id;

            // Status is saved before any other work so other readers see IsRunning and this PID at
            // once. The counters are reset here and only written again at the end, so during the
            // run they stay at zero.
            var status = StatusStore.Load();
            status.IsRunning = true;
            status.RunnerPid = currentPid;
            status.StartedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            status.FinishedAt = "";
            status.CurrentSource = "Inicializando...";
            status.TotalFilesCopied = 0;
            status.TotalBytesCopied = 0;
            status.TotalFailures = 0;
            // The N format gives 32 hex digits with no dashes, and the run ID keeps the first 8.
            status.RunId = Guid.NewGuid().ToString("N").Substring(0, 8);
            StatusStore.Save(status);

            try
            {
                ConfigStore.EnsureDataDirectory();
                // The flag file holds the PID. The finally block deletes it on every exit path,
                // including the FailRun returns inside this try.
                File.WriteAllText(runningFlagPath, currentPid.ToString());

                // Scheduled wins in the label: with both flags the log says scheduled, but
                // isDryRun still suppresses every copy and folder creation below.
                string modeStr = isScheduled ? "Agendamento do Windows" : (isDryRun ? "Simulação (Dry-Run)" : "Execução Manual");
                BackupLogger.Write("========== INICIANDO BRINENO BACKUP TOTAL (" + modeStr + ") ==========", "INFO");

                BackupConfig config = ConfigStore.Load();
                if (!config.Configured)
                {
                    return FailRun(status, "A ferramenta ainda não foi configurada. Abra as Configurações no ícone da bandeja.", 4);
                }

                List<BackupSource> activeSources = new List<BackupSource>();
                // Null, disabled or path-less entries are dropped; only these active sources are
                // checked and copied below.
                foreach (var src in config.Sources)
                {
                    if (src != null && src.Enabled && !string.IsNullOrEmpty(src.Path))
                        activeSources.Add(src);
                }

                if (activeSources.Count == 0)
                {
                    return FailRun(status, "Nenhuma pasta ou unidade de origem ativa foi configurada para backup.", 4);
                }

                // 1. Validar & Montar Destino
                string destRoot = "";
                // This is the default log folder under the data directory. It moves to a _logs
                // folder on the destination only for real runs, so a dry run keeps robocopy logs
                // local and creates nothing on the destination.
                string logMirrorRoot = Path.Combine(AppConstants.GetDataDir(), "logs");

                // Any destination type other than ExternalHardDrive takes the network share branch
                // below.
                if (config.Destination.Type == DestinationType.ExternalHardDrive)
                {
                    AuthorizedDriveInfo authDrive = config.Destination.AuthorizedDrive;
                    if (authDrive == null || !authDrive.HasValidHardwareId())
                    {
                        return FailRun(status, "Nenhum HD externo foi vinculado por Hardware ID nas configurações.", 2);
                    }

                    status.CurrentSource = "Verificando Hardware ID do HD Externo...";
                    StatusStore.Save(status);

                    // Busca o volume montado correspondente ao Hardware ID autorizado
                    PhysicalDriveCandidate match = HardwareIdHelper.FindAuthorizedDrive(authDrive);
                    // The drive letter used below comes only from this matched candidate, never
                    // from configuration, so writes go only to the disk whose hardware ID matches.
                    if (match == null)
                    {
                        // The error shows the disk serial when one was stored, otherwise the PNP
                        // device ID.
                        string expectedSerial = !string.IsNullOrEmpty(authDrive.DiskSerialNumber) ? authDrive.DiskSerialNumber : authDrive.PNPDeviceID;
                        return FailRun(status, string.Format(
                            "HD externo autorizado não encontrado ou desconectado! Esperado: '{0}' (Hardware ID: {1}). Por segurança, o backup não grava em outros discos.", 
                            authDrive.Model, expectedSerial), 2);
                    }

                    // A blank root folder name becomes BRINENO_Backup_Total on the external disk.
                    // The network branch instead uses the share root itself.
                    string rootFolderName = string.IsNullOrEmpty(config.Destination.RootFolderName) 
                        ? "BRINENO_Backup_Total" 
                        : BackupLogger.SanitizeFolderName(config.Destination.RootFolderName);

                    // The backslash is needed because Path.Combine("E:", "x") gives the
                    // drive-relative "E:x" rather than "E:\x".
                    destRoot = Path.Combine(match.DriveLetter + "\\", rootFolderName);
                    if (!isDryRun)
                    {
                        if (!Directory.Exists(destRoot)) Directory.CreateDirectory(destRoot);
                        logMirrorRoot = Path.Combine(destRoot, "_logs");
                        if (!Directory.Exists(logMirrorRoot)) Directory.CreateDirectory(logMirrorRoot);
                        
                        // Redireciona o log espelho para o destino
                        BackupLogger.SetMirrorLogPath(Path.Combine(destRoot, "brineno_backup_history.log"));
                    }

                    BackupLogger.Write(string.Format("HD Externo autorizado verificado por Hardware ID na unidade {0} ({1} | Serial: {2} | Vol: {3}).", 
                        match.DriveLetter, match.Model, match.SerialNumber, match.VolumeSerialNumber), "INFO");
                }
                else
                {
                    // A null share path becomes empty, fails the UNC check, and aborts with code
                    // 3.
                    string remoteUnc = (config.Destination.RemoteSharePath ?? "").Trim();
                    if (!NetworkAndTailscaleHelper.IsUncPath(remoteUnc))
                    {
                        return FailRun(status, "Caminho de destino remoto inválido. Informe um caminho UNC (ex.: \\\\100.x.x.x\\Backups).", 3);
                    }

                    // The host parsed from the UNC path is used only when RemoteServerIp is blank;
                    // an explicit IP always overrides it.
                    string host = !string.IsNullOrEmpty(config.Destination.RemoteServerIp) 
                        ? config.Destination.RemoteServerIp.Trim() 
                        : NetworkAndTailscaleHelper.ExtractHostFromUnc(remoteUnc);

                    status.CurrentSource = "Validando conectividade Tailscale do destino (" + host + ")...";
                    StatusStore.Save(status);

                    // When there is no Tailscale section, auto-start defaults to on and the
                    // executable falls back to the standard install path.
                    bool autoStart = config.Tailscale == null || config.Tailscale.AutoStartTailscale;
                    string tsExe = (config.Tailscale != null && !string.IsNullOrEmpty(config.Tailscale.TailscaleExePath))
                        ? config.Tailscale.TailscaleExePath
                        : @"C:\Program Files\Tailscale\tailscale.exe";

                    // Messages from the connectivity check reach the log at WARN level through
                    // this delegate.
                    if (!NetworkAndTailscaleHelper.EnsureTailscaleConnectivity(host, tsExe, autoStart, 4000, 
                        delegate(string m) { BackupLogger.Write(m, "WARN"); }))
                    {
                        return FailRun(status, "Servidor de destino (" + host + ":445) inacessível via Tailscale/rede.", 3);
                    }

                    string remoteUser = config.Destination.RemoteUsername;
                    // The stored destination password is decrypted only here, just before the
                    // share connection.
                    string remotePass = SecretCrypto.UnprotectString(config.Destination.EncryptedRemotePassword);
                    string connErr;
                    if (!NetworkAndTailscaleHelper.ConnectSmbShare(remoteUnc, remoteUser, remotePass, out connErr))
                    {
                        return FailRun(status, "Falha de autenticação SMB no destino (" + remoteUnc + "): " + connErr, 3);
                    }

                    string rootFolderName = string.IsNullOrEmpty(config.Destination.RootFolderName) 
                        ? "" 
                        : BackupLogger.SanitizeFolderName(config.Destination.RootFolderName);

                    // Trailing backslashes are trimmed, so "\\host\Backups\" and "\\host\Backups"
                    // give the same root.
                    destRoot = string.IsNullOrEmpty(rootFolderName) 
                        ? remoteUnc.TrimEnd('\\')
                        : Path.Combine(remoteUnc.TrimEnd('\\'), rootFolderName);

                    if (!isDryRun)
                    {
                        if (!Directory.Exists(destRoot)) Directory.CreateDirectory(destRoot);
                        logMirrorRoot = Path.Combine(destRoot, "_logs");
                        if (!Directory.Exists(logMirrorRoot)) Directory.CreateDirectory(logMirrorRoot);
                        
                        // Redireciona o log espelho para o destino remoto
                        BackupLogger.SetMirrorLogPath(Path.Combine(destRoot, "brineno_backup_history.log"));
                    }
                    BackupLogger.Write("Destino remoto via Tailscale/SMB validado: " + destRoot, "INFO");
                }

                // The log folder is guaranteed to exist in every mode; for a dry run it is the
                // logs folder in the local data directory.
                if (!Directory.Exists(logMirrorRoot)) Directory.CreateDirectory(logMirrorRoot);

                // Validação global de servidor Tailscale se configurado
                if (config.Tailscale != null && config.Tailscale.Enabled && !string.IsNullOrEmpty(config.Tailscale.ServerIp))
                {
                    status.CurrentSource = "Validando servidor remoto Tailscale (" + config.Tailscale.ServerIp + ")...";
                    StatusStore.Save(status);

                    bool autoStartTs = config.Tailscale.AutoStartTailscale;
                    string tsExePath = config.Tailscale.TailscaleExePath;

                    bool reached = NetworkAndTailscaleHelper.EnsureTailscaleConnectivity(
                        config.Tailscale.ServerIp, tsExePath, autoStartTs, 4000,
                        delegate(string m) { BackupLogger.Write(m, "WARN"); }
                    );

                    if (!reached)
                    {
                        bool hasNetworkHardBound = false;
                        foreach (var src in activeSources)
                        {
                            if (src.Type == SourceType.NetworkShare || src.Type == SourceType.MappedDrive)
                            {
                                hasNetworkHardBound = true;
                                break;
                            }
                        }

                        if (hasNetworkHardBound)
                        {
                            return FailRun(status, "Servidor de origem Tailscale (" + config.Tailscale.ServerIp + ":445) inacessível.", 3);
                        }
                        else
                        {
                            BackupLogger.Write("Aviso: servidor Tailscale (" + config.Tailscale.ServerIp + ") offline, mas não há origens de rede habilitadas.", "WARN");
                        }
                    }
                    else
                    {
                        BackupLogger.Write("Conectividade Tailscale validada (" + config.Tailscale.ServerIp + ":445 OK).", "INFO");
                    }
                }

                // 2. Iterar pelas Origens de backup
                long totalCopied = 0;
                long totalBytes = 0;
                long totalFailed = 0;
                int sourcesFinished = 0;
                int sourcesErrored = 0;
                // Holds the subfolder names already used in this run. It compares
                // case-insensitively, like Windows paths, so "Docs" and "docs" collide.
                HashSet<string> reservedSubfolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var source in activeSources)
                {
                    string srcPath = source.GetEffectiveSourcePath();
                    // The folder name comes from DestinationSubfolder when set, otherwise from the
                    // source path, and is sanitized either way.
                    string subName = string.IsNullOrEmpty(source.DestinationSubfolder) 
                        ? BackupLogger.SanitizeFolderName(srcPath) 
                        : BackupLogger.SanitizeFolderName(source.DestinationSubfolder);

                    // Evitar colisão de pastas no destino
                    string baseSubName = subName;
                    int collision = 2;
                    // Duplicates get numeric suffixes starting at 2. For example, three sources
                    // named Docs become Docs, Docs_2 and Docs_3, in source order.
                    while (reservedSubfolders.Contains(subName))
                    {
                        subName = baseSubName + "_" + collision;
                        collision++;
                    }
                    // The name is reserved before any check below, so a source that later fails
                    // still keeps its slot. With an unchanged configuration, each later source
                    // keeps the same folder from run to run, even when an earlier source is
                    // offline.
                    reservedSubfolders.Add(subName);

                    status.CurrentSource = "Sincronizando: " + srcPath;
                    StatusStore.Save(status);

                    BackupLogger.Write("Iniciando sincronização [" + source.GetTypeDisplayName() + "]: " + srcPath + " -> " + subName, "INFO");

                    // Se for caminho de rede, revalidar conectividade Tailscale e credenciais da origem
                    if (NetworkAndTailscaleHelper.IsUncPath(srcPath))
                    {
                        // Every UNC source gets its own check, since each can name a different
                        // host. A failure counts as one errored source and one failed file, then
                        // the loop moves to the next source.
                        string host = NetworkAndTailscaleHelper.ExtractHostFromUnc(srcPath);
                        bool autoStart = config.Tailscale == null || config.Tailscale.AutoStartTailscale;
                        string tsExe = (config.Tailscale != null && !string.IsNullOrEmpty(config.Tailscale.TailscaleExePath))
                            ? config.Tailscale.TailscaleExePath
                            : @"C:\Program Files\Tailscale\tailscale.exe";

                        bool ok = NetworkAndTailscaleHelper.EnsureTailscaleConnectivity(host, tsExe, autoStart, 4000, 
                            delegate(string m) { BackupLogger.Write(m, "WARN"); });

                        if (!ok)
                        {
                            BackupLogger.Write("Falha de rede na origem " + srcPath + " (porta 445 inacessível em " + host + ").", "ERROR");
                            sourcesErrored++;
                            totalFailed++;
                            continue;
                        }

                        // The source's own credentials win when UseCustomCredentials is set.
                        // Otherwise the Tailscale default username and password apply, or empty
                        // strings when there is no Tailscale section.
                        string srcUser = source.UseCustomCredentials ? source.Username : (config.Tailscale != null ? config.Tailscale.DefaultUsername : "");
                        string srcPass = source.UseCustomCredentials ? SecretCrypto.UnprotectString(source.EncryptedPassword) : (config.Tailscale != null ? SecretCrypto.UnprotectString(config.Tailscale.EncryptedDefaultPassword) : "");

                        string connError;
                        if (!NetworkAndTailscaleHelper.ConnectSmbShare(srcPath, srcUser, srcPass, out connError))
                        {
                            BackupLogger.Write("Falha SMB na origem " + srcPath + ": " + connError, "ERROR");
                            sourcesErrored++;
                            totalFailed++;
                            continue;
                        }
                    }

                    // This check comes after the network steps, so a UNC path is tested only after
                    // its share is connected. Like the network skips, a missing source counts one
                    // error and one failed file.
                    if (!Directory.Exists(srcPath))
                    {
                        BackupLogger.Write("Origem não encontrada ou inacessível: " + srcPath, "ERROR");
                        sourcesErrored++;
                        totalFailed++;
                        continue;
                    }

                    string targetDest = Path.Combine(destRoot, subName);

                    // A dry run never creates the target folder.
                    if (!isDryRun && !Directory.Exists(targetDest))
                    {
                        Directory.CreateDirectory(targetDest);
                    }

                    // There is one log per subfolder name, for example sync_Docs_2.log. /UNILOG
                    // overwrites an existing log, so the parser sees only this run's summary.
                    string logFile = Path.Combine(logMirrorRoot, string.Format("sync_{0}.log", subName));

                    // Argumentos do robocopy
                    string rc_args = BuildRobocopyArguments(
                        srcPath,
                        targetDest,
                        config.Options,
                        logFile,
                        isDryRun
                    );

                    // Blocks until robocopy exits. File and byte totals come from the log, not
                    // from the exit code.
                    int exitCode = ExecuteRobocopy(rc_args);
                    var parseResult = ParseRobocopyUnicodeLog(logFile);

                    totalCopied += parseResult.CopiedFiles;
                    totalBytes += parseResult.CopiedBytes;
                    totalFailed += parseResult.FailedFiles;

                    string bytesStr = BackupLogger.FormatBytes(parseResult.CopiedBytes);
                    BackupLogger.Write(string.Format(
                        "Origem '{0}' finalizada (código {1}). Arquivos copiados: {2} ({3}). Falhas: {4}.",
                        srcPath, exitCode, parseResult.CopiedFiles, bytesStr, parseResult.FailedFiles
                    ), "INFO");

                    // Robocopy codes below 8 mean no copy failed; 8 or more means failures or a
                    // fatal error. A source also counts as errored when its log reports failed
                    // files, for example exit code 1 with 3 failures.
                    if (exitCode < 8 && parseResult.FailedFiles == 0)
                    {
                        sourcesFinished++;
                    }
                    else
                    {
                        sourcesErrored++;
                    }
                }

                // 3. Finalizar e gravar histórico
                status.IsRunning = false;
                status.RunnerPid = 0;
                status.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                status.CurrentSource = "";
                status.TotalFilesCopied = totalCopied;
                status.TotalBytesCopied = totalBytes;
                status.TotalFailures = totalFailed;
                string totalBytesStr = BackupLogger.FormatBytes(totalBytes);

                // Success needs zero errored sources and zero failed files, and failed files
                // include the one added for each skipped source. Otherwise LastResult is Warning
                // when at least one source finished cleanly and Error when none did, and the exit
                // code is 1.
                if (sourcesErrored == 0 && totalFailed == 0)
                {
                    string msg = string.Format("Backup concluído com êxito! {0} origem(ns) sincronizada(s). {1} arquivo(s) atualizado(s) ({2}).", sourcesFinished, totalCopied, totalBytesStr);
                    status.LastResult = "Success";
                    status.LastSummary = msg;
                    StatusStore.Save(status);
                    BackupLogger.Write(msg, "SUCCESS");
                    BackupLogger.Write("========== ROTINA FINALIZADA COM SUCESSO ==========", "INFO");
                    return 0;
                }
                else
                {
                    string msg = string.Format("Backup concluído com avisos/falhas ({0} OK, {1} com erro, {2} arquivo(s) com falha). Copiados: {3} ({4}).", 
                        sourcesFinished, sourcesErrored, totalFailed, totalCopied, totalBytesStr);
                    status.LastResult = sourcesFinished > 0 ? "Warning" : "Error";
                    status.LastSummary = msg;
                    StatusStore.Save(status);
                    BackupLogger.Write(msg, "ERROR");
                    BackupLogger.Write("========== ROTINA FINALIZADA COM ERROS ==========", "INFO");
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception aborts with exit code 1 and records its message through FailRun.
                // The counters keep the zeros set at the start.
                return FailRun(status, "Exceção inesperada durante o backup: " + ex.Message, 1);
            }
            finally
            {
                // This runs on every return. File errors here are swallowed, so cleanup never
                // changes the exit code that was already chosen.
                try { if (File.Exists(runningFlagPath)) File.Delete(runningFlagPath); } catch { }
                try
                {
                    var s2 = StatusStore.Load();
                    // The reloaded status is cleared only when it still shows this PID as running.
                    // A status already finished above, or owned by another run, is left untouched.
                    if (s2.IsRunning && s2.RunnerPid == currentPid)
                    {
                        s2.IsRunning = false;
                        s2.RunnerPid = 0;
                        StatusStore.Save(s2);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Logs the message as ERROR, marks the run finished with LastResult Error and the message
        /// as its summary, saves status, and returns the given exit code unchanged. The file and
        /// byte counters are not modified.
        /// </summary>
        private static int FailRun(BackupRunStatus status, string errorMsg, int exitCode)
        {
            BackupLogger.Write(errorMsg, "ERROR");
            status.IsRunning = false;
            status.RunnerPid = 0;
            status.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            status.CurrentSource = "";
            status.LastResult = "Error";
            status.LastSummary = errorMsg;
            StatusStore.Save(status);
            BackupLogger.Write("========== ROTINA ABORTADA ==========", "INFO");
            return exitCode;
        }

        /// <summary>
        /// A backslash right before a closing quote would escape that quote on the command line. So
        /// "D:\" becomes "D:\.", "D:" becomes "D:\.", and "C:\Data\" becomes "C:\Data". A null path
        /// becomes an empty string.
        /// </summary>
        private static string FormatRobocopyPath(string path)
        {
            string p = (path ?? "").Trim();
            if (p.Length == 2 && p[1] == ':') return p + "\\.";
            if (p.Length == 3 && p[1] == ':' && p[2] == '\\') return p + ".";
            return p.TrimEnd('\\');
        }

        private static string BuildRobocopyArguments(string source, string dest, BackupOptions opts, string logFile, bool dryRun)
        {
            // With null options, the defaults from BackupOptions apply.
            if (opts == null) opts = new BackupOptions();

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("\"{0}\" \"{1}\" ", FormatRobocopyPath(source), FormatRobocopyPath(dest));

            // Incremental uses /E, which copies subfolders but never deletes. Any other mode uses
            // /MIR, which also deletes destination files that are missing from the source.
            if (opts.CopyMode == CopyMode.Incremental)
            {
                sb.Append("/E ");
            }
            else
            {
                sb.Append("/MIR ");
            }

            // Flags robustas e de performance
            sb.Append("/XJ "); // Não seguir junction points (evita loops infinitos)
            // The thread count is clamped to 1..64, so 0 becomes 1 and 128 becomes 64. Negative
            // retry count and wait values become 0.
            sb.AppendFormat("/MT:{0} ", Math.Max(1, Math.Min(64, opts.Threads)));
            sb.Append("/FFT "); // Tempos de arquivo no padrão FAT (granularidade de 2s)
            sb.AppendFormat("/R:{0} /W:{1} ", Math.Max(0, opts.RetryCount), Math.Max(0, opts.RetryWaitSeconds));
            sb.Append("/BYTES /NP /NDL "); // Tamanhos em bytes, sem barra de progresso, sem listar diretórios

            if (dryRun)
            {
                // With /L nothing is written, but robocopy's summary still counts what it would
                // copy, so dry-run totals show the planned work.
                sb.Append("/L "); // List Only
            }

            // Exclusões de pastas (/XD)
            if (opts.ExcludedFolders != null && opts.ExcludedFolders.Count > 0)
            {
                sb.Append("/XD ");
                foreach (var d in opts.ExcludedFolders)
                {
                    // Each entry is trimmed and stripped of quote characters so it cannot break
                    // the surrounding quoting. Blank entries are skipped.
                    string s = (d ?? "").Trim().Replace("\"", "");
                    if (!string.IsNullOrEmpty(s))
                    {
                        sb.AppendFormat("\"{0}\" ", s);
                    }
                }
            }

            // Exclusões de arquivos (/XF)
            if (opts.ExcludedFiles != null && opts.ExcludedFiles.Count > 0)
            {
                sb.Append("/XF ");
                foreach (var f in opts.ExcludedFiles)
                {
                    // File patterns get the same trimming, quote removal and blank skipping as the
                    // folder exclusions.
                    string s = (f ?? "").Trim().Replace("\"", "");
                    if (!string.IsNullOrEmpty(s))
                    {
                        sb.AppendFormat("\"{0}\" ", s);
                    }
                }
            }

            // Quoting the whole /UNILOG:path token keeps a log path with spaces as one argument.
            // UNILOG writes UTF-16LE, which the parser below reads.
            sb.AppendFormat("\"/UNILOG:{0}\"", logFile);

            return sb.ToString();
        }

        /// <summary>
        /// Starts robocopy with no shell and no window, without redirecting output, and waits for
        /// it to finish. Only the exit code comes back; the log file is read separately.
        /// </summary>
        private static int ExecuteRobocopy(string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("robocopy.exe", arguments);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;

            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Holds the totals from one robocopy summary. All fields stay zero when the log is missing
        /// or unreadable.
        /// </summary>
        private struct RobocopySummary
        {
            public long CopiedFiles;
            public long CopiedBytes;
            public long FailedFiles;
        }

        /// <summary>
        /// Reads the first Files and Bytes summary lines, accepting the pt-BR "Arquivos" or the
        /// en-US "Files" label. A read error leaves every field at zero, and a failed number parse
        /// leaves that field at zero.
        /// </summary>
        private static RobocopySummary ParseRobocopyUnicodeLog(string logPath)
        {
            RobocopySummary summary = new RobocopySummary();
            if (!File.Exists(logPath)) return summary;

            try
            {
                // robocopy /UNILOG: grava em UTF-16LE (Unicode)
                string content = File.ReadAllText(logPath, Encoding.Unicode);

                // Busca o sumário de Arquivos (Files)
                // Exemplo em pt-BR: " Arquivos :     1123         1         0         0         0         0"
                // Exemplo em en-US: " Files :     1123         1         0         0         0         0"
                var matchFiles = Regex.Match(content, @"^\s*(?:Arquivos|Files)\s*:\s*\d+\s+(\d+)\s+\d+\s+\d+\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // The columns are Total, Copied, Skipped, Mismatch, FAILED, Extras. For "Files :
                // 1123 1 0 0 0 0", group 1 takes the second column (1 copied) and group 2 the
                // fifth column (0 failed).
                if (matchFiles.Success)
                {
                    long.TryParse(matchFiles.Groups[1].Value, out summary.CopiedFiles);
                    long.TryParse(matchFiles.Groups[2].Value, out summary.FailedFiles);
                }

                // Busca o sumário de Bytes (valores inteiros por causa de /BYTES)
                // Exemplo: " Bytes :     16882073    15833088         0         0         0         0"
                var matchBytes = Regex.Match(content, @"^\s*Bytes\s*:\s*\d+\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // With /BYTES the sizes are plain integers. Group 1 is the Copied column, so the
                // example line yields 15833088.
                if (matchBytes.Success)
                {
                    long.TryParse(matchBytes.Groups[1].Value, out summary.CopiedBytes);
                }
            }
            catch { }

            return summary;
        }
    }
}
