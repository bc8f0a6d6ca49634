/*
 * Builds a three-tab settings window for a backup job: the source list, the destination, and the
 * Tailscale and Robocopy options. The destination is either an external disk bound by its hardware
 * identity or a UNC share reached over Tailscale. The form keeps one working BackupConfig that
 * ReloadFromDisk loads. Adding, editing, removing or ticking sources and binding a drive change
 * that object at once, while text boxes and options are copied back only in
 * CollectAndValidateToConfig. Save and Dry-Run both run that collector and persist through
 * ConfigStore.Save. Dry-Run then starts the runner executable on a pool thread and sends the
 * result back to the UI with Invoke. Cancel and a user close hide the window instead of disposing
 * it, so the same instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    public class ConfigForm : Form
    {
        /// <summary>
        /// Used only to hand the scheduling button click on to the tray context.
        /// </summary>
        private readonly TrayApplicationContext trayCtx;
        /// <summary>
        /// In-memory config being edited, replaced as a whole by each ReloadFromDisk call. The
        /// BackupSource objects in its Sources list are the same instances stored in the ListView
        /// item Tags, so changes made through the list reach this object directly.
        /// </summary>
        private BackupConfig workingConfig;

        private TextBox txtProfileName;
        private TabControl tabs;

        // Origens (source ListView)
        private ListView lvSources;

        // Destino remoto (Tab 2)
        private RadioButton rbDestExternalHd, rbDestTailscale;
        private Panel pnlExternalHd, pnlRemoteDest;
        private ComboBox cmbUsbDrives;
        private CheckBox chkIncludeInternalDisks;
        private Label lblBoundHdInfo;
        private TextBox txtHdRootFolder;
        private TextBox txtDestRemoteIp, txtDestSharePath, txtDestRootFolder, txtDestUser, txtDestPass;

        // Tailscale (Tab 3)
        private CheckBox chkTailscaleEnabled, chkTsAutoStart;
        private TextBox txtTsServerIp, txtTsExePath, txtTsUser, txtTsPass;

        // Opcoes (Tab 3)
        private RadioButton rbModeMirror, rbModeIncremental;
        private NumericUpDown numThreads;
        private TextBox txtExcludedFolders, txtExcludedFiles;

        // Botoes de Acao
        private Button btnDryRun, btnSave, btnCancel;

        /// <summary>
        /// Parallel to cmbUsbDrives: combo index i shows candidate i. When no disk is found, the
        /// combo holds one message item while this list stays empty, which is why every use of
        /// SelectedIndex also checks it against Count.
        /// </summary>
        private List<PhysicalDriveCandidate> currentDriveCandidates = new List<PhysicalDriveCandidate>();

        /// <summary>
        /// InitializeUI must run before ReloadFromDisk, because the loader writes into the controls
        /// that InitializeUI creates.
        /// </summary>
        public ConfigForm(TrayApplicationContext ctx)
        {
            this.trayCtx = ctx;
            InitializeUI();
            ReloadFromDisk();
        }

        private void InitializeUI()
        {
            this.Text = "⚙️ BRINENO Backup Total - Configuração Geral";
            // Fixed-size dialog with no maximize; every child control below is placed at absolute
            // pixel coordinates inside it.
            this.Size = new Size(760, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Segoe UI", 9.2f);
            this.BackColor = Color.FromArgb(248, 249, 250);

            // Nome do Perfil
            Label lblProfile = new Label() { Text = "Nome do Servidor / Cliente:", Location = new Point(18, 16), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            txtProfileName = new TextBox() { Location = new Point(205, 13), Size = new Size(310, 24) };
            Label lblVersion = new Label() { Text = "BRINENO Backup Total v1.0.0", Location = new Point(535, 16), Size = new Size(195, 22), TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(16, 110, 190), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            this.Controls.Add(lblProfile);
            this.Controls.Add(txtProfileName);
            this.Controls.Add(lblVersion);

            // Tabs
            tabs = new TabControl();
            tabs.Location = new Point(16, 48);
            tabs.Size = new Size(712, 502);
            TabPage tabSrc = new TabPage("📂 1. Origens do Backup");
            TabPage tabDest = new TabPage("💾 2. Destino & Hardware ID");
            TabPage tabAdv = new TabPage("🌐 3. Tailscale & Opções");
            BuildSourcesTab(tabSrc);
            BuildDestinationTab(tabDest);
            BuildOptionsTab(tabAdv);
            tabs.TabPages.Add(tabSrc);
            tabs.TabPages.Add(tabDest);
            tabs.TabPages.Add(tabAdv);
            this.Controls.Add(tabs);

            // Bottom Buttons
            btnDryRun = new Button() { Text = "🧪 Simular Backup (Dry-Run)", Location = new Point(16, 562), Size = new Size(210, 38) };
            btnDryRun.Click += OnRunDryRun;
            Button btnSched = new Button() { Text = "⏰ Agendamento...", Location = new Point(236, 562), Size = new Size(140, 38) };
            btnSched.Click += (s, e) => trayCtx.OnManageSchedule(s, e);
            btnSave = new Button() { Text = "💾 Salvar Configurações", Location = new Point(450, 562), Size = new Size(175, 38), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = Color.FromArgb(16, 110, 190), ForeColor = Color.White };
            btnSave.Click += OnSaveClicked;
            btnCancel = new Button() { Text = "Cancelar", Location = new Point(633, 562), Size = new Size(95, 38) };
            // Cancel only hides the form. Source edits and a drive binding already applied to
            // workingConfig stay in memory until ReloadFromDisk runs again, but they are not
            // written to disk.
            btnCancel.Click += (s, e) => this.Hide();

            this.Controls.Add(btnDryRun);
            this.Controls.Add(btnSched);
            this.Controls.Add(btnSave);
            this.Controls.Add(btnCancel);
        }

        // ==============================================================
        // ABA 1: ORIGENS DO BACKUP
        // ==============================================================
        private void BuildSourcesTab(TabPage page)
        {
            page.BackColor = Color.White;

            Label lblInfo = new Label() { Text = "Adicione abaixo as unidades inteiras, pastas locais, unidades de rede ou pastas compartilhadas (SMB/Tailscale) que serão copiadas:", Location = new Point(14, 12), Size = new Size(675, 34), Font = new Font("Segoe UI", 9.0f) };
            page.Controls.Add(lblInfo);

            lvSources = new ListView();
            lvSources.Location = new Point(14, 50);
            lvSources.Size = new Size(676, 330);
            lvSources.View = View.Details;
            lvSources.FullRowSelect = true;
            lvSources.GridLines = true;
            lvSources.CheckBoxes = true;
            lvSources.Columns.Add("Ativa / Tipo", 160);
            lvSources.Columns.Add("Caminho de Origem", 270);
            lvSources.Columns.Add("Subpasta no Destino", 145);
            lvSources.Columns.Add("Credenciais", 95);
            // Writes the checkbox state straight into the BackupSource held in the item's Tag.
            // RefreshSourcesListView sets Tag before adding the item, so if the event fires while
            // the list is being filled, it writes back the value the source already has.
            lvSources.ItemChecked += (s, e) =>
            {
                BackupSource src = e.Item.Tag as BackupSource;
                if (src != null) src.Enabled = e.Item.Checked;
            };
            page.Controls.Add(lvSources);

            Button btnAddLocal = new Button() { Text = "+ Pasta Local", Location = new Point(14, 392), Size = new Size(125, 34) };
            btnAddLocal.Click += OnAddLocalFolder;
            Button btnAddDrive = new Button() { Text = "+ Unidade Inteira", Location = new Point(145, 392), Size = new Size(140, 34) };
            btnAddDrive.Click += OnAddWholeDrive;
            Button btnAddNet = new Button() { Text = "+ Rede / Tailscale", Location = new Point(291, 392), Size = new Size(145, 34) };
            btnAddNet.Click += OnAddNetworkSource;
            Button btnEditSrc = new Button() { Text = "✏️ Editar", Location = new Point(442, 392), Size = new Size(80, 34) };
            btnEditSrc.Click += OnEditSource;
            Button btnDelSrc = new Button() { Text = "🗑️ Remover", Location = new Point(528, 392), Size = new Size(85, 34) };
            btnDelSrc.Click += OnRemoveSource;
            Button btnTestSrc = new Button() { Text = "Testar", Location = new Point(619, 392), Size = new Size(71, 34) };
            btnTestSrc.Click += OnTestAllSources;

            page.Controls.Add(btnAddLocal);
            page.Controls.Add(btnAddDrive);
            page.Controls.Add(btnAddNet);
            page.Controls.Add(btnEditSrc);
            page.Controls.Add(btnDelSrc);
            page.Controls.Add(btnTestSrc);

            Label lblTip = new Label() { Text = "Dica: Unidades de rede mapeadas (ex: Z:\\) têm seu caminho real (\\\\servidor\\pasta) gravado automaticamente para funcionar mesmo no Modo Servidor (SYSTEM).", Location = new Point(14, 434), Size = new Size(675, 32), Font = new Font("Segoe UI", 8.2f, FontStyle.Italic), ForeColor = Color.DimGray };
            page.Controls.Add(lblTip);
        }

        // ==============================================================
        // ABA 2: DESTINO & HARDWARE ID
        // ==============================================================
        private void BuildDestinationTab(TabPage page)
        {
            page.BackColor = Color.White;

            Label lblIntro = new Label() { Text = "Escolha onde os arquivos do backup serão armazenados:", Location = new Point(16, 14), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            page.Controls.Add(lblIntro);

            // Starts checked so the form has a valid state before loading; ReloadFromDisk then
            // sets both radio buttons from the stored destination type.
            rbDestExternalHd = new RadioButton() { Text = "💾 HD Externo Local (Backup Local no servidor/PC ou Pull via Tailscale) — Travado por Hardware ID", Location = new Point(18, 42), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold) };
            rbDestTailscale = new RadioButton() { Text = "🌐 Servidor / Pasta Remota via Tailscale (Envio SMB pela VPN Tailscale)", Location = new Point(18, 68), AutoSize = true, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold) };
            // Both radio buttons call the same toggle, so one switch runs it twice (once for the
            // uncheck, once for the check). This is harmless because the toggle only reads the
            // current Checked state.
            rbDestExternalHd.CheckedChanged += (s, e) => ToggleDestinationPanels();
            rbDestTailscale.CheckedChanged += (s, e) => ToggleDestinationPanels();
            page.Controls.Add(rbDestExternalHd);
            page.Controls.Add(rbDestTailscale);

            // PAINEL HD EXTERNO
            pnlExternalHd = new Panel() { Location = new Point(16, 100), Size = new Size(672, 360), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(248, 250, 252) };
            Label lblPick = new Label() { Text = "1. Selecione o HD Externo conectado e clique em 'Autorizar por Hardware ID':", Location = new Point(14, 14), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            pnlExternalHd.Controls.Add(lblPick);

            cmbUsbDrives = new ComboBox() { Location = new Point(14, 40), Size = new Size(510, 26), DropDownStyle = ComboBoxStyle.DropDownList };
            pnlExternalHd.Controls.Add(cmbUsbDrives);
            Button btnRescan = new Button() { Text = "🔄 Detectar Discos", Location = new Point(532, 39), Size = new Size(125, 27) };
            btnRescan.Click += (s, e) => PopulateUsbDrives();
            pnlExternalHd.Controls.Add(btnRescan);

            chkIncludeInternalDisks = new CheckBox() { Text = "Incluir discos internos secundários não-sistema (ex: eSATA / gaveta hot-swap de servidor)", Location = new Point(14, 72), AutoSize = true, Font = new Font("Segoe UI", 8.5f) };
            // Toggling the internal-disks option re-enumerates immediately, so the combo and
            // currentDriveCandidates always reflect the current filter.
            chkIncludeInternalDisks.CheckedChanged += (s, e) => PopulateUsbDrives();
            pnlExternalHd.Controls.Add(chkIncludeInternalDisks);

            Button btnBind = new Button() { Text = "🔒 Vincular Este HD pelo Hardware ID", Location = new Point(14, 102), Size = new Size(275, 32), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), BackColor = Color.FromArgb(16, 140, 60), ForeColor = Color.White };
            btnBind.Click += OnBindSelectedDrive;
            pnlExternalHd.Controls.Add(btnBind);

            GroupBox gbBoundStatus = new GroupBox() { Text = " Hardware ID Autorizado Atualmente ", Location = new Point(14, 144), Size = new Size(643, 115), BackColor = Color.White };
            lblBoundHdInfo = new Label() { Location = new Point(12, 22), Size = new Size(618, 84), Font = new Font("Consolas", 8.8f), ForeColor = Color.FromArgb(0, 90, 160), Text = "Nenhum HD externo vinculado ainda." };
            gbBoundStatus.Controls.Add(lblBoundHdInfo);
            pnlExternalHd.Controls.Add(gbBoundStatus);

            Label lblRoot = new Label() { Text = "Pasta Raiz dentro do HD Externo:", Location = new Point(14, 274), AutoSize = true };
            txtHdRootFolder = new TextBox() { Location = new Point(220, 271), Size = new Size(260, 24), Text = "BRINENO_Backup_Total" };
            pnlExternalHd.Controls.Add(lblRoot);
            pnlExternalHd.Controls.Add(txtHdRootFolder);

            Label lblNote = new Label() { Text = "Segurança Hardware ID: mesmo que o Windows mude a letra (ex.: E: -> G:), o backup encontrará o disco exato. Se outro HD ou pendrive for plugado na mesma letra, a cópia será bloqueada.", Location = new Point(14, 308), Size = new Size(643, 42), Font = new Font("Segoe UI", 8.3f, FontStyle.Italic), ForeColor = Color.DimGray };
            pnlExternalHd.Controls.Add(lblNote);

            page.Controls.Add(pnlExternalHd);

            // PAINEL REMOTO
            pnlRemoteDest = new Panel() { Location = new Point(16, 100), Size = new Size(672, 360), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(248, 250, 252), Visible = false };
            Label lblRemHint = new Label() { Text = "Configuração do Destino Remoto via Tailscale / Rede SMB:", Location = new Point(14, 16), AutoSize = true, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold) };
            pnlRemoteDest.Controls.Add(lblRemHint);

            // Rows sit 38 pixels apart. The last argument becomes the box's real Text rather than
            // a hint, and ReloadFromDisk overwrites it with stored values.
            AddField(pnlRemoteDest, "IP / Host Tailscale Destino:", 54, out txtDestRemoteIp, "100.x.x.x");
            AddField(pnlRemoteDest, "Compartilhamento UNC:", 92, out txtDestSharePath, "\\\\100.x.x.x\\Backups");
            AddField(pnlRemoteDest, "Subpasta Raiz no Destino:", 130, out txtDestRootFolder, Environment.MachineName);
            AddField(pnlRemoteDest, "Usuário SMB (Opcional):", 168, out txtDestUser, "");
            AddField(pnlRemoteDest, "Senha SMB (Opcional):", 206, out txtDestPass, "", true);

            Button btnTestDest = new Button() { Text = "🔌 Testar Conexão Tailscale + Escrita no Destino", Location = new Point(14, 252), Size = new Size(340, 34), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            btnTestDest.Click += OnTestRemoteDestination;
            pnlRemoteDest.Controls.Add(btnTestDest);

            Label lblRemNote = new Label() { Text = "As credenciais informadas são armazenadas localmente criptografadas com Windows DPAPI (LocalMachine).", Location = new Point(14, 300), Size = new Size(640, 36), Font = new Font("Segoe UI", 8.3f, FontStyle.Italic), ForeColor = Color.DimGray };
            pnlRemoteDest.Controls.Add(lblRemNote);

            page.Controls.Add(pnlRemoteDest);
        }

        // ==============================================================
        // ABA 3: TAILSCALE & OPÇÕES DE CÓPIA (ROBOCOPY)
        // ==============================================================
        private void BuildOptionsTab(TabPage page)
        {
            page.BackColor = Color.White;

            // GRUPO TAILSCALE
            GroupBox gbTs = new GroupBox() { Text = " 🌐 Integração Tailscale (Para Origens Remotas ou Monitoramento Health Status) ", Location = new Point(14, 12), Size = new Size(676, 205), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            chkTailscaleEnabled = new CheckBox() { Text = "Habilitar monitoramento e verificação de servidor remoto via Tailscale", Location = new Point(14, 24), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            gbTs.Controls.Add(chkTailscaleEnabled);

            Label lblTsIp = new Label() { Text = "IP Tailscale do Servidor:", Location = new Point(14, 56), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            txtTsServerIp = new TextBox() { Location = new Point(195, 53), Size = new Size(180, 24) };
            Button btnTestPort = new Button() { Text = "🔌 Testar Porta 445", Location = new Point(385, 51), Size = new Size(140, 27), Font = new Font("Segoe UI", 8.8f, FontStyle.Regular) };
            // Runs synchronously on the UI thread, so the window does not respond until the helper
            // returns. It uses the current, unsaved exe path and auto-start box, with the same
            // 3000 timeout used by the destination test.
            btnTestPort.Click += (s, e) =>
            {
                string ip = txtTsServerIp.Text.Trim();
                if (string.IsNullOrEmpty(ip)) { MessageBox.Show("Informe o IP Tailscale para testar.", "BRINENO Backup Total"); return; }
                bool ok = NetworkAndTailscaleHelper.EnsureTailscaleConnectivity(ip, txtTsExePath.Text.Trim(), chkTsAutoStart.Checked, 3000, null);
                MessageBox.Show(ok ? "Conexão OK com " + ip + ":445!" : "Falha ao conectar em " + ip + ":445.", "BRINENO Backup Total", MessageBoxButtons.OK, ok ? MessageBoxIcon.Asterisk : MessageBoxIcon.Exclamation);
            };
            gbTs.Controls.Add(lblTsIp);
            gbTs.Controls.Add(txtTsServerIp);
            gbTs.Controls.Add(btnTestPort);

            // Defaults to checked; ReloadFromDisk replaces this with the stored AutoStartTailscale
            // value.
            chkTsAutoStart = new CheckBox() { Text = "Ativar Tailscale automaticamente (tailscale up) se porta 445 falhar", Location = new Point(14, 86), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            gbTs.Controls.Add(chkTsAutoStart);

            Label lblTsExe = new Label() { Text = "Caminho tailscale.exe:", Location = new Point(14, 118), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            txtTsExePath = new TextBox() { Location = new Point(195, 115), Size = new Size(375, 24) };
            Button btnBr = new Button() { Text = "...", Location = new Point(576, 114), Size = new Size(34, 25), Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            btnBr.Click += (s, e) =>
            {
                // Filter pairs are label|pattern: the first entry matches only a file named
                // tailscale.exe, the second any .exe file.
                using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "tailscale.exe|tailscale.exe|Executáveis|*.exe" })
                { if (ofd.ShowDialog() == DialogResult.OK) txtTsExePath.Text = ofd.FileName; }
            };
            gbTs.Controls.Add(lblTsExe);
            gbTs.Controls.Add(txtTsExePath);
            gbTs.Controls.Add(btnBr);

            Label lblTsUser = new Label() { Text = "Usuário SMB Padrão:", Location = new Point(14, 150), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            txtTsUser = new TextBox() { Location = new Point(195, 147), Size = new Size(160, 24) };
            Label lblTsPw = new Label() { Text = "Senha SMB Padrão:", Location = new Point(368, 150), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            txtTsPass = new TextBox() { Location = new Point(495, 147), Size = new Size(165, 24), UseSystemPasswordChar = true };
            gbTs.Controls.Add(lblTsUser);
            gbTs.Controls.Add(txtTsUser);
            gbTs.Controls.Add(lblTsPw);
            gbTs.Controls.Add(txtTsPass);

            Label lblTsHint = new Label() { Text = "Para backup 100% local (HD ligado direto ao servidor com pastas locais), deixe o Tailscale desmarcado.", Location = new Point(14, 178), AutoSize = true, Font = new Font("Segoe UI", 8.2f, FontStyle.Italic), ForeColor = Color.DimGray };
            gbTs.Controls.Add(lblTsHint);
            page.Controls.Add(gbTs);

            // GRUPO OPÇÕES ROBOCOPY
            GroupBox gbOptions = new GroupBox() { Text = " ⚙️ Modo de Cópia e Exclusões (Robocopy) ", Location = new Point(14, 224), Size = new Size(676, 236), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) };
            // Mirror is the default. On save, Incremental is stored only when its own radio button
            // is checked, and every other state maps to Mirror.
            rbModeMirror = new RadioButton() { Text = "Espelho (/MIR) — Mantém destino idêntico à origem (remove arquivos apagados na origem)", Location = new Point(14, 26), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            rbModeIncremental = new RadioButton() { Text = "Incremental (/E) — Copia apenas novos/alterados sem apagar arquivos no destino", Location = new Point(14, 52), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            gbOptions.Controls.Add(rbModeMirror);
            gbOptions.Controls.Add(rbModeIncremental);

            Label lblThreads = new Label() { Text = "Threads simultâneas (/MT):", Location = new Point(14, 88), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            // The range is 1 to 64. ReloadFromDisk clamps stored values into this range, because
            // assigning a NumericUpDown value outside Minimum or Maximum throws.
            numThreads = new NumericUpDown() { Location = new Point(195, 85), Width = 65, Minimum = 1, Maximum = 64, Value = 16, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            gbOptions.Controls.Add(lblThreads);
            gbOptions.Controls.Add(numThreads);

            Label lblExcFolders = new Label() { Text = "Pastas Ignoradas (/XD):", Location = new Point(14, 124), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            txtExcludedFolders = new TextBox() { Location = new Point(195, 121), Size = new Size(465, 24), Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            gbOptions.Controls.Add(lblExcFolders);
            gbOptions.Controls.Add(txtExcludedFolders);

            Label lblExcFiles = new Label() { Text = "Arquivos Ignorados (/XF):", Location = new Point(14, 160), AutoSize = true, Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            txtExcludedFiles = new TextBox() { Location = new Point(195, 157), Size = new Size(465, 24), Font = new Font("Segoe UI", 9.0f, FontStyle.Regular) };
            gbOptions.Controls.Add(lblExcFiles);
            gbOptions.Controls.Add(txtExcludedFiles);

            // Text in both exclusion boxes is split on ';' and trimmed by SplitList when saving.
            Label lblExcHint = new Label() { Text = "Separe múltiplas exclusões por ponto e vírgula (;).", Location = new Point(195, 190), AutoSize = true, Font = new Font("Segoe UI", 8.2f, FontStyle.Italic), ForeColor = Color.DimGray };
            gbOptions.Controls.Add(lblExcHint);

            page.Controls.Add(gbOptions);
        }

        /// <summary>
        /// Creates a label and text box pair at row y and returns the box through the out
        /// parameter, so callers can assign their field directly. The label is 3 pixels lower to
        /// line up with the box text, and isPass masks the input.
        /// </summary>
        private void AddField(Control parent, string label, int y, out TextBox tb, string placeholder, bool isPass = false)
        {
            Label l = new Label() { Text = label, Location = new Point(14, y + 3), AutoSize = true };
            tb = new TextBox() { Location = new Point(215, y), Size = new Size(430, 24), Text = placeholder, UseSystemPasswordChar = isPass };
            parent.Controls.Add(l);
            parent.Controls.Add(tb);
        }

        // ==============================================================
        // CARREGAR E POPULAR INTERFACE COM DADOS
        // ==============================================================
        public void ReloadFromDisk()
        {
            // The lines that follow read Destination, Tailscale and Options without null checks,
            // so this relies on Load returning a config with those parts populated.
            workingConfig = ConfigStore.Load();
            // An empty stored profile name shows the machine name; saving applies the same
            // fallback, so an unnamed profile is stored under the machine name.
            txtProfileName.Text = string.IsNullOrEmpty(workingConfig.ProfileName) ? Environment.MachineName : workingConfig.ProfileName;

            // Aba 1: Origens
            RefreshSourcesListView();

            // Aba 2: Destino
            rbDestExternalHd.Checked = workingConfig.Destination.Type == DestinationType.ExternalHardDrive;
            rbDestTailscale.Checked = workingConfig.Destination.Type == DestinationType.TailscaleNetworkShare;
            ToggleDestinationPanels();
            // Must run after workingConfig is replaced, because it reads the stored
            // AuthorizedDrive to preselect the bound disk in the combo.
            PopulateUsbDrives();
            UpdateBoundHdLabel();
            // Both destination types read and write the same RootFolderName field. The disk box
            // falls back to the default name when it is empty, and the remote box falls back to
            // the machine name only when it is null. On save, only the box of the chosen type is
            // written back.
            txtHdRootFolder.Text = string.IsNullOrEmpty(workingConfig.Destination.RootFolderName) ? "BRINENO_Backup_Total" : workingConfig.Destination.RootFolderName;
            txtDestRemoteIp.Text = workingConfig.Destination.RemoteServerIp ?? "";
            txtDestSharePath.Text = workingConfig.Destination.RemoteSharePath ?? "";
            txtDestRootFolder.Text = workingConfig.Destination.RootFolderName ?? Environment.MachineName;
            txtDestUser.Text = workingConfig.Destination.RemoteUsername ?? "";
            // The stored protected password is decoded into the masked box; it is protected again
            // on save.
            txtDestPass.Text = SecretCrypto.UnprotectString(workingConfig.Destination.EncryptedRemotePassword);

            // Aba 3: Tailscale & Robocopy
            chkTailscaleEnabled.Checked = workingConfig.Tailscale.Enabled;
            txtTsServerIp.Text = workingConfig.Tailscale.ServerIp ?? "";
            chkTsAutoStart.Checked = workingConfig.Tailscale.AutoStartTailscale;
            // When no path is stored, the box is filled with the standard install location so the
            // port test and auto-start have something to use.
            txtTsExePath.Text = string.IsNullOrEmpty(workingConfig.Tailscale.TailscaleExePath) ? @"C:\Program Files\Tailscale\tailscale.exe" : workingConfig.Tailscale.TailscaleExePath;
            txtTsUser.Text = workingConfig.Tailscale.DefaultUsername ?? "";
            txtTsPass.Text = SecretCrypto.UnprotectString(workingConfig.Tailscale.EncryptedDefaultPassword);

            rbModeMirror.Checked = (workingConfig.Options.CopyMode == CopyMode.Mirror);
            rbModeIncremental.Checked = (workingConfig.Options.CopyMode == CopyMode.Incremental);
            // Clamps the stored value into 1 to 64 before assigning it: a stored 0 shows as 1 and
            // a stored 200 as 64.
            numThreads.Value = Math.Max(1, Math.Min(64, workingConfig.Options.Threads));
            // Joined with "; ", which SplitList reverses by trimming, so the list a, b becomes "a;
            // b" and comes back as a, b after a save.
            txtExcludedFolders.Text = string.Join("; ", workingConfig.Options.ExcludedFolders.ToArray());
            txtExcludedFiles.Text = string.Join("; ", workingConfig.Options.ExcludedFiles.ToArray());
        }

        /// <summary>
        /// Rebuilds every row from workingConfig.Sources, so any current selection is lost. Each
        /// item keeps its BackupSource in Tag for the edit, remove and check handlers.
        /// </summary>
        private void RefreshSourcesListView()
        {
            lvSources.Items.Clear();
            foreach (BackupSource s in workingConfig.Sources)
            {
                ListViewItem lvi = new ListViewItem(s.GetTypeDisplayName());
                lvi.Checked = s.Enabled;
                string displayPath = s.Path;
                // Mapped drives show both forms, e.g. Path "Z:\" with ResolvedUncPath
                // "\\srv\dados" displays as "Z:\ (\\srv\dados)".
                if (s.Type == SourceType.MappedDrive && !string.IsNullOrEmpty(s.ResolvedUncPath))
                    displayPath = s.Path + " (" + s.ResolvedUncPath + ")";
                lvi.SubItems.Add(displayPath);
                lvi.SubItems.Add(s.DestinationSubfolder);
                // Shows the source's own username only when it uses custom credentials; otherwise
                // the shared default credentials apply.
                lvi.SubItems.Add(s.UseCustomCredentials ? s.Username : "Padrão");
                lvi.Tag = s;
                lvSources.Items.Add(lvi);
            }
        }

        private void ToggleDestinationPanels()
        {
            bool isExt = rbDestExternalHd.Checked;
            pnlExternalHd.Visible = isExt;
            pnlRemoteDest.Visible = !isExt;
        }

        // ==============================================================
        // BUSCA DE HD EXTERNO / HARDWARE ID
        // ==============================================================
        private void PopulateUsbDrives()
        {
            // Rebuilds the combo and the candidate list together so their indexes stay aligned.
            cmbUsbDrives.Items.Clear();
            currentDriveCandidates = HardwareIdHelper.EnumerateDrives(chkIncludeInternalDisks.Checked);
            foreach (PhysicalDriveCandidate pd in currentDriveCandidates)
                cmbUsbDrives.Items.Add(pd.GetDisplayLabel());

            if (currentDriveCandidates.Count > 0)
            {
                int matchedIdx = 0;
                // Preselects the bound disk by comparing drive letters. For example, with
                // candidates E: and G: and the bound disk now mounted on G:, index 1 is selected.
                // With no binding or no match, the first entry is selected.
                if (workingConfig.Destination.AuthorizedDrive != null && workingConfig.Destination.AuthorizedDrive.HasValidHardwareId())
                {
                    PhysicalDriveCandidate matched = HardwareIdHelper.FindAuthorizedDrive(workingConfig.Destination.AuthorizedDrive);
                    if (matched != null)
                        for (int i = 0; i < currentDriveCandidates.Count; i++)
                            if (string.Equals(currentDriveCandidates[i].DriveLetter, matched.DriveLetter, StringComparison.OrdinalIgnoreCase)) { matchedIdx = i; break; }
                }
                cmbUsbDrives.SelectedIndex = matchedIdx;
            }
            else
            {
                // A message-only entry with no matching candidate; the empty
                // currentDriveCandidates list makes the bind and save checks reject it.
                cmbUsbDrives.Items.Add("Nenhum disco externo detectado (conecte o HD e clique em Detectar)");
                cmbUsbDrives.SelectedIndex = 0;
            }
        }

        private void OnBindSelectedDrive(object sender, EventArgs e)
        {
            // Rejects both the empty case and any index that would fall outside
            // currentDriveCandidates, such as the message-only entry.
            if (currentDriveCandidates.Count == 0 || cmbUsbDrives.SelectedIndex < 0 || cmbUsbDrives.SelectedIndex >= currentDriveCandidates.Count)
            {
                MessageBox.Show("Conecte o HD externo e selecione um disco válido na lista.", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            PhysicalDriveCandidate selected = currentDriveCandidates[cmbUsbDrives.SelectedIndex];
            // Only replaces the in-memory binding; it reaches disk when Save or Dry-Run persists
            // the config.
            workingConfig.Destination.AuthorizedDrive = selected.ToAuthorizedDriveInfo();
            UpdateBoundHdLabel();

            MessageBox.Show(string.Format(
                "HD autorizado com sucesso pelo Hardware ID!\n\nModelo: {0}\nUnidade Atual: {1}\nPNPDeviceID: {2}\nSerial Físico: {3}\nSerial Volume: {4}",
                selected.Model, selected.DriveLetter, selected.PNPDeviceID, selected.SerialNumber, selected.VolumeSerialNumber),
                "Hardware ID Vinculado", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateBoundHdLabel()
        {
            AuthorizedDriveInfo auth = workingConfig.Destination.AuthorizedDrive;
            if (auth == null || !auth.HasValidHardwareId())
            {
                lblBoundHdInfo.Text = "Nenhum HD externo vinculado ainda.\nSelecione um HD acima e clique em 'Vincular Este HD pelo Hardware ID'.";
                lblBoundHdInfo.ForeColor = Color.OrangeRed;
                return;
            }

            // Looks up the bound disk again on every refresh, so the status shows whether it is
            // attached right now and under which letter, rather than the letter saved at binding
            // time.
            PhysicalDriveCandidate match = HardwareIdHelper.FindAuthorizedDrive(auth);
            string status = (match != null) ?
                "CONECTADO AGORA na unidade " + match.DriveLetter + " ✓" :
                "Desconectado no momento (Última letra: " + auth.LastKnownDriveLetter + ")";

            lblBoundHdInfo.Text = string.Format(
                "Status: {0}\r\nModelo: {1}\r\nPNPDeviceID: {2}\r\nSerial Físico: {3}   |   Serial Volume: {4}",
                status, auth.Model, auth.PNPDeviceID,
                string.IsNullOrEmpty(auth.DiskSerialNumber) ? "-" : auth.DiskSerialNumber,
                string.IsNullOrEmpty(auth.VolumeSerialNumber) ? "-" : auth.VolumeSerialNumber);
            // Green when the bound disk is attached now, blue when it is bound but absent; the
            // unbound case returns earlier in orange-red.
            lblBoundHdInfo.ForeColor = (match != null) ? Color.FromArgb(0, 130, 50) : Color.FromArgb(0, 90, 160);
        }

        // ==============================================================
        // GESTÃO DE ORIGENS (SOURCES)
        // ==============================================================
        private void OnAddLocalFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog() { Description = "Selecione a pasta local para incluir no backup:" })
            {
                if (dlg.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
                {
                    string path = dlg.SelectedPath;
                    SourceType sType = SourceType.LocalFolder;
                    string uncPath = "";

                    // Detecta se é unidade mapeada
                    if (path.Length <= 3 && path.Length >= 2 && path[1] == ':')
                    {
                        System.IO.DriveInfo drv = new System.IO.DriveInfo(path.Substring(0, 1));
                        if (drv.DriveType == System.IO.DriveType.Network)
                        {
                            sType = SourceType.MappedDrive;
                            uncPath = NetworkAndTailscaleHelper.ResolveMappedDriveUnc(path);
                        }
                        else sType = SourceType.LocalDrive;
                    }

                    // Drive roots get "UNIDADE-" plus the letter, e.g. "d:\" gives UNIDADE-D.
                    // Other paths use the sanitized last folder name. Trailing backslashes are
                    // trimmed first because GetFileName returns an empty string for a path ending
                    // in '\', e.g. "C:\Dados\Docs\" gives Docs.
                    string sub = (sType == SourceType.LocalDrive) ? "UNIDADE-" + path.Substring(0, 1).ToUpperInvariant() : BackupLogger.SanitizeFolderName(Path.GetFileName(path.TrimEnd('\\')));
                    BackupSource bs = new BackupSource() { Type = sType, Path = path, ResolvedUncPath = uncPath, DestinationSubfolder = sub, Enabled = true };
                    workingConfig.Sources.Add(bs);
                    RefreshSourcesListView();
                }
            }
        }

        private void OnAddWholeDrive(object sender, EventArgs e)
        {
            using (DrivePickerDialog dlg = new DrivePickerDialog())
            {
                // The dialog builds the whole BackupSource; it is appended as returned only when
                // the result is OK and a source was set.
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedSource != null)
                {
                    workingConfig.Sources.Add(dlg.SelectedSource);
                    RefreshSourcesListView();
                }
            }
        }

        private void OnAddNetworkSource(object sender, EventArgs e)
        {
            // A null argument opens the dialog for a new source, whose result is read from
            // ResultSource.
            using (NetworkSourceDialog dlg = new NetworkSourceDialog(null))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.ResultSource != null)
                {
                    workingConfig.Sources.Add(dlg.ResultSource);
                    RefreshSourcesListView();
                }
            }
        }

        private void OnEditSource(object sender, EventArgs e)
        {
            if (lvSources.SelectedItems.Count == 0) return;
            BackupSource src = lvSources.SelectedItems[0].Tag as BackupSource;
            if (src == null) return;

            // Passes the existing object and only refreshes the list on OK; nothing is replaced
            // here, so any change has to reach the list through that same src instance.
            using (NetworkSourceDialog dlg = new NetworkSourceDialog(src))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    RefreshSourcesListView();
            }
        }

        private void OnRemoveSource(object sender, EventArgs e)
        {
            if (lvSources.SelectedItems.Count == 0) return;
            BackupSource src = lvSources.SelectedItems[0].Tag as BackupSource;
            if (src != null)
            {
                // Removes by reference, using the object stored in the selected item's Tag.
                workingConfig.Sources.Remove(src);
                RefreshSourcesListView();
            }
        }

        /// <summary>
        /// Checks every source one after another on the UI thread and reports them all in a single
        /// message box. Disabled sources are listed as ignored. UNC paths get a 2000 ms probe of
        /// port 445, then an SMB connection, then a directory check. Local paths only get the
        /// directory check.
        /// </summary>
        private void OnTestAllSources(object sender, EventArgs e)
        {
            if (workingConfig.Sources.Count == 0)
            {
                MessageBox.Show("Adicione ao menos uma origem para testar.", "BRINENO Backup Total");
                return;
            }

            List<string> results = new List<string>();
            foreach (BackupSource src in workingConfig.Sources)
            {
                if (!src.Enabled) { results.Add("[IGNORADA] " + src.Path); continue; }
                // The tested path comes from GetEffectiveSourcePath, not the raw Path, so mapped
                // drives are checked through whatever path that method returns.
                string path = src.GetEffectiveSourcePath();

                if (NetworkAndTailscaleHelper.IsUncPath(path))
                {
                    string host = NetworkAndTailscaleHelper.ExtractHostFromUnc(path);
                    bool ok445 = NetworkAndTailscaleHelper.TestTcpPort(host, 445, 2000);
                    if (!ok445) { results.Add("[FALHA REDE] " + path + " (porta 445 inacessível em " + host + ")"); continue; }

                    // Sources without custom credentials use the default user and password
                    // currently typed in the Tailscale tab, which may not be saved yet, rather
                    // than the values stored in the config.
                    string u = src.UseCustomCredentials ? src.Username : txtTsUser.Text.Trim();
                    string pw = src.UseCustomCredentials ? SecretCrypto.UnprotectString(src.EncryptedPassword) : txtTsPass.Text;
                    string err;
                    bool cOk = NetworkAndTailscaleHelper.ConnectSmbShare(path, u, pw, out err);
                    // Short-circuits: the directory is only checked after the SMB connection
                    // succeeds, and err carries the connection message for the failure line.
                    bool dOk = cOk && Directory.Exists(path);
                    results.Add((dOk ? "[OK] " : "[FALHA SMB] ") + path + (dOk ? "" : " - " + err));
                }
                else
                {
                    bool dOk = Directory.Exists(path);
                    results.Add((dOk ? "[OK] " : "[NÃO ENCONTRADA] ") + path);
                }
            }

            MessageBox.Show(string.Join("\r\n", results.ToArray()), "Resultado do Teste de Origens", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ==============================================================
        // TESTES E SALVAMENTO
        // ==============================================================
        private void OnTestRemoteDestination(object sender, EventArgs e)
        {
            string uncPath = txtDestSharePath.Text.Trim();
            // An empty IP box falls back to the host part of the UNC path, so entering only the
            // share path is enough for the connectivity step.
            string hostIp = !string.IsNullOrEmpty(txtDestRemoteIp.Text.Trim()) ? txtDestRemoteIp.Text.Trim() : NetworkAndTailscaleHelper.ExtractHostFromUnc(uncPath);

            if (!NetworkAndTailscaleHelper.IsUncPath(uncPath))
            {
                MessageBox.Show("Informe um caminho UNC válido (ex.: \\\\100.x.x.x\\Backups).", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Three steps, each stopping with its own message: port 445 reachability (with
            // optional Tailscale start), SMB authentication, then an actual write.
            bool ts = NetworkAndTailscaleHelper.EnsureTailscaleConnectivity(hostIp, txtTsExePath.Text.Trim(), chkTsAutoStart.Checked, 3000, null);
            if (!ts) { MessageBox.Show("Porta 445 inacessível em " + hostIp + " via Tailscale.", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            string err;
            bool cOk = NetworkAndTailscaleHelper.ConnectSmbShare(uncPath, txtDestUser.Text.Trim(), txtDestPass.Text, out err);
            if (!cOk) { MessageBox.Show("Falha ao autenticar compartilhamento SMB:\n" + err, "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            try
            {
                string sub = BackupLogger.SanitizeFolderName(txtDestRootFolder.Text.Trim());
                // The subfolder is sanitized the same way as on save; if sanitizing leaves
                // nothing, the share root itself is tested.
                string subPath = string.IsNullOrEmpty(sub) ? uncPath : Path.Combine(uncPath, sub);
                if (!Directory.Exists(subPath)) Directory.CreateDirectory(subPath);
                // Writes and deletes a small probe file to prove write permission. A subfolder
                // created just above stays in place.
                string tf = Path.Combine(subPath, ".brineno_write_test.tmp");
                File.WriteAllText(tf, "ok");
                File.Delete(tf);
                MessageBox.Show("Conexão Tailscale, autenticação SMB e permissão de escrita validadas com sucesso em:\n" + subPath, "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Conectou ao servidor, mas falhou ao testar escrita:\n" + ex.Message, "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies every control into workingConfig and returns false on the first validation error,
        /// after showing a message and switching to the relevant tab. Fields handled before the
        /// failing check, such as ProfileName, are already updated in memory at that point.
        /// </summary>
        private bool CollectAndValidateToConfig()
        {
            workingConfig.ProfileName = string.IsNullOrEmpty(txtProfileName.Text.Trim()) ? Environment.MachineName : txtProfileName.Text.Trim();

            if (workingConfig.Sources == null || workingConfig.Sources.Count == 0)
            {
                MessageBox.Show("Adicione pelo menos uma origem na aba '1. Origens do Backup'.", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabs.SelectedIndex = 0; return false;
            }

            // Destino
            if (rbDestExternalHd.Checked)
            {
                workingConfig.Destination.Type = DestinationType.ExternalHardDrive;
                if (workingConfig.Destination.AuthorizedDrive == null || !workingConfig.Destination.AuthorizedDrive.HasValidHardwareId())
                {
                    // When nothing is bound yet, the disk currently selected in the combo is bound
                    // silently, so saving with an attached disk selected works without pressing
                    // the bind button.
                    if (currentDriveCandidates.Count > 0 && cmbUsbDrives.SelectedIndex >= 0 && cmbUsbDrives.SelectedIndex < currentDriveCandidates.Count)
                    {
                        workingConfig.Destination.AuthorizedDrive = currentDriveCandidates[cmbUsbDrives.SelectedIndex].ToAuthorizedDriveInfo();
                        UpdateBoundHdLabel();
                    }
                }
                if (workingConfig.Destination.AuthorizedDrive == null || !workingConfig.Destination.AuthorizedDrive.HasValidHardwareId())
                {
                    MessageBox.Show("Conecte e vincule um HD Externo pelo Hardware ID na aba '2. Destino & Hardware ID'.", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabs.SelectedIndex = 1; return false;
                }
                // An empty box falls back to the default folder name; any other text is sanitized
                // before it is stored.
                workingConfig.Destination.RootFolderName = string.IsNullOrEmpty(txtHdRootFolder.Text.Trim()) ? "BRINENO_Backup_Total" : BackupLogger.SanitizeFolderName(txtHdRootFolder.Text.Trim());
            }
            else
            {
                workingConfig.Destination.Type = DestinationType.TailscaleNetworkShare;
                string uncPath = txtDestSharePath.Text.Trim();
                if (!NetworkAndTailscaleHelper.IsUncPath(uncPath)) { MessageBox.Show("Informe um caminho UNC válido no destino remoto (ex.: \\\\100.x.x.x\\Backups).", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Warning); tabs.SelectedIndex = 1; return false; }
                workingConfig.Destination.RemoteServerIp = txtDestRemoteIp.Text.Trim();
                workingConfig.Destination.RemoteSharePath = uncPath;
                // Unlike the disk branch, the remote root has no default here; it stores whatever
                // sanitizing returns, including an empty value.
                workingConfig.Destination.RootFolderName = BackupLogger.SanitizeFolderName(txtDestRootFolder.Text.Trim());
                workingConfig.Destination.RemoteUsername = txtDestUser.Text.Trim();
                // Both passwords are protected again on every save, even when unchanged, from the
                // plain text currently in the boxes.
                workingConfig.Destination.EncryptedRemotePassword = SecretCrypto.ProtectString(txtDestPass.Text);
            }

            workingConfig.Tailscale.Enabled = chkTailscaleEnabled.Checked;
            workingConfig.Tailscale.ServerIp = txtTsServerIp.Text.Trim();
            workingConfig.Tailscale.AutoStartTailscale = chkTsAutoStart.Checked;
            workingConfig.Tailscale.TailscaleExePath = txtTsExePath.Text.Trim();
            workingConfig.Tailscale.DefaultUsername = txtTsUser.Text.Trim();
            workingConfig.Tailscale.EncryptedDefaultPassword = SecretCrypto.ProtectString(txtTsPass.Text);

            workingConfig.Options.CopyMode = rbModeIncremental.Checked ? CopyMode.Incremental : CopyMode.Mirror;
            // Safe cast: the control limits the value to whole numbers from 1 to 64.
            workingConfig.Options.Threads = (int)numThreads.Value;
            workingConfig.Options.ExcludedFolders = SplitList(txtExcludedFolders.Text);
            workingConfig.Options.ExcludedFiles = SplitList(txtExcludedFiles.Text);
            // Marks the config as completed through this form; it is set only after every check
            // passes.
            workingConfig.Configured = true;
            return true;
        }

        /// <summary>
        /// Splits on ';', trims each part and drops empty ones, e.g. "bin; obj;; .git " gives bin,
        /// obj, .git. Null or empty input gives an empty list, never null.
        /// </summary>
        private static List<string> SplitList(string text)
        {
            List<string> lst = new List<string>();
            if (string.IsNullOrEmpty(text)) return lst;
            foreach (string s in text.Split(new char[] { ';' }))
            {
                string t = s.Trim(); if (!string.IsNullOrEmpty(t)) lst.Add(t);
            }
            return lst;
        }

        private void OnSaveClicked(object sender, EventArgs e)
        {
            // Nothing is written when validation fails; the form stays open on the tab that needs
            // attention.
            if (!CollectAndValidateToConfig()) return;
            ConfigStore.Save(workingConfig);
            BackupLogger.Write("Configurações atualizadas pelo usuário (Perfil: " + workingConfig.ProfileName + ").", "INFO");
            MessageBox.Show("Configurações salvas com sucesso!", "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Hide();
        }

        private void OnRunDryRun(object sender, EventArgs e)
        {
            if (!CollectAndValidateToConfig()) return;
            // The config is persisted before launch, so a dry run also commits the current edits
            // to disk even if the simulation is never confirmed.
            ConfigStore.Save(workingConfig);

            string runnerPath = Path.Combine(AppConstants.GetInstallDir(), "BRINENOBackupRunner.exe");
            if (!File.Exists(runnerPath)) { MessageBox.Show("Motor de backup não encontrado: " + runnerPath, "BRINENO Backup Total", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            // The button stays disabled until the pool callback re-enables it, which prevents a
            // second simulation from starting while one is running.
            btnDryRun.Enabled = false;
            btnDryRun.Text = "⏳ Simulando...";

            // Runs on a pool thread so that WaitForExit does not freeze the form; all control
            // access afterwards goes through Invoke.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Stays -1 when the process cannot be started, which also selects the warning icon
                // in the result message.
                int exitCode = -1;
                string startError = null;
                try
                {
                    using (Process p = Process.Start(new ProcessStartInfo(runnerPath, "--dry-run") { CreateNoWindow = true, UseShellExecute = false }))
                    {
                        p.WaitForExit();
                        exitCode = p.ExitCode;
                    }
                }
                catch (Exception ex) { startError = "Falha ao executar o motor de backup: " + ex.Message; }

                // The status is loaded after the process ends, so LastSummary reflects the run
                // that just finished. A start error replaces that summary in the message.
                BackupRunStatus st = StatusStore.Load();
                try
                {
                    // Skips the UI update when the form is gone. The empty catch absorbs the case
                    // where the form is disposed between this check and the Invoke call.
                    if (!this.IsDisposed && this.IsHandleCreated)
                        this.Invoke((MethodInvoker)delegate
                        {
                            btnDryRun.Enabled = true;
                            btnDryRun.Text = "🧪 Simular Backup (Dry-Run)";
                            MessageBox.Show(
                                string.Format("Simulação finalizada (código {0}):\n\n{1}\n\nNenhum arquivo foi modificado no destino.", exitCode, startError ?? st.LastSummary),
                                "Resultado da Simulação (Dry-Run)", MessageBoxButtons.OK, exitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                        });
                }
                catch { }
            });
        }

        /// <summary>
        /// Only a close initiated by the user is turned into a hide; other close reasons, such as
        /// application exit or Windows shutdown, are let through so the form can actually close.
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
