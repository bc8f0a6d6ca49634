/*
 * Runs a notification-area monitor that starts, watches and stops a separate backup runner process
 * and opens the program's forms. A 3-second poll checks whether the runner is alive, first through
 * a PID flag file and then by process name. It also reads the shared status store, and the tray
 * icon and balloons change when the running state flips or a new finished run ID appears. Menu
 * handlers launch the runner with "--run", kill its process tree and record an aborted status, or
 * show one reused window of each form. At construction the monitor registers itself for login
 * start-up and, when setup is missing or requested, opens configuration.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    /// <summary>
    /// Serves as the message-loop context, so the tray has no main window and ends only through
    /// Application.Exit in the exit handler.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        private NotifyIcon trayIcon;
        private ContextMenuStrip contextMenu;
        private Timer pollTimer;

        /// <summary>
        /// Each form is created on first use and created again once closing has disposed it, so at
        /// most one window of each kind is open at a time.
        /// </summary>
        private StatusForm statusFormInstance = null;
        private HealthForm healthFormInstance = null;
        private ConfigForm configFormInstance = null;
        private ScheduleForm scheduleFormInstance = null;

        /// <summary>
        /// Drawn once at start-up; the poll swaps between these three instead of drawing new ones,
        /// and Dispose frees their native handles.
        /// </summary>
        private Icon iconIdle = null;
        private Icon iconActive = null;
        private Icon iconWarn = null;

        /// <summary>
        /// Running state seen at the previous poll; a change in it drives the start and finish
        /// notifications.
        /// </summary>
        private bool lastRunningState = false;
        /// <summary>
        /// ID of the last finished run already handled; a stored status with a different RunId
        /// counts as new and may earn a balloon.
        /// </summary>
        private string lastKnownRunId = "";

        public TrayApplicationContext(bool openConfigureOnStart)
        {
            InitializeComponent();
            
            // Autoinicialização do tray no login (verifica HKLM Run, grava em HKCU Run) usando Registro nativo
            EnsureAutoStart();
            
            var cfg = ConfigStore.Load();
            var status = StatusStore.Load();
            // Seeding from the stored status treats a run that finished before the monitor started
            // as already seen, so the first poll raises no balloon for it.
            lastKnownRunId = status.RunId ?? "";

            if (openConfigureOnStart || !cfg.Configured)
            {
                // A one-shot WinForms timer delays opening the configuration form by 500 ms, until
                // the message loop is pumping; it stops and disposes itself on its first tick.
                Timer openTimer = new Timer();
                openTimer.Interval = 500;
                openTimer.Tick += (s, e) => {
                    openTimer.Stop();
                    openTimer.Dispose();
                    OnOpenConfig(null, EventArgs.Empty);
                };
                openTimer.Start();
            }
        }

        private void InitializeComponent()
        {
            contextMenu = new ContextMenuStrip();
            
            contextMenu.Font = new Font("Segoe UI", 9F);
            
            ToolStripMenuItem headerItem = new ToolStripMenuItem("BRINENO Backup Total v1.0.0");
            headerItem.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            headerItem.Enabled = false;

            ToolStripMenuItem startManualItem = new ToolStripMenuItem("▶  Iniciar Backup Agora", null, OnStartBackup);
            ToolStripMenuItem pauseItem = new ToolStripMenuItem("⏸  Pausar / Interromper Backup", null, OnPauseBackup);
            ToolStripMenuItem statusItem = new ToolStripMenuItem("📊  Ver Status Atual do Backup", null, OnShowStatus);
            ToolStripMenuItem healthItem = new ToolStripMenuItem("🩺  Health Status (Servidor, BSOD & Discos)", null, OnShowHealth);
            ToolStripMenuItem configItem = new ToolStripMenuItem("⚙️  Configurar Origens, Destino e Hardware ID", null, OnOpenConfig);
            ToolStripMenuItem scheduleItem = new ToolStripMenuItem("⏰  Gerenciar Agendamento", null, OnManageSchedule);
            ToolStripMenuItem logsItem = new ToolStripMenuItem("📄  Abrir Histórico de Logs", null, OnOpenLogs);
            ToolStripMenuItem exitItem = new ToolStripMenuItem("🚪  Sair do Monitor", null, OnExit);

            contextMenu.Items.Add(headerItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(startManualItem);
            contextMenu.Items.Add(pauseItem);
            contextMenu.Items.Add(statusItem);
            contextMenu.Items.Add(healthItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(configItem);
            contextMenu.Items.Add(scheduleItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(logsItem);
            contextMenu.Items.Add(exitItem);

            // Cria ícones arredondados e nativos programaticamente sem assets externos
            iconIdle = CreateCustomIcon(Color.FromArgb(16, 110, 190), "C");  // Azul corporativo (Em repouso)
            iconActive = CreateCustomIcon(Color.FromArgb(16, 155, 65), "C"); // Verde vibrante (Sincronizando)
            iconWarn = CreateCustomIcon(Color.FromArgb(210, 110, 15), "C");  // Laranja (Erro/Aviso anterior)

            trayIcon = new NotifyIcon();
            trayIcon.Icon = iconIdle;
            trayIcon.ContextMenuStrip = contextMenu;
            trayIcon.Text = "BRINENO Backup Total - Em Espera";
            trayIcon.Visible = true;
            trayIcon.DoubleClick += (s, e) => OnShowStatus(s, e);

            pollTimer = new Timer();
            pollTimer.Interval = 3000;
            pollTimer.Tick += PollTimer_Tick;
            pollTimer.Start();

            trayIcon.ShowBalloonTip(3500, "BRINENO Backup Total Ativo", "Monitor residente na bandeja. Clique com o botão direito para configurar ou gerenciar backups.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Draws a 32x32 filled circle inset by one pixel, a 2-pixel white ring inside it and the
        /// given letter centred in white.
        /// </summary>
        private Icon CreateCustomIcon(Color bg, string letter)
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (Brush b = new SolidBrush(bg))
                    {
                        g.FillEllipse(b, 1, 1, 30, 30);
                    }
                    using (Pen p = new Pen(Color.White, 2f))
                    {
                        g.DrawEllipse(p, 2, 2, 28, 28);
                    }
                    using (Font f = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        using (Brush tb = new SolidBrush(Color.White))
                        {
                            StringFormat sf = new StringFormat();
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            g.DrawString(letter, f, tb, new RectangleF(0, 0, 32, 32), sf);
                        }
                    }
                    // GetHicon creates a native handle that the returned Icon wraps without
                    // owning, which is why Dispose releases these handles separately.
                    IntPtr hIcon = bmp.GetHicon();
                    return Icon.FromHandle(hIcon);
                }
            }
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                int pid;
                bool runningNow = IsBackupRunning(out pid);
                BackupRunStatus st = StatusStore.Load();

                // A flip to running shows the active icon, and a flip to stopped shows the result.
                // The else branch catches a new finished RunId while the state looks unchanged,
                // for example a run that started and ended between two 3-second polls.
                if (runningNow != lastRunningState)
                {
                    lastRunningState = runningNow;
                    if (runningNow)
                    {
                        trayIcon.Icon = iconActive;
                        trayIcon.Text = "BRINENO Backup Total: Sincronizando...";
                        trayIcon.ShowBalloonTip(3500, "BRINENO Backup Total Iniciado", "Sincronização de arquivos em andamento.", ToolTipIcon.Info);
                    }
                    else
                    {
                        UpdateIdleIconAndNotify(st);
                    }
                }
                else if (!runningNow && !string.IsNullOrEmpty(st.RunId) && st.RunId != lastKnownRunId && !st.IsRunning)
                {
                    UpdateIdleIconAndNotify(st);
                }

                // This update must come after the notification calls, because
                // UpdateIdleIconAndNotify compares st.RunId against the previous value to decide
                // whether to show a balloon.
                if (!string.IsNullOrEmpty(st.RunId) && !st.IsRunning)
                {
                    lastKnownRunId = st.RunId;
                }
            } 
            catch 
            {
                // Silencioso para polling
            }
        }

        /// <summary>
        /// "Error" or "Warning" gives the orange icon and a matching balloon, and "Success" gives
        /// the blue icon with an info balloon. Any other result, such as "Aborted" written by the
        /// pause handler, gives the blue icon with no balloon. Balloons appear only for a RunId not
        /// yet reported.
        /// </summary>
        private void UpdateIdleIconAndNotify(BackupRunStatus st)
        {
            if (st != null && (st.LastResult == "Error" || st.LastResult == "Warning"))
            {
                trayIcon.Icon = iconWarn;
                trayIcon.Text = "BRINENO Backup Total - Último backup com avisos/erro";
                
                if (!String.IsNullOrEmpty(st.RunId) && st.RunId != lastKnownRunId)
                {
                    trayIcon.ShowBalloonTip(5000,
                        "BRINENO Backup Total - Atenção",
                        TruncateText(st.LastSummary, 200),
                        st.LastResult == "Error" ? ToolTipIcon.Error : ToolTipIcon.Warning);
                }
            }
            else
            {
                trayIcon.Icon = iconIdle;
                trayIcon.Text = "BRINENO Backup Total - Em Espera";
                
                if (st != null && st.LastResult == "Success" && !string.IsNullOrEmpty(st.RunId) && st.RunId != lastKnownRunId)
                {
                    trayIcon.ShowBalloonTip(4500,
                        "BRINENO Backup Total Concluído",
                        TruncateText(st.LastSummary, 200),
                        ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// Null or empty gives "". A 250-character summary with maxLen 200 becomes its first 197
        /// characters plus "...", so exactly 200 characters.
        /// </summary>
        private static string TruncateText(string text, int maxLen)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length <= maxLen) return text;
            return text.Substring(0, maxLen - 3) + "...";
        }

        /// <summary>
        /// Returns true with the runner's PID, or false with 0. Any exception along the way also
        /// ends in false.
        /// </summary>
        public static bool IsBackupRunning(out int runnerPid)
        {
            runnerPid = 0;
            try
            {
                string flagFile = AppConstants.GetRunningFlagPath();
                if (File.Exists(flagFile))
                {
                    string pidText = File.ReadAllText(flagFile).Trim();
                    int pid;
                    // The PID from the flag file counts only if that process is still alive and
                    // its name contains the runner's name, ignoring case. This rejects a PID that
                    // now belongs to an unrelated program.
                    if (int.TryParse(pidText, out pid) && pid > 0)
                    {
                        try
                        {
                            using (Process p = Process.GetProcessById(pid))
                            {
                                if (p != null && !p.HasExited && p.ProcessName.IndexOf("BRINENOBackupRunner", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    runnerPid = pid;
                                    return true;
                                }
                            }
                        }
                        catch { try { File.Delete(flagFile); } catch {} }
                    }
                }

                // Fallback when the flag file is missing or unusable: any process with the
                // runner's name counts, and the first match supplies the PID.
                Process[] procs = Process.GetProcessesByName("BRINENOBackupRunner");
                if (procs.Length > 0) runnerPid = procs[0].Id;
                foreach (Process proc in procs) proc.Dispose();
                if (procs.Length > 0) return true;
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Checks run in order: already running, then configuration with at least one source, then
        /// the runner executable in the install directory. Any failed check shows a message and
        /// returns without launching.
        /// </summary>
        public void OnStartBackup(object sender, EventArgs e)
        {
            int pid;
            if (IsBackupRunning(out pid))
            {
                MessageBox.Show("O backup já está em execução no momento!", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var cfg = ConfigStore.Load();
            if (!cfg.Configured || cfg.Sources == null || cfg.Sources.Count == 0)
            {
                DialogResult d = MessageBox.Show(
                    "O BRINENO Backup Total ainda não possui origens e destino configurados.\n\nDeseja abrir as Configurações agora?",
                    "BRINENO Backup Total", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (d == DialogResult.Yes) OnOpenConfig(sender, e);
                return;
            }

            string runnerPath = Path.Combine(AppConstants.GetInstallDir(), "BRINENOBackupRunner.exe");
            if (!File.Exists(runnerPath))
            {
                MessageBox.Show("Executável do motor de backup não encontrado:\n" + runnerPath, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Launched hidden and without the shell. The active icon is not set here; it
                // appears at the next poll once the runner is detected.
                ProcessStartInfo psi = new ProcessStartInfo(runnerPath, "--run");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(psi);
                trayIcon.ShowBalloonTip(3500, "BRINENO Backup Total", "Sincronização iniciada em segundo plano.", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao iniciar o backup: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void OnPauseBackup(object sender, EventArgs e)
        {
            int pid;
            if (!IsBackupRunning(out pid))
            {
                MessageBox.Show("Não há nenhum backup do BRINENO Backup Total em execução no momento.", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult dr = MessageBox.Show(
                "Deseja realmente interromper o backup em andamento?\n\nOs arquivos já copiados até agora serão preservados e a próxima execução retomará do ponto onde parou.",
                "Confirmar Interrupção", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            
            if (dr == DialogResult.Yes)
            {
                // Tries to kill the process tree in-process first. Only if that fails does it run
                // taskkill elevated with "runas", which needs UseShellExecute. Success then
                // requires taskkill to exit within 8 seconds with code 0.
                bool killed = KillProcessTree(pid);
                if (!killed)
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe", string.Format("/PID {0} /T /F", pid));
                        psi.Verb = "runas";
                        psi.UseShellExecute = true;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        using (var p = Process.Start(psi))
                        {
                            killed = p.WaitForExit(8000) && p.ExitCode == 0;
                        }
                    }
                    catch {}
                }

                if (!killed)
                {
                    MessageBox.Show("Não foi possível interromper o backup em andamento (PID " + pid + ").", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // After a confirmed kill, the flag file is removed so IsBackupRunning no longer
                // finds the old PID.
                try { File.Delete(AppConstants.GetRunningFlagPath()); } catch {}

                // The runner was killed and cannot write its own result, so the status is
                // completed here. The "Aborted" result makes the next poll show the idle icon with
                // no result balloon.
                BackupRunStatus st = StatusStore.Load();
                st.IsRunning = false;
                st.RunnerPid = 0;
                // Stored as local time in the form "2024-05-01 13:45:10".
                st.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                st.LastResult = "Aborted";
                st.LastSummary = "Backup interrompido manualmente pelo usuário.";
                StatusStore.Save(st);
                
                BackupLogger.Write("Backup interrompido manualmente pelo usuário via ícone da bandeja.", "WARN");
                
                trayIcon.ShowBalloonTip(4000, "BRINENO Backup Total Interrompido", "O processo foi interrompido com segurança. Dados já copiados foram mantidos.", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Depth-first: each child found through WMI by ParentProcessId is killed before its
        /// parent. A child's own failure is ignored, and true means only that the parent was killed
        /// or had already exited. Any exception at the parent level gives false.
        /// </summary>
        private static bool KillProcessTree(int parentPid)
        {
            if (parentPid <= 0) return false;
            try
            {
                using (System.Management.ManagementObjectSearcher mos = new System.Management.ManagementObjectSearcher(string.Format("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {0}", parentPid)))
                {
                    foreach (System.Management.ManagementObject mo in mos.Get())
                    {
                        if (mo["ProcessId"] != null)
                        {
                            int childPid;
                            if (int.TryParse(mo["ProcessId"].ToString(), out childPid)) KillProcessTree(childPid);
                        }
                    }
                }
                Process p = Process.GetProcessById(parentPid);
                if (p != null && !p.HasExited) p.Kill();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Status is refreshed after Show, while the configuration form reloads from disk before
        /// Show. Either way the window reflects current files each time it is opened.
        /// </summary>
        public void OnShowStatus(object sender, EventArgs e)
        {
            if (statusFormInstance == null || statusFormInstance.IsDisposed)
                statusFormInstance = new StatusForm(this);
            statusFormInstance.Show();
            statusFormInstance.BringToFront();
            statusFormInstance.RefreshStatus();
        }

        public void OnShowHealth(object sender, EventArgs e)
        {
            if (healthFormInstance == null || healthFormInstance.IsDisposed)
                healthFormInstance = new HealthForm();
            healthFormInstance.Show();
            healthFormInstance.BringToFront();
            healthFormInstance.RefreshHealth();
        }

        public void OnOpenConfig(object sender, EventArgs e)
        {
            if (configFormInstance == null || configFormInstance.IsDisposed)
                configFormInstance = new ConfigForm(this);
            configFormInstance.ReloadFromDisk();
            configFormInstance.Show();
            configFormInstance.BringToFront();
        }

        public void OnManageSchedule(object sender, EventArgs e)
        {
            if (scheduleFormInstance == null || scheduleFormInstance.IsDisposed)
                scheduleFormInstance = new ScheduleForm();
            scheduleFormInstance.LoadCurrentSchedule();
            scheduleFormInstance.Show();
            scheduleFormInstance.BringToFront();
        }

        public void OnOpenLogs(object sender, EventArgs e)
        {
            // The log path is quoted so paths with spaces reach Notepad as one argument. With no
            // log yet, the data directory is created if needed and opened in Explorer instead.
            string logPath = AppConstants.GetLogPath();
            if (File.Exists(logPath)) Process.Start("notepad.exe", "\"" + logPath + "\"");
            else
            {
                ConfigStore.EnsureDataDirectory();
                Process.Start("explorer.exe", "\"" + AppConstants.GetDataDir() + "\"");
            }
        }

        private void EnsureAutoStart()
        {
            try
            {
                // The stored value includes the quotes, so an existing machine-wide entry matches
                // only if it holds the same quoted path, compared ignoring case.
                string exePath = "\"" + Application.ExecutablePath + "\"";
                string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

                using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(runKey, false))
                {
                    if (hklm != null)
                    {
                        object current = hklm.GetValue("BRINENO_Backup_Total_Tray");
                        // A matching machine-wide entry already starts the tray at login, so no
                        // per-user entry is written. Otherwise the per-user value is written only
                        // when it is missing or different.
                        if (current != null && string.Equals(current.ToString(), exePath, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }
                }

                using (Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey, true))
                {
                    if (hkcu != null)
                    {
                        object current = hkcu.GetValue("BRINENO_Backup_Total_Tray");
                        if (current == null || !string.Equals(current.ToString(), exePath, StringComparison.OrdinalIgnoreCase))
                        {
                            hkcu.SetValue("BRINENO_Backup_Total_Tray", exePath);
                        }
                    }
                }
            }
            catch { /* Ignora se o usuário não tiver permissão de registro */ }
        }

        private void OnExit(object sender, EventArgs e)
        {
            DialogResult dr = MessageBox.Show(
                "Deseja fechar o monitor BRINENO Backup Total da barra de tarefas?\n\nNota: A rotina agendada no Agendador de Tarefas do Windows continuará sendo executada normalmente mesmo com este monitor fechado.", 
                "Fechar Monitor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            
            if (dr == DialogResult.Yes)
            {
                // The icon is hidden before exiting so it leaves the notification area at once.
                // The scheduled task keeps running independently of this monitor.
                trayIcon.Visible = false;
                pollTimer.Stop();
                Application.Exit();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (trayIcon != null) trayIcon.Dispose();
                if (contextMenu != null) contextMenu.Dispose();
                if (pollTimer != null) pollTimer.Dispose();
                // The icons came from GetHicon through Icon.FromHandle, which does not free the
                // native handle on Dispose. Each handle is therefore passed to Program.DestroyIcon
                // first, and any failure there is ignored so the Icon is still disposed.
                if (iconIdle != null) { try { Program.DestroyIcon(iconIdle.Handle); } catch {} iconIdle.Dispose(); }
                if (iconActive != null) { try { Program.DestroyIcon(iconActive.Handle); } catch {} iconActive.Dispose(); }
                if (iconWarn != null) { try { Program.DestroyIcon(iconWarn.Handle); } catch {} iconWarn.Dispose(); }
            }
            base.Dispose(disposing);
        }
    }
}
