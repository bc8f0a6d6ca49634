/*
 * Shows the install options prefilled from an InstallOptions object, copies the edited values back
 * into that same object when Instalar is clicked, and runs InstallEngine.Execute on a thread-pool
 * thread. Progress lines and the final result return to the UI thread through Invoke. While the
 * engine runs, both buttons are disabled and the user cannot close the window.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DalmeRo.Common;

namespace DalmeRo.Installer
{
    /// <summary>
    /// Janela do instalador: opções preenchidas pelos parâmetros da linha de comando, log dos passos e resultado.
    /// </summary>
    public class InstallerForm : Form
    {
        /// <summary>
        /// The same instance the form was built with; OnInstall overwrites its fields, so whoever
        /// holds this object sees the values the user chose.
        /// </summary>
        private readonly InstallOptions options;
        private TextBox txtInstallDir, txtLog;
        private NumericUpDown numHour, numMinute;
        private CheckBox chkServerMode, chkDesktopShortcut, chkLaunchAfter;
        private Button btnInstall, btnClose;

        public InstallerForm(InstallOptions options)
        {
            this.options = options;

            Text = "Instalador - " + AppConstants.AppName + " v" + AppConstants.AppVersion;
            Size = new Size(600, 520);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = Color.FromArgb(248, 249, 251);

            Label lblTitle = new Label { Text = AppConstants.AppName, Location = new Point(18, 14), AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(16, 110, 190) };
            Label lblDir = new Label { Text = "Pasta de instalação:", Location = new Point(18, 56), AutoSize = true };
            txtInstallDir = new TextBox { Location = new Point(190, 53), Size = new Size(380, 24), Text = options.InstallDir };
            Label lblTime = new Label { Text = "Horário diário do backup:", Location = new Point(18, 92), AutoSize = true };
            // The value is clamped because assigning a NumericUpDown value outside Minimum and
            // Maximum throws. An hour of 25 is shown as 23 and -1 as 0.
            numHour = new NumericUpDown { Location = new Point(190, 89), Size = new Size(55, 24), Minimum = 0, Maximum = 23, Value = Math.Max(0, Math.Min(23, options.ScheduleHour)) };
            Label lblSep = new Label { Text = ":", Location = new Point(250, 92), AutoSize = true };
            // The same clamp for minutes: 75 is shown as 59.
            numMinute = new NumericUpDown { Location = new Point(262, 89), Size = new Size(55, 24), Minimum = 0, Maximum = 59, Value = Math.Max(0, Math.Min(59, options.ScheduleMinute)) };
            chkServerMode = new CheckBox { Text = "Modo Servidor (SYSTEM) - roda mesmo sem usuário conectado", Location = new Point(18, 124), AutoSize = true, Checked = options.RunAsSystem };
            chkDesktopShortcut = new CheckBox { Text = "Criar atalho na Área de Trabalho", Location = new Point(18, 152), AutoSize = true, Checked = options.CreateDesktopShortcut };
            chkLaunchAfter = new CheckBox { Text = "Iniciar o monitor após instalar", Location = new Point(18, 180), AutoSize = true, Checked = options.LaunchAfterInstall };
            txtLog = new TextBox { Location = new Point(18, 214), Size = new Size(552, 200), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F), BackColor = Color.White };
            btnInstall = new Button { Text = "Instalar", Location = new Point(354, 428), Size = new Size(110, 36), BackColor = Color.FromArgb(16, 110, 190), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            btnClose = new Button { Text = "Fechar", Location = new Point(470, 428), Size = new Size(100, 36) };

            btnInstall.Click += OnInstall;
            btnClose.Click += (s, e) => Close();
            // Durante a instalação (Fechar desativado) o X da janela também não fecha: o passo em curso ainda escreve nela
            FormClosing += (s, e) => e.Cancel = !btnClose.Enabled && e.CloseReason == CloseReason.UserClosing;

            Controls.AddRange(new Control[] { lblTitle, lblDir, txtInstallDir, lblTime, numHour, lblSep, numMinute, chkServerMode, chkDesktopShortcut, chkLaunchAfter, txtLog, btnInstall, btnClose });
        }

        private void OnInstall(object sender, EventArgs e)
        {
            // Only surrounding spaces are trimmed. An empty folder makes GetFullPath throw in the
            // engine, which reports it as a copy failure.
            options.InstallDir = txtInstallDir.Text.Trim();
            options.ScheduleHour = (int)numHour.Value;
            options.ScheduleMinute = (int)numMinute.Value;
            options.RunAsSystem = chkServerMode.Checked;
            options.CreateDesktopShortcut = chkDesktopShortcut.Checked;
            options.LaunchAfterInstall = chkLaunchAfter.Checked;

            // Both buttons are disabled before the worker is queued, which blocks a second run
            // and, through the FormClosing handler, closing the window.
            btnInstall.Enabled = false;
            btnClose.Enabled = false;
            txtLog.Clear();

            // Execute runs off the UI thread so the window stays responsive. Each log line is
            // appended through Invoke, which blocks the worker until the UI thread has added the
            // text.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                bool ok = InstallEngine.Execute(options, msg => Invoke((MethodInvoker)(() => txtLog.AppendText(msg + Environment.NewLine))), out error);
                Invoke((MethodInvoker)delegate
                {
                    btnClose.Enabled = true;
                    // After success Instalar stays disabled. After a failure it is enabled again
                    // so the user can change the options and retry.
                    btnInstall.Enabled = !ok;
                    if (ok)
                        MessageBox.Show(AppConstants.AppName + " foi instalado com sucesso em:\n" + options.InstallDir, "Instalação Concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show("Erro durante a instalação:\n" + error, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            });
        }
    }
}
