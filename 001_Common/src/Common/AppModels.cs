/*
 * Two modal WinForms dialogs that each produce a BackupSource for the backup configuration.
 * DrivePickerDialog lists drives once, in its constructor, and keeps one BackupSource per listed
 * drive in a list that runs parallel to the list box. Its OK button returns the entry at the
 * selected row through SelectedSource. NetworkSourceDialog either builds a new source or edits the
 * one it is given, and can test access to the typed path before confirming. Callers should read
 * SelectedSource or ResultSource only after the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using Forms = System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Management;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    // ========================================================================
    // SUBFORMULÁRIO: SELETOR NATIVO DE UNIDADES DE DISCO
    // ========================================================================
    public class DrivePickerDialog : Forms.Form
    {
        /// <summary>
        /// Rows here are added in the same step as the entries in items, so a row index is also the
        /// index of its BackupSource.
        /// </summary>
        private Forms.ListBox lbDrives;
        /// <summary>
        /// Stays null if the list is empty or nothing is selected, even though the OK button still
        /// closes the dialog with DialogResult.OK.
        /// </summary>
        public BackupSource SelectedSource { get; private set; }

        /// <summary>
        /// Candidate sources in list-box order; read by the OK handler using SelectedIndex.
        /// </summary>
        private List<BackupSource> items = new List<BackupSource>();

        public DrivePickerDialog()
        {
            Text = "Selecionar Unidade Inteira";
            Size = new Size(490, 320);
            StartPosition = Forms.FormStartPosition.CenterParent;
            FormBorderStyle = Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.2F);

            Forms.Label lblL = new Forms.Label { Text = "Selecione uma unidade local ou unidade de rede mapeada:", Location = new Point(14, 12), AutoSize = true };
            lbDrives = new Forms.ListBox { Location = new Point(14, 38), Size = new Size(446, 185) };

            // Enumera unidades de forma nativa enxuta
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready are skipped, except network drives, which stay
                    // listed even when disconnected.
                    if (!drive.IsReady && drive.DriveType != DriveType.Network) continue;

                    // Example: drive name "C:\" becomes "C:", which later yields the subfolder
                    // "UNIDADE-C".
                    string rootLetter = drive.Name.TrimEnd('\\');
                    string uncTarget = "";
                    var sType = SourceType.LocalDrive;
                    string desc = "Local";

                    if (drive.DriveType == DriveType.Network)
                    {
                        sType = SourceType.MappedDrive;
                        uncTarget = NetworkAndTailscaleHelper.ResolveMappedDriveUnc(rootLetter);
                        desc = "Rede -> " + (string.IsNullOrEmpty(uncTarget) ? "Mapeada" : uncTarget);
                    }
                    else if (drive.DriveType == DriveType.CDRom)
                    {
                        // This check runs only after the IsReady filter, so a CD drive is skipped
                        // whether or not it holds media.
                        continue; // Ignora unidades de CD para backup
                    }

                    string volLabel = "";
                    long freeGb = 0;
                    // Label and free space are optional details; if reading them fails, the drive
                    // is still listed as unlabelled with 0 GB free.
                    try
                    {
                        if (drive.IsReady)
                        {
                            volLabel = drive.VolumeLabel;
                            // Integer division gives whole gibibytes, rounded down; for example,
                            // 53,687,091,200 bytes shows as 50.
                            freeGb = drive.TotalFreeSpace / (1024L * 1024 * 1024);
                        }
                    }
                    catch { }

                    var newSrc = new BackupSource
                    {
                        Type = sType,
                        Path = drive.Name, // Usa a letra clássica (Ex: "C:\")
                        ResolvedUncPath = uncTarget,
                        DestinationSubfolder = "UNIDADE-" + rootLetter.TrimEnd(':'),
                        Enabled = true
                    };

                    // Adding to items and to the list box together keeps both lists aligned. Any
                    // exception raised before these adds drops the drive from both lists.
                    items.Add(newSrc);
                    lbDrives.Items.Add($"{drive.Name}  [{(string.IsNullOrEmpty(volLabel) ? "Sem Rótulo" : volLabel)}]  ({desc}) — {freeGb} GB livres");
                }
                catch { }
            }

            if (lbDrives.Items.Count > 0) lbDrives.SelectedIndex = 0;

            var btnOk = new Forms.Button { Text = "Adicionar Unidade", Location = new Point(240, 236), Size = new Size(135, 32), DialogResult = Forms.DialogResult.OK };
            btnOk.Click += (s, e) => {
                // The bounds check keeps SelectedSource null when there is no valid selection,
                // rather than throwing.
                if (lbDrives.SelectedIndex >= 0 && lbDrives.SelectedIndex < items.Count)
                    SelectedSource = items[lbDrives.SelectedIndex];
            };

            var btnCancel = new Forms.Button { Text = "Cancelar", Location = new Point(382, 236), Size = new Size(78, 32), DialogResult = Forms.DialogResult.Cancel };

            Controls.Add(lblL);
            Controls.Add(lbDrives);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }

    // ========================================================================
    // SUBFORMULÁRIO: ORIGEM DE REDE COM CREDENCIAIS SMB CUSTOMIZADAS
    // ========================================================================
    public class NetworkSourceDialog : Forms.Form
    {
        private readonly BackupSource editingSource;
        private Forms.TextBox txtPath;
        private Forms.TextBox txtSubfolder;
        private Forms.CheckBox chkCustomCreds;
        private Forms.TextBox txtUser;
        private Forms.TextBox txtPass;

        public BackupSource ResultSource { get; private set; }

        /// <summary>
        /// Passing null creates a new source. A non-null source is edited in place and returned as
        /// ResultSource.
        /// </summary>
        public NetworkSourceDialog(BackupSource existing)
        {
            editingSource = existing;
            Text = existing == null ? "Adicionar Pasta de Rede / Tailscale" : "Editar Origem do Backup";
            Size = new Size(510, 320);
            StartPosition = Forms.FormStartPosition.CenterParent;
            FormBorderStyle = Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.2F);

            var lblLoc = new Forms.Label { Text = "Caminho (UNC ou Local):", Location = new Point(14, 18), AutoSize = true };
            txtPath = new Forms.TextBox { Location = new Point(185, 15), Size = new Size(295, 24), Text = existing != null ? existing.Path : @"\\100.x.x.x\D$" };

            var lblSub = new Forms.Label { Text = "Subpasta no Destino:", Location = new Point(14, 54), AutoSize = true };
            txtSubfolder = new Forms.TextBox { Location = new Point(185, 51), Size = new Size(295, 24), Text = existing != null ? existing.DestinationSubfolder : "UNIDADE-D" };

            chkCustomCreds = new Forms.CheckBox { Text = "Usar credenciais SMB específicas para esta origem", Location = new Point(14, 92), AutoSize = true, Checked = (existing != null && existing.UseCustomCredentials) };

            var lblUser = new Forms.Label { Text = "Usuário SMB:", Location = new Point(14, 126), AutoSize = true };
            txtUser = new Forms.TextBox { Location = new Point(185, 123), Size = new Size(295, 24), Text = existing != null ? existing.Username : "" };

            var lblPass = new Forms.Label { Text = "Senha SMB:", Location = new Point(14, 162), AutoSize = true };
            // When editing, the stored password is decrypted into the box so that saving without
            // changes writes it back.
            txtPass = new Forms.TextBox { Location = new Point(185, 159), Size = new Size(295, 24), UseSystemPasswordChar = true, Text = existing != null ? SecretCrypto.UnprotectString(existing.EncryptedPassword) : "" };

            chkCustomCreds.CheckedChanged += (s, e) => ToggleCreds();
            // Called once here so the credential boxes start in the enabled state that matches the
            // initial checkbox value.
            ToggleCreds();

            // Botões Finais de Ação
            var btnTest = new Forms.Button { Text = "🔌 Testar Acesso", Location = new Point(14, 215), Size = new Size(135, 34) };
            btnTest.Click += (s, e) => {
                string p = txtPath.Text.Trim();
                // UNC paths are probed in two stages, TCP reachability and then an SMB connect;
                // local paths only get a directory-existence check.
                if (NetworkAndTailscaleHelper.IsUncPath(p))
                {
                    string host = NetworkAndTailscaleHelper.ExtractHostFromUnc(p);
                    // The port-445 probe fails fast with a warning, so no SMB connect is attempted
                    // against an unreachable host.
                    bool hasPort = NetworkAndTailscaleHelper.TestTcpPort(host, 445, 2500);
                    if (!hasPort) { Forms.MessageBox.Show("Porta 445 inacessível em " + host, "BRINENO Backup Total", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning); return; }
                    string err;
                    // Without custom credentials, empty user and password strings are passed to
                    // the helper.
                    bool mounted = NetworkAndTailscaleHelper.ConnectSmbShare(p, chkCustomCreds.Checked ? txtUser.Text.Trim() : "", chkCustomCreds.Checked ? txtPass.Text : "", out err);
                    // Success needs both a successful connect and a visible directory; the
                    // helper's error text is shown only on failure.
                    bool success = mounted && Directory.Exists(p);
                    Forms.MessageBox.Show(success ? "Caminho acessível!" : ("Falha ao acessar " + p + "\n" + err), "BRINENO Backup Total", Forms.MessageBoxButtons.OK, success ? Forms.MessageBoxIcon.Information : Forms.MessageBoxIcon.Warning);
                }
                else
                {
                    bool ok = Directory.Exists(p);
                    Forms.MessageBox.Show(ok ? "Pasta local encontrada!" : ("Pasta não encontrada: " + p), "BRINENO Backup Total", Forms.MessageBoxButtons.OK, ok ? Forms.MessageBoxIcon.Information : Forms.MessageBoxIcon.Warning);
                }
            };

            // No DialogResult is set on this button, so a failed validation leaves the dialog
            // open. The handler sets OK itself once the source is filled.
            var btnOk = new Forms.Button { Text = "Confirmar", Location = new Point(280, 215), Size = new Size(110, 34) };
            btnOk.Click += (s, e) => {
                string p = txtPath.Text.Trim();
                if (string.IsNullOrEmpty(p))
                {
                    Forms.MessageBox.Show("Informe o caminho da origem.", "BRINENO Backup Total", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                    return;
                }

                // An empty subfolder falls back to the sanitized source path; a typed subfolder is
                // sanitized too.
                string sub = string.IsNullOrEmpty(txtSubfolder.Text.Trim()) ? DalmeRo.Common.BackupLogger.SanitizeFolderName(p) : DalmeRo.Common.BackupLogger.SanitizeFolderName(txtSubfolder.Text.Trim());

                // When editing, the caller's object is changed directly, so those changes are
                // visible even before ResultSource is read.
                var src = existing ?? new BackupSource();
                src.Path = p;
                src.DestinationSubfolder = sub;
                src.UseCustomCredentials = chkCustomCreds.Checked;
                src.Username = chkCustomCreds.Checked ? txtUser.Text.Trim() : "";
                // Clearing the checkbox also wipes any saved username and encrypted password.
                src.EncryptedPassword = chkCustomCreds.Checked ? SecretCrypto.ProtectString(txtPass.Text) : "";
                // Type and Enabled are set only for new sources. An edited source keeps its
                // original type even if its path changes between UNC and local.
                if (existing == null)
                {
                    src.Type = NetworkAndTailscaleHelper.IsUncPath(p) ? SourceType.NetworkShare : SourceType.LocalFolder;
                    src.Enabled = true;
                }

                ResultSource = src;
                DialogResult = Forms.DialogResult.OK;
                Close();
            };

            var btnCancel = new Forms.Button { Text = "Cancelar", Location = new Point(398, 215), Size = new Size(82, 34), DialogResult = Forms.DialogResult.Cancel };

            Controls.Add(lblLoc);
            Controls.Add(txtPath);
            Controls.Add(lblSub);
            Controls.Add(txtSubfolder);
            Controls.Add(chkCustomCreds);
            Controls.Add(lblUser);
            Controls.Add(txtUser);
            Controls.Add(lblPass);
            Controls.Add(txtPass);
            Controls.Add(btnTest);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Keeps the user and password boxes enabled only while custom credentials are selected.
        /// </summary>
        private void ToggleCreds()
        {
            bool custom = chkCustomCreds.Checked;
            txtUser.Enabled = custom;
            txtPass.Enabled = custom;
        }
    }
}
