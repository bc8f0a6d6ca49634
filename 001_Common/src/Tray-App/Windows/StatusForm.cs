/*
 * Shows a fixed-size status window for the backup tray program: a group box of label rows filled
 * with diagnostics, plus buttons that forward to the tray context's start, pause, health, config
 * and log handlers. RefreshStatus loads the saved config and last-run status on a thread-pool
 * thread. It probes the destination and server over TCP port 445, counts enabled sources, checks
 * for a running backup process and reads the scheduled task, then pushes every label update back
 * to the UI thread in one Invoke. Start and Pause call RefreshStatus after their handler. A user
 * close only hides the form, so the same instance and its labels can be shown and refreshed again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    public class StatusForm : Form
    {
        /// <summary>
        /// Owner of the backup actions; the buttons call its handlers instead of acting themselves.
        /// </summary>
        private readonly TrayApplicationContext trayCtx;
        /// <summary>
        /// The value labels below are created by InitializeUI and written only inside the Invoke in
        /// RefreshStatus.
        /// </summary>
        private Label lblDestStatus;
        private Label lblNetStatus;
        private Label lblSourcesStatus;
        private Label lblBackupStatus;
        private Label lblLastRun;
        private Label lblNextRun;
        private Button btnStart;
        private Button btnPause;
        private Button btnHealth;
        private Button btnConfig;
        private Button btnRefresh;
        private Button btnLogs;
        private Button btnClose;

        /// <summary>
        /// Builds all controls up front; the value labels show placeholder text until RefreshStatus
        /// runs.
        /// </summary>
        public StatusForm(TrayApplicationContext ctx)
        {
            this.trayCtx = ctx;
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "BRINENO Backup Total - Painel de Status";
            this.Size = new Size(620, 485);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Segoe UI", 9.5f);
            this.BackColor = Color.FromArgb(248, 249, 250);

            GroupBox gb = new GroupBox
            {
                Text = " Diagnóstico em Tempo Real ",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(20, 15),
                Size = new Size(565, 330),
                BackColor = Color.White
            };

            // Rows are stacked 48 pixels apart from 28, giving 28, 76, 124 and 172 for the four
            // AddRow rows, then 220 for the last-run row.
            int y = 28;
            int rowH = 48;
            this.lblDestStatus = AddRow(gb, "💾 Destino / Hardware ID:", y); y += rowH;
            this.lblNetStatus = AddRow(gb, "🌐 Rede / Tailscale:", y); y += rowH;
            this.lblSourcesStatus = AddRow(gb, "📂 Origens Configuradas:", y); y += rowH;
            this.lblBackupStatus = AddRow(gb, "⚙\uFE0F Estado Atual:", y); y += rowH;

            // Built by hand instead of with AddRow because its value label is 44 high with a
            // smaller regular font for a longer summary; y then advances by 54, placing the
            // next-run row at 274.
            Label lblLastTitle = new Label { Text = "📅 Última Execução:", Location = new Point(15, y), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Regular) };
            this.lblLastRun = new Label { Location = new Point(215, y), Size = new Size(335, 44), Font = new Font("Segoe UI", 8.8f, FontStyle.Regular) };
            gb.Controls.Add(lblLastTitle);
            gb.Controls.Add(this.lblLastRun);
            y += rowH + 6;

            this.lblNextRun = AddRow(gb, "⏰ Próximo Agendamento:", y);
            this.Controls.Add(gb);

            this.btnStart = new Button { Text = "▶ Iniciar", Location = new Point(20, 360), Size = new Size(92, 36), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // RefreshStatus runs only after the handler returns and a 700 ms wait on the UI
            // thread, so the state row is read after that delay.
            this.btnStart.Click += (s, e) => { trayCtx.OnStartBackup(s, e); System.Threading.Thread.Sleep(700); RefreshStatus(); };

            this.btnPause = new Button { Text = "⏸ Parar", Location = new Point(118, 360), Size = new Size(82, 36) };
            this.btnPause.Click += (s, e) => { trayCtx.OnPauseBackup(s, e); System.Threading.Thread.Sleep(700); RefreshStatus(); };

            this.btnHealth = new Button { Text = "🩺 Health Status", Location = new Point(206, 360), Size = new Size(125, 36), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            this.btnHealth.Click += (s, e) => { trayCtx.OnShowHealth(s, e); };

            this.btnConfig = new Button { Text = "⚙\uFE0F Configurar", Location = new Point(337, 360), Size = new Size(105, 36) };
            this.btnConfig.Click += (s, e) => { trayCtx.OnOpenConfig(s, e); };

            this.btnRefresh = new Button { Text = "🔄 Atualizar", Location = new Point(448, 360), Size = new Size(80, 36) };
            this.btnRefresh.Click += (s, e) => { RefreshStatus(); };

            this.btnLogs = new Button { Text = "📄", Location = new Point(534, 360), Size = new Size(51, 36) };
            this.btnLogs.Click += (s, e) => { trayCtx.OnOpenLogs(s, e); };

            this.btnClose = new Button { Text = "Fechar", Location = new Point(490, 410), Size = new Size(95, 28) };
            // Hides instead of closing, matching OnFormClosing, so the instance survives.
            this.btnClose.Click += (s, e) => { this.Hide(); };

            this.Controls.Add(this.btnStart); this.Controls.Add(this.btnPause); this.Controls.Add(this.btnHealth);
            this.Controls.Add(this.btnConfig); this.Controls.Add(this.btnRefresh); this.Controls.Add(this.btnLogs); this.Controls.Add(this.btnClose);
        }

        /// <summary>
        /// Puts a title label at x 15 and a bold value label at x 215 on the same row of the group
        /// box, returning the value label as the caller's only handle for later updates.
        /// </summary>
        private Label AddRow(GroupBox gb, string title, int y)
        {
            Label lblTitle = new Label { Text = title, Location = new Point(15, y), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Regular) };
            Label lblVal = new Label { Text = "Consultando...", Location = new Point(215, y), Size = new Size(335, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            gb.Controls.Add(lblTitle); gb.Controls.Add(lblVal);
            return lblVal;
        }

        /// <summary>
        /// Returns at once; the loads and network probes run on a pool thread so the UI thread is
        /// not blocked by them.
        /// </summary>
        public void RefreshStatus()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object param0)
            {
                // Config and status are reloaded from their stores on each refresh, so changes
                // made elsewhere appear on the next refresh.
                BackupConfig cfg = ConfigStore.Load();
                BackupRunStatus st = StatusStore.Load();

                // An unconfigured install keeps this text and color, and no destination probe is
                // made.
                string destText = "Não configurado";
                Color destColor = Color.OrangeRed;
                if (cfg.Configured)
                {
                    if (cfg.Destination.Type == DestinationType.ExternalHardDrive)
                    {
                        AuthorizedDriveInfo ad = cfg.Destination.AuthorizedDrive;
                        // Only a drive with a valid hardware ID is searched for; otherwise the row
                        // reports that no drive is bound.
                        if (ad != null && ad.HasValidHardwareId())
                        {
                            PhysicalDriveCandidate p = HardwareIdHelper.FindAuthorizedDrive(ad);
                            if (p != null)
                            {
                                // Free bytes divided by 2^30 and rounded to one decimal;
                                // 536870912000 bytes gives 500 GB.
                                double freeG = Math.Round(p.FreeSpaceBytes / 1073741824d, 1);
                                destText = "HD Autorizado em " + p.DriveLetter + " (" + freeG + " GB livres) - HW ID OK";
                                destColor = Color.FromArgb(0, 140, 40);
                            }
                            else
                            {
                                // Shows the disk serial number, falling back to the PNP device ID
                                // when the serial is null or empty.
                                string hwDisplay = !string.IsNullOrEmpty(ad.DiskSerialNumber) ? ad.DiskSerialNumber : ad.PNPDeviceID;
                                destText = "HD Autorizado desconectado (" + ad.Model + " | HW: " + hwDisplay + ")";
                                destColor = Color.Red;
                            }
                        }
                        else
                        {
                            destText = "Nenhum HD vinculado por Hardware ID";
                            destColor = Color.Red;
                        }
                    }
                    else
                    {
                        // Any destination other than an external drive is treated as a share: the
                        // explicit server IP is used if set, otherwise the host is taken from the
                        // UNC path, and reachability is a TCP connect to port 445, the SMB port.
                        string unc = cfg.Destination.RemoteSharePath ?? "";
                        string h = !string.IsNullOrEmpty(cfg.Destination.RemoteServerIp) ? cfg.Destination.RemoteServerIp : NetworkAndTailscaleHelper.ExtractHostFromUnc(unc);
                        bool ok = NetworkAndTailscaleHelper.TestTcpPort(h, 445, 1800);
                        destText = ok ? "Destino Remoto Online: " + unc : "Destino Remoto Inacessível: " + unc;
                        destColor = ok ? Color.FromArgb(0, 140, 40) : Color.Red;
                    }
                }

                // The network row probes the separately configured server IP when that setting is
                // enabled and filled; otherwise a share-type destination supplies the host as
                // above. With neither, no probe runs and the local-mode text stays.
                string netText = "Modo 100% Local (Sem servidor Tailscale)";
                Color netColor = Color.FromArgb(60, 60, 60);
                string testIp = "";
                if (cfg.Tailscale != null && cfg.Tailscale.Enabled && !string.IsNullOrEmpty(cfg.Tailscale.ServerIp))
                    testIp = cfg.Tailscale.ServerIp;
                else if (cfg.Destination.Type == DestinationType.TailscaleNetworkShare)
                    testIp = !string.IsNullOrEmpty(cfg.Destination.RemoteServerIp) ? cfg.Destination.RemoteServerIp : NetworkAndTailscaleHelper.ExtractHostFromUnc(cfg.Destination.RemoteSharePath);

                if (!string.IsNullOrEmpty(testIp))
                {
                    bool smbOk = NetworkAndTailscaleHelper.TestTcpPort(testIp, 445, 1800);
                    netText = smbOk ? "Online (Tailscale " + testIp + ":445)" : "Inacessível (" + testIp + ":445)";
                    netColor = smbOk ? Color.FromArgb(0, 140, 40) : Color.Red;
                }

                // Null and disabled entries count toward the total but not as active; three
                // sources with one disabled give "2 ativa(s) de 3".
                int totalSrc = (cfg.Sources != null) ? cfg.Sources.Count : 0;
                int activeSrc = 0;
                if (cfg.Sources != null)
                    foreach (BackupSource m in cfg.Sources) { if (m != null && m.Enabled) activeSrc++; }

                // Any copy mode other than Incremental, including missing options, is shown as
                // mirror.
                string modeStr = (cfg.Options != null && cfg.Options.CopyMode == CopyMode.Incremental) ? "Incremental (/E)" : "Espelho (/MIR)";
                string srcText = activeSrc + " ativa(s) de " + totalSrc + " | Modo: " + modeStr;
                Color srcColor = (activeSrc > 0) ? Color.FromArgb(0, 100, 180) : Color.OrangeRed;

                int bkpPid;
                // Running state comes from the tray context's process check; the status file only
                // supplies the source name shown while running.
                bool isRunning = TrayApplicationContext.IsBackupRunning(out bkpPid);
                string bkpText = isRunning ? (string.IsNullOrEmpty(st.CurrentSource) ? "Em execução agora..." : st.CurrentSource) : "Ocioso (Aguardando agendamento)";
                Color bkpColor = isRunning ? Color.FromArgb(0, 120, 215) : Color.FromArgb(80, 80, 80);

                // The finish timestamp is prefixed in brackets only when present.
                string lastText = string.IsNullOrEmpty(st.FinishedAt) ? st.LastSummary : "[" + st.FinishedAt + "] " + st.LastSummary;
                string statusName; string nextRunTime; ScheduleConfig sch;
                ScheduleHelper.QueryTaskInfo(out statusName, out nextRunTime, out sch);
                string nextDisplay = statusName + " (" + nextRunTime + ")";

                try
                {
                    // The form may be disposed, or its handle not yet created, by the time the
                    // probes finish; the update is skipped then, since Invoke needs a live handle.
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        this.Invoke((MethodInvoker)(() => {
                            lblDestStatus.Text = destText;
                            lblDestStatus.ForeColor = destColor;
                            lblNetStatus.Text = netText;
                            lblNetStatus.ForeColor = netColor;
                            lblSourcesStatus.Text = srcText;
                            lblSourcesStatus.ForeColor = srcColor;
                            lblBackupStatus.Text = bkpText;
                            lblBackupStatus.ForeColor = bkpColor;
                            lblLastRun.Text = lastText;
                            lblNextRun.Text = nextDisplay;
                            lblNextRun.ForeColor = Color.FromArgb(0, 100, 200);
                        }));
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// A user close is cancelled and turned into Hide; other close reasons, such as Windows
        /// shutdown or application exit, proceed normally.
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
