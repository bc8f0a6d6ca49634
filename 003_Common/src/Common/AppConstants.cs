using System;
using System.IO;

namespace DalmeRo.Common
{
    /// <summary>
    /// Constantes estáticas para o sistema BRINENO Backup Total.
    /// Define caminhos padrão do sistema, arquivos de controle, chaves de registro e nomes de tarefas programadas.
    /// A pasta de dados pode ser sobrescrita em runtime via variável de ambiente BRINENO_BACKUP_DATA_DIR.
    /// </summary>
    public static class AppConstants
    {
        /// <summary>
        /// Nome comercial exibido nas interfaces gráficas e logs
        /// </summary>
        public const string AppName = "BRINENO Backup Total";

        /// <summary>
        /// Nome curto e compacto para caminhos de pasta e chaves de registro
        /// </summary>
        public const string AppShortName = "DalmeRo";

        /// <summary>
        /// Semver da versão atual
        /// </summary>
        public const string AppVersion = "1.0.0";

        /// <summary>
        /// Publisher da aplicação (exigido para integração com Painel de Controle do Windows)
        /// </summary>
        public const string Publisher = "BRINENO Tech";

        /// <summary>
        /// Nome do Mutex de instância única para o Tray App
        /// </summary>
        public const string MutexName = "BRINENO_Backup_Total_SingleInstance_Mutex";

        /// <summary>
        /// Nome do Mutex de proteção do runner de backup (evita múltiplas cópias simultâneas)
        /// </summary>
        public const string RunnerMutexName = "BRINENO_Backup_Total_Runner_Mutex";

        /// <summary>
        /// Nome do valor do Registro em ...\Run para inicialização automática do Tray
        /// </summary>
        public const string RegistryRunValueName = "BRINENO_Backup_Total_Tray";

        /// <summary>
        /// Nome da tarefa do agendador Task Scheduler para a cópia diária
        /// </summary>
        public const string ScheduledTaskName = "BRINENO_Backup_Total_Daily";

        /// <summary>
        /// Subchave do Registro em ...\Uninstall
        /// </summary>
        public const string UninstallRegKeyName = "BRINENO_Backup_Total";

        /// <summary>
        /// Caminho padrão de instalação no Program Files
        /// </summary>
        public const string DefaultInstallDir = @"C:\Program Files\BRINENO Backup Total";

        /// <summary>
        /// Caminho padrão de dados gerais e logs no ProgramData (acessível por todos os usuários Windows)
        /// </summary>
        public const string DefaultDataDir = @"C:\ProgramData\BRINENO_Backup_Total";

        /// <summary>
        /// Caminho padrão do executável do Tailscale no Program Files
        /// </summary>
        public const string DefaultTailscaleExe = @"C:\Program Files\Tailscale\tailscale.exe";

        /// <summary>
        /// Executável do agente visual tray / interface principal
        /// </summary>
        public const string TrayExeName = "BRINENOTrayApp.exe";

        /// <summary>
        /// Executável disparado pelo Task Scheduler e por execuções manuais forçadas
        /// </summary>
        public const string RunnerExeName = "BRINENOBackupRunner.exe";

        /// <summary>
        /// Executável gráfico e fluxo silencioso de desinstalação
        /// </summary>
        public const string UninstallExeName = "GarleRa.exe";

        /// <summary>
        /// Retorna a pasta raiz de dados em runtime (lê variável de ambiente BRINENO_BACKUP_DATA_DIR se definida)
        /// </summary>
        public static string GetDataDir()
        {
            string envValue = Environment.GetEnvironmentVariable("BRINENO_BACKUP_DATA_DIR");
            if (!string.IsNullOrEmpty(envValue))
            {
                return envValue;
            }
            return DefaultDataDir;
        }

        /// <summary>
        /// Retorna o caminho completo para o arquivo JSON de configurações em runtime
        /// </summary>
        public static string GetConfigPath()
        {
            return Path.Combine(GetDataDir(), "config.json");
        }

        /// <summary>
        /// Retorna o caminho completo para o arquivo JSON de status de execução em runtime
        /// </summary>
        public static string GetStatusPath()
        {
            return Path.Combine(GetDataDir(), "status.json");
        }

        /// <summary>
        /// Retorna o caminho completo para o arquivo principal de log textual em runtime
        /// </summary>
        public static string GetLogPath()
        {
            return Path.Combine(GetDataDir(), "backup_execution.log");
        }

        /// <summary>
        /// Retorna o caminho completo do arquivo trava de backup em andamento em runtime
        /// </summary>
        public static string GetRunningFlagPath()
        {
            return Path.Combine(GetDataDir(), "backup_running.flag");
        }

        /// <summary>
        /// Retorna a pasta onde os arquivos EXE estão rodando (pasta base do AppDomain atual)
        /// </summary>
        public static string GetInstallDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(dir))
            {
                return dir.TrimEnd('\\');
            }
            return DefaultInstallDir;
        }
    }
}
