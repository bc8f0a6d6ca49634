/*
 * A Windows Forms dialog that lets the user pick a time and a daily or weekly frequency for the
 * backup runner and registers it as a Windows scheduled task. On construction it builds its
 * controls and then fills them from the stored configuration, using the settings from
 * ScheduleHelper.QueryTaskInfo instead when a task already exists. Saving builds a fresh
 * ScheduleConfig from the controls and writes it through ConfigStore. It then asks ScheduleHelper
 * to create or update the task, retrying once with the elevated variant when the first call
 * reports that elevation is needed. A user close only hides the form, so the same instance can be
 * shown again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    /// <summary>
    /// Janela de gerenciamento de agendamento (Cron Job do Windows).
    /// Permite definir horário físico de disparo automático.
    /// </summary>
    public class ScheduleForm : Form
    {
        private NumericUpDown numHour;
        private NumericUpDown numMinute;
        private RadioButton rbDaily;
        private RadioButton rbWeekly;
        /// <summary>
        /// Seven boxes indexed like dayCodes and dayLabels, with index 0 being Sunday; created in
        /// InitializeUI and read by both loading and saving.
        /// </summary>
        private CheckBox[] dayChecks;
        private CheckBox chkRunAsSystem;
        private Label lblCurrentStatus;
        private Label lblFeedback;
        private Button btnSave;
        private Button btnOpenTaskSchd;
        private Button btnClose;

        /// <summary>
        /// Codes stored in ScheduleConfig.DaysOfWeek as a comma-separated list; position i matches
        /// dayLabels[i] and dayChecks[i], so the three arrays must keep the same length and order.
        /// </summary>
        private readonly string[] dayCodes = new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
        private readonly string[] dayLabels = new[] { "Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb" };

        public ScheduleForm()
        {
            // The UI must be built first because LoadCurrentSchedule writes into the controls
            // InitializeUI creates; swapping the calls would dereference null fields.
            InitializeUI();
            LoadCurrentSchedule();
        }

        private void InitializeUI()
        {
            this.Text = "BRINENO Backup Total - Gerenciar Agendamento (Cron do Windows)";
            Size = new Size(510, 405);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.FromArgb(248, 249, 250);

            // Grupo Agendamento
            GroupBox gb = new GroupBox();
            gb.Text = " Programação da Tarefa no Agendador do Windows ";
            gb.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            gb.Location = new Point(18, 15);
            gb.Size = new Size(458, 285);
            gb.BackColor = Color.White;

            // Linha Status
            lblCurrentStatus = new Label
            {
                Text = "Consultando tarefa atual...",
                Location = new Point(15, 26),
                Size = new Size(430, 22),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(0, 90, 170)
            };
            gb.Controls.Add(lblCurrentStatus);

            // Hora e Minuto
            Label lblClock = new Label { Text = "Hora (0-23):", Location = new Point(15, 62), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Regular) };
            // These limits match the clamping in LoadCurrentSchedule; the 18:00 default is
            // replaced as soon as a schedule is loaded.
            numHour = new NumericUpDown { Location = new Point(100, 60), Width = 58, Minimum = 0, Maximum = 23, Value = 18 };
            Label lblMin = new Label { Text = "Minuto (0-59):", Location = new Point(185, 62), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Regular) };
            numMinute = new NumericUpDown { Location = new Point(282, 60), Width = 58, Minimum = 0, Maximum = 59, Value = 0 };

            gb.Controls.Add(lblClock);
            gb.Controls.Add(numHour);
            gb.Controls.Add(lblMin);
            gb.Controls.Add(numMinute);

            // Frequência
            rbDaily = new RadioButton { Text = "Todos os dias (Diário)", Location = new Point(15, 100), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9f, FontStyle.Regular) };
            rbWeekly = new RadioButton { Text = "Dias específicos da semana:", Location = new Point(185, 100), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Regular) };
            // Both radios are wired because checking one unchecks the other and raises both
            // events; either handler refreshes the enabled state of the day boxes.
            rbDaily.CheckedChanged += (s, e) => ToggleWeekDays();
            rbWeekly.CheckedChanged += (s, e) => ToggleWeekDays();
            gb.Controls.Add(rbDaily);
            gb.Controls.Add(rbWeekly);

            // Dias da semana
            dayChecks = new CheckBox[7];
            for (int i = 0; i < 7; i++)
            {
                dayChecks[i] = new CheckBox
                {
                    Text = dayLabels[i],
                    Location = new Point(15 + (i * 62), 130),
                    AutoSize = true,
                    Checked = (i >= 1 && i <= 5), // Padrão: Seg-Sex
                    Enabled = false,
                    Font = new Font("Segoe UI", 8.8f, FontStyle.Regular)
                };
                gb.Controls.Add(dayChecks[i]);
            }

            // Executar como SYSTEM
            chkRunAsSystem = new CheckBox
            {
                Text = "Executar mesmo sem nenhum usuário conectado (Modo Servidor / SYSTEM)",
                Location = new Point(15, 170),
                Size = new Size(430, 38),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular)
            };
            gb.Controls.Add(chkRunAsSystem);

            Label lblHint = new Label
            {
                Text = "Obs.: A tarefa é configurada com recuperação automática caso o servidor/PC esteja desligado no horário programado.",
                Location = new Point(15, 212),
                Size = new Size(430, 34),
                Font = new Font("Segoe UI", 8.2f, FontStyle.Italic),
                ForeColor = Color.DimGray
            };
            gb.Controls.Add(lblHint);

            lblFeedback = new Label
            {
                Location = new Point(15, 250),
                Size = new Size(430, 26),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                ForeColor = Color.DarkGreen
            };
            gb.Controls.Add(lblFeedback);

            Controls.Add(gb);

            // Botões inferiores
            btnSave = new Button(); btnSave.Text = "💾 Salvar Agendamento";
            btnSave.Location = new Point(18, 315); btnSave.Size = new Size(175, 36);
            btnSave.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnSave.Click += OnSaveSchedule;

            btnOpenTaskSchd = new Button();
            btnOpenTaskSchd.Text = "⚙️ Agendador do Windows";
            btnOpenTaskSchd.Location = new Point(202, 315);
            btnOpenTaskSchd.Size = new Size(170, 36);
            btnOpenTaskSchd.Click += (s, e) => {
                // Opens the Task Scheduler console; any failure to launch it is ignored.
                try { System.Diagnostics.Process.Start("taskschd.msc"); } catch { }
            };

            btnClose = new Button(); btnClose.Text = "Fechar";
            btnClose.Location = new Point(381, 315); btnClose.Size = new Size(95, 36);
            // Hides instead of closing, consistent with OnFormClosing, so the instance stays
            // usable.
            btnClose.Click += (s, e) => { this.Hide(); };

            this.Controls.Add(btnSave);
            this.Controls.Add(btnOpenTaskSchd);
            this.Controls.Add(btnClose);
        }

        private void ToggleWeekDays()
        {
            bool isWeekly = rbWeekly.Checked;
            // Guards against a call before the day boxes array has been created.
            if (dayChecks != null)
            {
                foreach (var cb in dayChecks) cb.Enabled = isWeekly;
            }
        }

        /// <summary>
        /// Public, and also called after a successful save so the controls reflect what the
        /// operating system reports.
        /// </summary>
        public void LoadCurrentSchedule()
        {
            var cfg = ConfigStore.Load();
            // Falls back to ScheduleConfig defaults when no schedule has been saved yet.
            ScheduleConfig sched = cfg.Schedule ?? new ScheduleConfig();

            // Consulta a tarefa atual real do Windows
            string nextRun, status;
            ScheduleConfig realSched;
            ScheduleHelper.QueryTaskInfo(out nextRun, out status, out realSched);

            // A non-null realSched means the task exists; its settings replace the stored config,
            // so the form shows the actual task even when the config file differs.
            if (realSched != null)
            {
                sched = realSched; // Usa a configuração real do SO
                lblCurrentStatus.Text = string.Format("Próxima execução: {0} | Status: {1}", nextRun, status);
            }
            else
            {
                lblCurrentStatus.Text = "Tarefa ainda não registrada no Windows (será criada ao salvar).";
            }

            // Clamps because assigning an out-of-range Value to NumericUpDown throws; e.g. a
            // stored Hour of 25 shows as 23, and -1 shows as 0.
            numHour.Value = Math.Max(0, Math.Min(23, sched.Hour));
            numMinute.Value = Math.Max(0, Math.Min(59, sched.Minute));
            chkRunAsSystem.Checked = sched.RunAsSystem;

            // Any other frequency, including null, is shown as daily; the comparison ignores case.
            if (string.Equals(sched.Frequency, "WEEKLY", StringComparison.OrdinalIgnoreCase))
            {
                rbWeekly.Checked = true;
                HashSet<string> activeDays = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(sched.DaysOfWeek))
                {
                    // Entries are trimmed and matched case-insensitively, e.g. "mon, WED" checks
                    // Monday and Wednesday; unknown codes are simply ignored.
                    foreach (var d in sched.DaysOfWeek.Split(',')) activeDays.Add(d.Trim());
                }

                // In weekly mode every box is reset, so days missing from the list end up
                // unchecked; in daily mode the boxes keep their previous state.
                for (int i = 0; i < dayCodes.Length; i++)
                {
                    dayChecks[i].Checked = activeDays.Contains(dayCodes[i]);
                }
            }
            else
            {
                rbDaily.Checked = true;
            }

            // Called explicitly because setting a radio that is already checked raises no
            // CheckedChanged, which would leave the day boxes' Enabled state stale.
            ToggleWeekDays();
        }

        private void OnSaveSchedule(object sender, EventArgs e)
        {
            // A fresh object, so DaysOfWeek stays at its default for daily schedules and any field
            // not set here keeps its ScheduleConfig default.
            ScheduleConfig newCfg = new ScheduleConfig();
            newCfg.Hour = (int)numHour.Value;
            newCfg.Minute = (int)numMinute.Value;
            newCfg.RunAsSystem = chkRunAsSystem.Checked;

            if (rbWeekly.Checked)
            {
                List<string> selectedDays = new List<string>();
                for (int i = 0; i < dayCodes.Length; i++)
                {
                    if (dayChecks[i].Checked) selectedDays.Add(dayCodes[i]);
                }
                // Returns before anything is saved, leaving both the config and the task
                // untouched.
                if (selectedDays.Count == 0)
                {
                    MessageBox.Show("Selecione pelo menos um dia da semana.", "BRINENO Backup Total",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                newCfg.Frequency = "WEEKLY";
                // E.g. Monday, Wednesday and Friday produce "MON,WED,FRI", the same format
                // LoadCurrentSchedule parses.
                newCfg.DaysOfWeek = string.Join(",", selectedDays.ToArray());
            }
            else
            {
                newCfg.Frequency = "DAILY";
            }

            // Salva na configuração
            var cfg = ConfigStore.Load();
            cfg.Schedule = newCfg;
            ConfigStore.Save(cfg);

            // Registra a tarefa no Agendador de Tarefas do Windows
            string root = AppConstants.GetInstallDir();
            // The installed runner executable is the program the scheduled task is set up with.
            string runnerExe = Path.Combine(root, "BRINENOBackupRunner.exe");

            string msg;
            bool needsElevation;
            bool ok = ScheduleHelper.CreateOrUpdateTask(newCfg, runnerExe, out msg, out needsElevation);

            if (!ok)
            {
                // The elevated retry happens only when the helper flags elevation; its message
                // overwrites the first one.
                if (needsElevation)
                {
                    // Tenta novamente com elevação
                    ok = ScheduleHelper.CreateOrUpdateTaskElevated(newCfg, runnerExe, out msg);
                }
            }

            if (ok)
            {
                lblFeedback.Text = "✓ " + msg;
                lblFeedback.ForeColor = Color.DarkGreen;
                // Reloads after success so the status line shows the next run time and status now
                // reported for the task.
                LoadCurrentSchedule(); // Atualiza visual com dados reais do OS
                MessageBox.Show(msg, "Agendamento Atualizado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                lblFeedback.Text = "Erro: " + msg;
                lblFeedback.ForeColor = Color.Red;
                MessageBox.Show("Não foi possível atualizar a tarefa agendada:\n" + msg, "Erro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes become hides; other close reasons, such as Windows
            // shutdown, proceed normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
