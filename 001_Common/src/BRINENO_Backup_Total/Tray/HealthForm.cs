/*
 * Builds a fixed-size health window with three read-only status panels (this machine, a remote
 * server and the authorized external drive) and a manual disk diagnostic panel. RefreshHealth
 * gathers every status value on a thread-pool worker through WMI queries, minidump folder counts,
 * a TCP port probe and the drive lookup helper, keeping all results in locals. It then marshals a
 * single delegate onto the UI thread that writes every label at once. The diagnostic button starts
 * a separate worker that checks the drive and does a 20 MB write, read and MD5 round trip, after
 * which UpdateDiagText restores the button and triggers a refresh. When the user closes the window
 * it is only hidden, so the same instance is reused.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    /// <summary>
    /// Controls are built in code by InitializeUI rather than by a designer; the label fields below
    /// are written only from the UI-thread delegates, never directly from the worker threads.
    /// </summary>
    public class HealthForm : Form
    {
        /// <summary>
        /// Value labels for the local machine; the disks label is taller because its text holds a
        /// disk line and a volume line separated by CRLF.
        /// </summary>
        private Label lblLocalUptime;
        private Label lblLocalBsod;
        private Label lblLocalDisks;

        /// <summary>
        /// Value labels for the remote server; each keeps the "Consultando..." placeholder until
        /// the first refresh completes.
        /// </summary>
        private Label lblRemoteHeader;
        private Label lblRemoteUptime;
        private Label lblRemoteBsod;
        private Label lblRemoteDisks;

        /// <summary>
        /// Value labels for the authorized external drive, filled from the configured hardware ID
        /// and the live drive lookup.
        /// </summary>
        private Label lblHdModel;
        private Label lblHdHardwareId;
        private Label lblHdSmart;
        private Label lblHdFs;
        private Label lblHdSpace;

        /// <summary>
        /// Read-only output box for the manual diagnostic report; the whole report replaces its
        /// text once the run finishes.
        /// </summary>
        private TextBox txtDiagOutput;
        private Button btnRunDiag;
        private Button btnRefresh;
        private Button btnClose;

        /// <summary>
        /// Only builds the controls; no status query runs here, so every value label reads
        /// "Consultando..." until RefreshHealth is called.
        /// </summary>
        public HealthForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "🩺 BRINENO Backup Total - Health Status (Local, Servidor, BSOD & Discos)";
            // The fixed border and disabled maximize and minimize buttons keep the absolute pixel
            // layout below intact, since no control uses anchoring or docking.
            this.Size = new Size(740, 820);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Segoe UI", 9.2f);
            this.BackColor = Color.FromArgb(248, 249, 250);

            // Group 1: Local Computer
            GroupBox gbLocal = new GroupBox();
            gbLocal.Text = " 💻 Máquina Local (" + Environment.MachineName + ") ";
            gbLocal.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            gbLocal.Location = new Point(18, 12);
            gbLocal.Size = new Size(688, 155);
            gbLocal.BackColor = Color.White;

            lblLocalUptime = AddInfoRow(gbLocal, "Tempo de Atividade (Uptime):", 24, 490);
            lblLocalBsod = AddInfoRow(gbLocal, "Histórico de BSOD / Minidumps:", 50, 490);
            // Height 68 instead of the default 22 leaves room for the two-line disk and volume
            // text built in RefreshHealth.
            lblLocalDisks = AddInfoRow(gbLocal, "Saúde SMART & Volumes Locais:", 76, 490, 68);

            this.Controls.Add(gbLocal);

            // Group 2: Remote Server via Tailscale
            GroupBox gbRemote = new GroupBox();
            gbRemote.Text = " 🌐 Servidor Remoto (Tailscale / WMI) ";
            gbRemote.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            gbRemote.Location = new Point(18, 175);
            gbRemote.Size = new Size(688, 165);
            gbRemote.BackColor = Color.White;

            lblRemoteHeader = AddInfoRow(gbRemote, "Alvo Remoto:", 24, 490);
            lblRemoteUptime = AddInfoRow(gbRemote, "Uptime Remoto:", 50, 490);
            lblRemoteBsod = AddInfoRow(gbRemote, "BSOD / Minidumps Remotos:", 76, 490);
            // Height 56 gives the remote volume list room to wrap when a server reports many drive
            // letters.
            lblRemoteDisks = AddInfoRow(gbRemote, "Discos & Volumes Remotos:", 102, 490, 56);

            this.Controls.Add(gbRemote);

            // Group 3: Authorized External HD by Hardware ID
            GroupBox gbHd = new GroupBox();
            gbHd.Text = " 💾 HD Externo Autorizado (Por Hardware ID) ";
            gbHd.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            gbHd.Location = new Point(18, 348);
            gbHd.Size = new Size(688, 155);
            gbHd.BackColor = Color.White;

            lblHdModel = AddInfoRow(gbHd, "Modelo / Unidade:", 24, 490);
            lblHdHardwareId = AddInfoRow(gbHd, "Hardware ID (PNP / Serial):", 50, 490);
            lblHdSmart = AddInfoRow(gbHd, "Status SMART:", 76, 490);
            lblHdFs = AddInfoRow(gbHd, "Sistema de Arquivos NTFS:", 102, 490);
            lblHdSpace = AddInfoRow(gbHd, "Espaço Disponível:", 128, 490);

            this.Controls.Add(gbHd);

            // Group 4: Manual Disk Diagnostic
            GroupBox gbDiag = new GroupBox();
            gbDiag.Text = " 🔬 Diagnóstico Manual de Integridade Física e Lógica do HD ";
            gbDiag.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            gbDiag.Location = new Point(18, 512);
            gbDiag.Size = new Size(688, 220);
            gbDiag.BackColor = Color.White;

            // Clicking disables this button until UpdateDiagText re-enables it, so only one
            // diagnostic run is active at a time from this form.
            btnRunDiag = new Button
            {
                Text = "⚡ Rodar Diagnóstico Completo do HD Autorizado Agora",
                Location = new Point(15, 22),
                Size = new Size(390, 32),
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                BackColor = Color.FromArgb(16, 110, 190),
                ForeColor = Color.White
            };
            btnRunDiag.Click += OnRunManualDiagnosis;
            gbDiag.Controls.Add(btnRunDiag);

            // Consolas gives a fixed-width font so the report's separator lines and step prefixes
            // line up.
            txtDiagOutput = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 8.5f),
                Location = new Point(15, 62),
                Size = new Size(658, 146),
                BackColor = Color.FromArgb(245, 245, 245),
                Text = "Clique acima para testar detecção por Hardware ID, SMART, Dirty Bit NTFS, velocidade de escrita/leitura (20 MB) e validação bit a bit MD5."
            };
            gbDiag.Controls.Add(txtDiagOutput);

            this.Controls.Add(gbDiag);

            // Buttons
            btnRefresh = new Button
            {
                Text = "🔄 Atualizar Status",
                Location = new Point(18, 742),
                Size = new Size(155, 34)
            };
            // Each click queues another background refresh; if two overlap, whichever finishes
            // last sets the labels.
            btnRefresh.Click += (s, e) => RefreshHealth();

            // 591 + 115 = 706, which lines the close button's right edge up with the groups' right
            // edge (18 + 688).
            btnClose = new Button
            {
                Text = "Fechar",
                Location = new Point(591, 742),
                Size = new Size(115, 34)
            };
            // Hides rather than closes, matching OnFormClosing, so the form and its state remain
            // available for later showing.
            btnClose.Click += (s, e) => this.Hide();

            this.Controls.Add(btnRefresh);
            this.Controls.Add(btnClose);
        }

        /// <summary>
        /// Adds a title label at x 14 and a value label at x 195 on the same row y, and returns
        /// only the value label so the caller can update it later; with width 490 the value ends at
        /// 685, just inside the 688-wide group.
        /// </summary>
        private Label AddInfoRow(GroupBox gb, string title, int y, int width, int height = 22)
        {
            Label lblTitle = new Label
            {
                Text = title,
                Location = new Point(14, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Regular)
            };

            Label lblValue = new Label
            {
                Text = "Consultando...",
                Location = new Point(195, y),
                Size = new Size(width, height),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold)
            };

            gb.Controls.Add(lblTitle);
            gb.Controls.Add(lblValue);
            return lblValue;
        }

        /// <summary>
        /// All querying happens on a thread-pool thread so slow WMI, network and disk calls do not
        /// freeze the window; the configuration is reloaded on every call, so settings changes show
        /// up on the next refresh.
        /// </summary>
        public void RefreshHealth()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var config = ConfigStore.Load();

                // ==================================================================
                // 1. FETCH LOCAL STATUS
                // ==================================================================
                string locUp = "Indisponível";
                string locBsod = "Indisponível";
                Color locBsodColor = Color.Gray;
                string locDisks = "";
                Color locDisksColor = Color.FromArgb(0, 140, 40);

                // A single outer try covers uptime, disks and volumes, so an exception in the
                // uptime query skips the disk queries too and lands in the catch below, leaving
                // locUp at its default.
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                    {
                        // Only the first operating system instance is used; the break stops after
                        // it.
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            DateTime boot = ManagementDateTimeConverter.ToDateTime(obj["LastBootUpTime"].ToString());
                            // Elapsed time since boot; for example a boot 2 days, 3 hours and 15
                            // minutes ago shows "2d 3h 15m" followed by the boot date and time.
                            TimeSpan up = DateTime.Now - boot;
                            locUp = $"{up.Days}d {up.Hours}h {up.Minutes}m (Boot: {boot:dd/MM/yyyy HH:mm})";
                            break;
                        }
                    }

                    // Nested try so a folder access failure only affects the BSOD line and the
                    // disk queries still run.
                    try
                    {
                        int localDmpCount = 0;
                        string localDmpFolder = @"C:\Windows\Minidump";
                        // A missing folder counts as zero dump files and is reported as no BSOD
                        // detected.
                        if (Directory.Exists(localDmpFolder))
                        {
                            localDmpCount = Directory.GetFiles(localDmpFolder, "*.dmp").Length;
                        }

                        if (localDmpCount == 0)
                        {
                            locBsod = "✓ 0 Minidumps / Nenhum BSOD detectado";
                            locBsodColor = Color.FromArgb(0, 140, 40);
                        }
                        else
                        {
                            locBsod = $"⚠️ {localDmpCount} arquivo(s) .dmp em C:\\Windows\\Minidump";
                            locBsodColor = Color.OrangeRed;
                        }
                    }
                    catch
                    {
                        // Sem permissão de leitura na pasta (monitor sem elevação): segue para os discos
                        locBsod = "Sem acesso a C:\\Windows\\Minidump";
                        locBsodColor = Color.Gray;
                    }

                    System.Text.StringBuilder sbDisksLoc = new System.Text.StringBuilder();
                    using (var searcher = new ManagementObjectSearcher("SELECT Model, Status, InterfaceType FROM Win32_DiskDrive"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            string model = obj["Model"] != null ? obj["Model"].ToString() : "Disco";
                            // A null status is treated as "OK", so a disk that reports no status
                            // does not turn the line orange.
                            string status = obj["Status"] != null ? obj["Status"].ToString() : "OK";

                            // Any single disk with a status other than "OK" (case-insensitive)
                            // turns the whole disk line OrangeRed for this refresh.
                            if (!status.Equals("OK", StringComparison.OrdinalIgnoreCase))
                                locDisksColor = Color.OrangeRed;

                            if (sbDisksLoc.Length > 0) sbDisksLoc.Append(" | ");
                            sbDisksLoc.AppendFormat("{0} ({1})", model, status);
                        }
                    }

                    System.Text.StringBuilder sbVolLoc = new System.Text.StringBuilder();
                    using (var searcher = new ManagementObjectSearcher("SELECT DriveLetter, FreeSpace, Capacity, DirtyBitSet FROM Win32_Volume"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            // Volumes without a drive letter are skipped entirely, so they are
                            // neither listed nor able to change the warning color.
                            if (obj["DriveLetter"] != null)
                            {
                                string dl = obj["DriveLetter"].ToString();
                                long free = 0, cap = 0;
                                // TryParse leaves the value at 0 when the text does not parse, so
                                // such a volume shows 0 GB rather than throwing.
                                if (obj["FreeSpace"] != null) long.TryParse(obj["FreeSpace"].ToString(), out free);
                                if (obj["Capacity"] != null) long.TryParse(obj["Capacity"].ToString(), out cap);
                                // A missing DirtyBitSet value is read as clean.
                                bool dirty = obj["DirtyBitSet"] != null && Convert.ToBoolean(obj["DirtyBitSet"]);
                                
                                if (dirty) locDisksColor = Color.OrangeRed;

                                // Dividing by 1073741824 (2^30) turns bytes into GiB with one
                                // decimal; for example 536870912000 bytes gives 500.0.
                                double freeGb = Math.Round(free / 1073741824.0, 1);
                                double capGb = Math.Round(cap / 1073741824.0, 1);

                                if (sbVolLoc.Length > 0) sbVolLoc.Append("   ");
                                sbVolLoc.AppendFormat("[{0} {1}/{2}GB {3}]", dl, freeGb, capGb, dirty ? "DIRTY!" : "OK");
                            }
                        }
                    }

                    // The disk list and volume list go on separate lines, which is why this label
                    // was created with extra height.
                    locDisks = sbDisksLoc.ToString() + "\r\n" + sbVolLoc.ToString();
                }
                catch (Exception exLoc)
                {
                    // Only the disk label shows the error text; the uptime and BSOD labels keep
                    // whatever values were set before the exception.
                    locDisks = "Erro ao consultar discos locais: " + exLoc.Message;
                    locDisksColor = Color.Red;
                }

                // ==================================================================
                // 2. FETCH REMOTE SERVER STATUS (TAILSCALE)
                // ==================================================================
                string remoteIp = "";
                string remoteUser = "";
                string remotePass = "";

                if (config.Tailscale != null && config.Tailscale.Enabled && !string.IsNullOrEmpty(config.Tailscale.ServerIp))
                {
                    remoteIp = config.Tailscale.ServerIp.Trim();
                    remoteUser = config.Tailscale.DefaultUsername;
                    // The stored password is decrypted with the SecretCrypto helper before being
                    // used for both WMI and the share connection.
                    remotePass = Common.SecretCrypto.UnprotectString(config.Tailscale.EncryptedDefaultPassword);
                }
                else if (config.Destination.Type == DestinationType.TailscaleNetworkShare)
                {
                    remoteIp = !string.IsNullOrEmpty(config.Destination.RemoteServerIp)
                        ? config.Destination.RemoteServerIp.Trim()
                        : NetworkAndTailscaleHelper.ExtractHostFromUnc(config.Destination.RemoteSharePath);
                    remoteUser = config.Destination.RemoteUsername;
                    remotePass = Common.SecretCrypto.UnprotectString(config.Destination.EncryptedRemotePassword);
                }

                // These defaults remain when no remote target was found, so the panel reads as
                // local backup mode with dashes in gray.
                string remHdr = "Modo Backup Local — Nenhum servidor Tailscale configurado";
                Color remHdrColor = Color.FromArgb(80, 80, 80);
                string remUp = "-";
                string remBsod = "-";
                Color remBsodColor = Color.FromArgb(80, 80, 80);
                string remDisks = "-";
                Color remDisksColor = Color.FromArgb(80, 80, 80);

                // An empty remoteIp skips all remote work, including the port probe.
                if (!string.IsNullOrEmpty(remoteIp))
                {
                    remHdr = remoteIp;
                    // Port 445 is probed first with the timeout argument 1800; when the probe
                    // fails, WMI and share access are not tried, and the BSOD and disk lines keep
                    // their dashes.
                    if (!NetworkAndTailscaleHelper.TestTcpPort(remoteIp, 445, 1800))
                    {
                        remHdr = remoteIp + " (Inacessível na porta 445)";
                        remHdrColor = Color.Red;
                        remUp = "Servidor inacessível via Tailscale";
                    }
                    else
                    {
                        remHdr = remoteIp + " (Online)";
                        remHdrColor = Color.FromArgb(0, 140, 40);

                        // A failure anywhere in this try, including scope.Connect, replaces
                        // uptime, BSOD and disk text with the WMI failure messages in the catch
                        // below.
                        try
                        {
                            var connOpts = new ConnectionOptions();
                            // Credentials are set only when a username exists; otherwise the
                            // connection uses the default of the current process's credentials.
                            if (!string.IsNullOrEmpty(remoteUser))
                            {
                                connOpts.Username = remoteUser;
                                connOpts.Password = remotePass;
                            }
                            connOpts.EnablePrivileges = true;
                            // Short timeout so an unresponsive WMI service does not hold the
                            // refresh worker for long.
                            connOpts.Timeout = TimeSpan.FromSeconds(3);

                            var scope = new ManagementScope($@"\\{remoteIp}\root\cimv2", connOpts);
                            scope.Connect();

                            // Remote uptime
                            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem")))
                            {
                                foreach (ManagementObject obj in searcher.Get())
                                {
                                    // The remote boot time is subtracted from this machine's
                                    // current time, so the uptime shown depends on both clocks.
                                    DateTime boot = ManagementDateTimeConverter.ToDateTime(obj["LastBootUpTime"].ToString());
                                    TimeSpan up = DateTime.Now - boot;
                                    remUp = $"{up.Days}d {up.Hours}h {up.Minutes}m (Boot: {boot:dd/MM/yyyy HH:mm})";
                                    break;
                                }
                            }

                            // Remote C$ Minidump
                            int remDmpCount = 0;
                            // Own try so lack of access to the administrative C$ share only
                            // affects the BSOD line while the remote volume query still runs.
                            try
                            {
                                string remoteCSharePath = $@"\\{remoteIp}\C$";
                                string connectErr;
                                // The result and connectErr are not checked; the folder check
                                // below runs anyway, and access problems surface as exceptions
                                // caught below or as a missing folder counted as zero.
                                NetworkAndTailscaleHelper.ConnectSmbShare(remoteCSharePath, remoteUser, remotePass, out connectErr);
                                string remoteDmpFolder = remoteCSharePath + @"\Windows\Minidump";
                                if (Directory.Exists(remoteDmpFolder))
                                {
                                    remDmpCount = Directory.GetFiles(remoteDmpFolder, "*.dmp").Length;
                                }
                                remBsod = remDmpCount == 0
                                    ? "✓ 0 Minidumps / Nenhum BSOD remoto"
                                    : $"⚠️ {remDmpCount} arquivo(s) .dmp em C:\\Windows\\Minidump";
                                remBsodColor = remDmpCount == 0
                                    ? Color.FromArgb(0, 140, 40)
                                    : Color.OrangeRed;
                            }
                            catch
                            {
                                remBsod = "Sem acesso a C$\\Windows\\Minidump";
                                remBsodColor = Color.Gray;
                            }

                            // Remote volumes & dirty bit via WMI
                            System.Text.StringBuilder sbDisksRem = new System.Text.StringBuilder();
                            // Reset to green before scanning, so only a dirty remote volume turns
                            // it OrangeRed.
                            remDisksColor = Color.FromArgb(0, 140, 40);

                            // Same volume formatting as the local scan, but run against the
                            // connected remote scope.
                            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter, Capacity, FreeSpace, DirtyBitSet FROM Win32_Volume")))
                            {
                                foreach (ManagementObject obj in searcher.Get())
                                {
                                    if (obj["DriveLetter"] != null)
                                    {
                                        string dl = obj["DriveLetter"].ToString();
                                        long free = 0, cap = 0;
                                        if (obj["FreeSpace"] != null) long.TryParse(obj["FreeSpace"].ToString(), out free);
                                        if (obj["Capacity"] != null) long.TryParse(obj["Capacity"].ToString(), out cap);
                                        bool dirty = obj["DirtyBitSet"] != null && Convert.ToBoolean(obj["DirtyBitSet"]);

                                        if (dirty) remDisksColor = Color.OrangeRed;

                                        double freeGb = Math.Round(free / 1073741824.0, 1);
                                        double capGb = Math.Round(cap / 1073741824.0, 1);

                                        if (sbDisksRem.Length > 0) sbDisksRem.Append("   ");
                                        sbDisksRem.AppendFormat("[{0} {1}/{2}GB {3}]", dl, freeGb, capGb, dirty ? "DIRTY!" : "OK");
                                    }
                                }
                            }

                            // An empty result, such as every remote volume lacking a drive letter,
                            // is shown as a message instead of a blank label.
                            remDisks = sbDisksRem.Length > 0 ? sbDisksRem.ToString() : "Nenhum volume listado";
                        }
                        catch (Exception exWmi)
                        {
                            remUp = "WMI remoto indisponível: " + exWmi.Message;
                            remBsod = "Indisponível";
                            remBsodColor = Color.Gray;
                            remDisks = "Requer permissão administrativa/WMI no servidor remoto";
                            remDisksColor = Color.Gray;
                        }
                    }
                }

                // ==================================================================
                // 3. VALIDATE AUTHORIZED HD (HARDWARE ID)
                // ==================================================================
                string hdModel = "Nenhum HD externo configurado";
                string hdHwId = "-";
                string hdSmart = "-";
                Color hdSmartColor = Color.Gray;
                string hdFs = "-";
                Color hdFsColor = Color.Gray;
                string hdSpace = "-";

                // A network-share destination has no physical drive to check, so the panel shows
                // the share path in the hardware ID row instead.
                if (config.Destination.Type == DestinationType.TailscaleNetworkShare)
                {
                    hdModel = "Destino atual configurado como Rede / Tailscale";
                    hdHwId = config.Destination.RemoteSharePath ?? "-";
                }
                else if (config.Destination.AuthorizedDrive != null && config.Destination.AuthorizedDrive.HasValidHardwareId())
                {
                    var auth = config.Destination.AuthorizedDrive;
                    // The serial number is shown first when present, with the PNP device ID in
                    // parentheses; without a serial only the PNP ID is shown.
                    hdHwId = !string.IsNullOrEmpty(auth.DiskSerialNumber)
                        ? auth.DiskSerialNumber + " (" + auth.PNPDeviceID + ")"
                        : auth.PNPDeviceID;

                    // A null result means the authorized drive was not found among connected
                    // drives; in that case the free space row stays "-".
                    var connected = HardwareIdHelper.FindAuthorizedDrive(auth);
                    if (connected == null)
                    {
                        hdModel = (auth.Model ?? "HD Autorizado") + " (DESCONECTADO)";
                        hdSmart = "HD autorizado não conectado";
                        hdSmartColor = Color.Red;
                        hdFs = "Indisponível";
                        hdFsColor = Color.Red;
                    }
                    else
                    {
                        hdModel = $"{connected.Model} (Unidade {connected.DriveLetter} | Rótulo: {(string.IsNullOrEmpty(connected.VolumeLabel) ? "-" : connected.VolumeLabel)})";
                        
                        // Only an exact "OK" (case-insensitive) counts as healthy; any other
                        // value, including empty, is shown as a SMART alert.
                        if (string.Equals(connected.SmartStatus, "OK", StringComparison.OrdinalIgnoreCase))
                        {
                            hdSmart = "✓ Saudável (Status SMART: OK - Zero falhas preditivas)";
                            hdSmartColor = Color.FromArgb(0, 140, 40);
                        }
                        else
                        {
                            hdSmart = "⚠️ Alerta SMART: " + connected.SmartStatus;
                            hdSmartColor = Color.OrangeRed;
                        }

                        // DirtyBitSet has three states: false is clean, true needs chkdsk, and
                        // having no value falls through to showing just the file system name.
                        if (connected.DirtyBitSet == false)
                        {
                            hdFs = "✓ Íntegro (NTFS Limpo - Sem Dirty Bit)";
                            hdFsColor = Color.FromArgb(0, 140, 40);
                        }
                        else if (connected.DirtyBitSet == true)
                        {
                            hdFs = "⚠️ Atenção: Dirty Bit ativo (Execute chkdsk)";
                            hdFsColor = Color.OrangeRed;
                        }
                        else
                        {
                            hdFs = "Sistema: " + (string.IsNullOrEmpty(connected.FileSystem) ? "Desconhecido" : connected.FileSystem);
                            hdFsColor = Color.Gray;
                        }

                        double freeGb = Math.Round(connected.FreeSpaceBytes / 1073741824.0, 1);
                        double totalGb = Math.Round(connected.TotalSpaceBytes / 1073741824.0, 1);
                        // The percentage is guarded against zero capacity; for example 250 GB free
                        // of 1000 GB gives 25.0%, while a total of 0 shows 0%.
                        double freePct = connected.TotalSpaceBytes > 0 ? Math.Round((double)connected.FreeSpaceBytes / connected.TotalSpaceBytes * 100.0, 1) : 0;
                        hdSpace = string.Format("{0} GB livres de {1} GB ({2}% livre)", freeGb, totalGb, freePct);
                    }
                }

                MethodInvoker _updateUi = null;
                try
                {
                    // The worker checks that the form still exists and has a window handle before
                    // marshaling; if the form is disposed after this check, the exception from
                    // Invoke is caught below and the results are discarded.
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        if (_updateUi == null)
                        {
                            // The delegate captures the locals computed above, so every label is
                            // written together on the UI thread, as Windows Forms controls
                            // require.
                            _updateUi = () =>
                            {
                                lblLocalUptime.Text = locUp;
                                lblLocalBsod.Text = locBsod;
                                lblLocalBsod.ForeColor = locBsodColor;
                                lblLocalDisks.Text = locDisks;
                                lblLocalDisks.ForeColor = locDisksColor;

                                lblRemoteHeader.Text = remHdr;
                                lblRemoteHeader.ForeColor = remHdrColor;
                                lblRemoteUptime.Text = remUp;
                                lblRemoteBsod.Text = remBsod;
                                lblRemoteBsod.ForeColor = remBsodColor;
                                lblRemoteDisks.Text = remDisks;
                                lblRemoteDisks.ForeColor = remDisksColor;

                                lblHdModel.Text = hdModel;
                                lblHdHardwareId.Text = hdHwId;
                                lblHdSmart.Text = hdSmart;
                                lblHdSmart.ForeColor = hdSmartColor;
                                lblHdFs.Text = hdFs;
                                lblHdFs.ForeColor = hdFsColor;
                                lblHdSpace.Text = hdSpace;
                            };
                        }
                        // Invoke blocks the worker until the UI thread has applied the values.
                        this.Invoke(_updateUi);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs on the UI thread: the button is disabled and the output box reset before the worker
        /// starts, and UpdateDiagText undoes the button change on every exit path.
        /// </summary>
        private void OnRunManualDiagnosis(object sender, EventArgs e)
        {
            btnRunDiag.Enabled = false;
            btnRunDiag.Text = "⏳ Executando diagnóstico no HD autorizado...";
            txtDiagOutput.Text = "Iniciando testes de integridade por Hardware ID...\r\n";

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The report is collected in memory and shown only once, at the end or at an early
                // return.
                StringWriter log = new StringWriter();
                log.WriteLine("===============================================================================");
                log.WriteLine("RELATÓRIO DE DIAGNÓSTICO DO HD AUTORIZADO - " + "BRINENO Backup Total".ToUpper());
                log.WriteLine("Data / Hora: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                log.WriteLine("===============================================================================\r\n");

                var config = ConfigStore.Load();
                // Unlike the status panel, this requires the destination type to be
                // ExternalHardDrive; any other type, or a missing or invalid hardware ID, ends
                // with a warning.
                if (config.Destination.Type != DestinationType.ExternalHardDrive || 
                    config.Destination.AuthorizedDrive == null || 
                    !config.Destination.AuthorizedDrive.HasValidHardwareId())
                {
                    log.WriteLine("[AVISO] Nenhum HD Externo vinculado por Hardware ID nas configurações.");
                    UpdateDiagText(log.ToString());
                    return;
                }

                var connected = HardwareIdHelper.FindAuthorizedDrive(config.Destination.AuthorizedDrive);
                if (connected == null)
                {
                    log.WriteLine("[ERRO CRÍTICO] O HD autorizado não foi encontrado ou está desconectado.");
                    log.WriteLine("Hardware ID esperado: " + config.Destination.AuthorizedDrive.GetDisplaySummary());
                    UpdateDiagText(log.ToString());
                    return;
                }

                // Steps 2 and 3 below only log warnings; they do not change the final verdict,
                // which depends on the I/O and MD5 steps alone.
                log.WriteLine($"[1/5] Hardware ID Validado: Unidade {connected.DriveLetter} | {connected.Model} | PNP: {connected.PNPDeviceID}");
                
                log.Write("[2/5] Análise de Sensores SMART... ");
                if (string.Equals(connected.SmartStatus, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    log.WriteLine("APROVADO (Status OK)");
                }
                else
                {
                    log.WriteLine("AVISO (" + connected.SmartStatus + ")");
                }

                log.Write("[3/5] Integridade NTFS (Dirty Bit)... ");
                if (connected.DirtyBitSet == false)
                {
                    log.WriteLine("APROVADO (Volume limpo, sem inconsistências)");
                }
                else if (connected.DirtyBitSet == true)
                {
                    log.WriteLine("AVISO: Dirty Bit ativo!");
                }
                else
                {
                    log.WriteLine("Não aplicável (" + connected.FileSystem + ")");
                }

                bool practicalIntegrityPassed = false;
                try
                {
                    log.Write("[4/5] Teste de Escrita e Leitura de Bloco (20 MB)... ");
                    // The test file goes into the backup root folder on the drive, using the
                    // sanitized configured name or the default name when none is set; the folder
                    // is created if missing.
                    string testFolder = string.IsNullOrEmpty(config.Destination.RootFolderName) 
                        ? "BRINENO_Backup_Total" 
                        : BackupLogger.SanitizeFolderName(config.Destination.RootFolderName);
                    
                    string fullDir = System.IO.Path.Combine(connected.DriveLetter + "\\", testFolder);
                    if (!Directory.Exists(fullDir)) Directory.CreateDirectory(fullDir);

                    // A fixed name means each run overwrites the previous test file.
                    string tempFile = System.IO.Path.Combine(fullDir, "brineno_hd_diag_test.tmp");
                    // 20971520 bytes is 20 × 1048576, matching the 20 MB used in the speed
                    // formulas below.
                    byte[] testData = new byte[20971520];
                    // Random content makes the later hash comparison meaningful, since a run of
                    // zeros could match by chance after a partial write.
                    new Random().NextBytes(testData);

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    System.IO.File.WriteAllBytes(tempFile, testData);
                    sw.Stop();
                    // Speed is 20 MB divided by elapsed seconds, with a 0.001 s floor against
                    // division by zero; for example 0.5 s gives 40.0 MB/s, and the floor caps the
                    // figure at 20000 MB/s.
                    double writeSpeed = Math.Round(20.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds), 1);

                    sw.Restart();
                    byte[] readData = System.IO.File.ReadAllBytes(tempFile);
                    sw.Stop();
                    double readSpeed = Math.Round(20.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds), 1);

                    // The file is deleted right after reading; the data read back stays in memory
                    // for the hash check.
                    System.IO.File.Delete(tempFile);
                    log.WriteLine($"APROVADO (Escrita: {writeSpeed} MB/s | Leitura: {readSpeed} MB/s)");

                    log.Write("[5/5] Validação Criptográfica Bit a Bit (MD5)... ");
                    using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                    {
                        // Both hashes come from in-memory arrays: the written buffer and the bytes
                        // read back from disk, so any difference means the round trip changed
                        // data.
                        string hashSource = BitConverter.ToString(md5.ComputeHash(testData));
                        string hashRead = BitConverter.ToString(md5.ComputeHash(readData));
                        if (hashSource == hashRead)
                        {
                            // Shows the first 16 hex digits of the hash with the dashes removed,
                            // as a short confirmation.
                            log.WriteLine("APROVADO (MD5 Idêntico: " + hashSource.Replace("-", "").Substring(0, 16) + "...)");
                            practicalIntegrityPassed = true;
                        }
                        else
                        {
                            log.WriteLine("FALHA: Corrupção de dados detectada!");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.WriteLine("FALHA no teste de I/O: " + ex.Message);
                }

                log.WriteLine("\r\n===============================================================================");
                // The verdict is positive only when the MD5 comparison matched; SMART and
                // dirty-bit warnings alone do not change it.
                if (practicalIntegrityPassed)
                {
                    log.WriteLine("VEREDITO FINAL: O HD EXTERNO AUTORIZADO ESTÁ 100% SAUDÁVEL E OPERACIONAL.");
                }
                else
                {
                    log.WriteLine("VEREDITO FINAL: FORAM DETECTADOS PROBLEMAS NO TESTE DE INTEGRIDADE.");
                }
                log.WriteLine("===============================================================================");

                UpdateDiagText(log.ToString());
            });
        }

        /// <summary>
        /// Marshals the finished report onto the UI thread, re-enables the diagnostic button and
        /// then starts a status refresh so the panels reflect the drive's state after the test.
        /// </summary>
        private void UpdateDiagText(string text)
        {
            MethodInvoker _updateDiagUi = null;
            try
            {
                // If the form has been disposed or has no handle, nothing is updated and the
                // report is dropped; exceptions from Invoke are swallowed below.
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    if (_updateDiagUi == null)
                    {
                        _updateDiagUi = () =>
                        {
                            txtDiagOutput.Text = text;
                            btnRunDiag.Enabled = true;
                            btnRunDiag.Text = "⚡ Rodar Diagnóstico Completo do HD Autorizado Agora";
                            // Called on the UI thread, but RefreshHealth only queues its work, so
                            // the UI thread is not blocked.
                            RefreshHealth();
                        };
                    }
                    this.Invoke(_updateDiagUi);
                }
            }
            catch { }
        }

        /// <summary>
        /// A user close is cancelled and turned into a hide, so the form keeps its state; closes
        /// for other reasons, such as application exit or shutdown, go through normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
