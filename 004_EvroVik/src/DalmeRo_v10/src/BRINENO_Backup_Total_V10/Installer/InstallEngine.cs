/*
 * Installs the backup programs in a fixed order, each step relying on the earlier ones. It copies
 * the executables and shared DLL from the installer's own folder, saves the chosen schedule into
 * the configuration, registers the scheduled task for the runner and writes the HKLM Run and
 * Uninstall values. It then creates Start menu and optional desktop shortcuts and may launch the
 * tray monitor. Every step reports through Log, which writes to BackupLogger and to an optional
 * callback. Execute stops at the first failure in the copy, configuration or registry steps, while
 * later steps only log a warning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using DalmeRo.Common;

namespace DalmeRo.Installer
{
    /// <summary>
    /// Motor de instalação: copia os programas, grava config.json, registra a tarefa agendada, a inicialização
    /// automática e a entrada em Adicionar/Remover Programas, cria os atalhos e inicia o monitor da bandeja.
    /// É o que o desinstalador (GarleRa.exe) desfaz.
    /// </summary>
    public static class InstallEngine
    {
        /// <summary>
        /// Returns true even when the task, shortcut or launch steps fail. When it returns false,
        /// error holds the step's message plus the exception text, and the steps already done are
        /// left in place.
        /// </summary>
        public static bool Execute(InstallOptions options, Action<string> log, out string error)
        {
            error = "";
            // These are declared outside the first try and assigned only inside it; that try
            // returns on any exception, so every later step sees them set.
            string installDir, trayPath, runnerPath, uninstallPath;

            // 1. Pasta de instalação e programas
            try
            {
                installDir = Path.GetFullPath(options.InstallDir);
                Directory.CreateDirectory(installDir);
                // Files are taken from the folder of the running installer, so the executables and
                // the DLL must sit next to it.
                string sourceDir = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string name in new[] { AppConstants.TrayExeName, AppConstants.RunnerExeName, AppConstants.UninstallExeName, "DalmeRo.Common.dll" })
                {
                    foreach (string file in new[] { name, name + ".config" })
                    {
                        string src = Path.Combine(sourceDir, file);
                        // The main file is always copied, so a missing executable or DLL throws
                        // and aborts the install. Its .config companion is copied only if present.
                        // Overwrite is on, so reinstalling into the same folder replaces the
                        // files, but a target in use still throws.
                        if (file == name || File.Exists(src))
                            File.Copy(src, Path.Combine(installDir, file), true);
                    }
                }
                trayPath = Path.Combine(installDir, AppConstants.TrayExeName);
                runnerPath = Path.Combine(installDir, AppConstants.RunnerExeName);
                uninstallPath = Path.Combine(installDir, AppConstants.UninstallExeName);
                Log(log, "Programas copiados para " + installDir + ".");
            }
            catch (Exception ex)
            {
                error = "Falha ao copiar os programas: " + ex.Message;
                return false;
            }

            // 2. Pasta de dados e horário da rotina em config.json
            BackupConfig config;
            try
            {
                ConfigStore.EnsureDataDirectory();
                // The saved configuration is loaded first and only the hour, minute and
                // RunAsSystem fields are replaced before it is saved back.
                config = ConfigStore.Load();
                config.Schedule.Hour = options.ScheduleHour;
                config.Schedule.Minute = options.ScheduleMinute;
                config.Schedule.RunAsSystem = options.RunAsSystem;
                ConfigStore.Save(config);
                Log(log, "Configuração gravada em " + AppConstants.GetConfigPath() + ".");
            }
            catch (Exception ex)
            {
                error = "Falha ao gravar a configuração: " + ex.Message;
                return false;
            }

            // 3. Tarefa agendada (uma recusa não impede a instalação: o agendamento pode ser refeito pela bandeja)
            string taskMsg;
            bool accessDenied;
            // The task is pointed at runnerPath inside the installation folder, which is why this
            // step must follow the copy.
            if (ScheduleHelper.CreateOrUpdateTask(config.Schedule, runnerPath, out taskMsg, out accessDenied))
                Log(log, taskMsg);
            else
                Log(log, "Aviso: a tarefa agendada não foi registrada (" + taskMsg + "). Use 'Gerenciar Agendamento' na bandeja.");

            // 4. Inicialização automática do monitor (mesmo texto que o EnsureAutoStart do tray compara)
            // 5. Entrada em Adicionar/Remover Programas
            try
            {
                // Writing under HKLM needs administrator rights. Without them CreateSubKey throws
                // and the install ends here with an error, after the files and configuration are
                // already in place.
                using (RegistryKey run = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue(AppConstants.RegistryRunValueName, "\"" + trayPath + "\"");
                Log(log, "Inicialização automática do monitor registrada.");

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppConstants.UninstallRegKeyName))
                {
                    key.SetValue("DisplayName", AppConstants.AppName);
                    key.SetValue("DisplayVersion", AppConstants.AppVersion);
                    key.SetValue("Publisher", AppConstants.Publisher);
                    key.SetValue("InstallLocation", installDir);
                    key.SetValue("UninstallString", "\"" + uninstallPath + "\"");
                    // Both uninstall strings are quoted so a folder with spaces stays one path.
                    // The quiet variant passes /S to the uninstaller.
                    key.SetValue("QuietUninstallString", "\"" + uninstallPath + "\" /S");
                }
                Log(log, "Entrada de desinstalação registrada.");
            }
            catch (Exception ex)
            {
                error = "Falha ao gravar o Registro: " + ex.Message;
                return false;
            }

            // 6. Atalhos (WScript.Shell)
            try
            {
                // If the ProgID is not registered, GetTypeFromProgID yields null and
                // CreateInstance throws. Like any other shortcut failure, this is caught below and
                // logged only as a warning.
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                // CommonPrograms is the all-users Start menu, so the shortcuts appear for every
                // account.
                string menuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), AppConstants.AppName);
                Directory.CreateDirectory(menuDir);
                CreateShortcut(shell, Path.Combine(menuDir, AppConstants.AppName + ".lnk"), trayPath);
                CreateShortcut(shell, Path.Combine(menuDir, "Desinstalar " + AppConstants.AppName + ".lnk"), uninstallPath);
                if (options.CreateDesktopShortcut)
                    CreateShortcut(shell, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), AppConstants.AppName + ".lnk"), trayPath);
                Log(log, "Atalhos criados.");
            }
            catch (Exception ex)
            {
                Log(log, "Aviso: atalhos não criados (" + ex.Message + ").");
            }

            // 7. Inicia o monitor da bandeja
            if (options.LaunchAfterInstall)
            {
                try
                {
                    // The monitor is started directly, not through the shell, with the
                    // installation folder as its working directory.
                    Process.Start(new ProcessStartInfo(trayPath) { UseShellExecute = false, WorkingDirectory = installDir });
                    Log(log, "Monitor da bandeja iniciado.");
                }
                catch (Exception ex)
                {
                    Log(log, "Aviso: o monitor não foi iniciado (" + ex.Message + ").");
                }
            }

            Log(log, AppConstants.AppName + " " + AppConstants.AppVersion + " instalado com sucesso.");
            return true;
        }

        /// <summary>
        /// Uses late-bound InvokeMember calls on the WScript.Shell COM object, so no interop
        /// assembly is needed. Each shortcut's working directory is the target's own folder, and
        /// Save writes the .lnk file to linkPath.
        /// </summary>
        private static void CreateShortcut(object shell, string linkPath, string targetPath)
        {
            object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { targetPath });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(targetPath) });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }

        /// <summary>
        /// Every message goes to BackupLogger with an [Instalador] prefix, then to the caller's
        /// callback if one was given. The level comes from the text: "Aviso: atalhos não criados
        /// (...)" is written as WARN, "Atalhos criados." as INFO.
        /// </summary>
        private static void Log(Action<string> log, string message)
        {
            BackupLogger.Write("[Instalador] " + message, message.StartsWith("Aviso") ? "WARN" : "INFO");
            if (log != null) log(message);
        }
    }
}
