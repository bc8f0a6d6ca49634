using System;
using System.IO;
using System.Text;

namespace DalmeRo.Common
{
    /// <summary>
    /// Logger thread-safe de registros textuais do sistema. Gerencia logs de execução em ProgramData e opcionalmente no HD de backup.
    /// Utiliza lock interno para concorrência segura entre threads.
    /// </summary>
    public static class BackupLogger
    {
        private static readonly object LogLock = new object();
        private static string _mirrorLogPath = null;

        /// <summary>
        /// Define o caminho secundário de log (Ex: log junto do backup no HD externo)
        /// </summary>
        public static void SetMirrorLogPath(string path)
        {
            lock (LogLock)
            {
                _mirrorLogPath = path;
            }
        }

        /// <summary>
        /// Escreve uma mensagem de log com timestamp no log principal do sistema e no log mirror (se definido e montado)
        /// </summary>
        public static void Write(string message, string level = "INFO")
        {
            lock (LogLock)
            {
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string fullMsg = string.Format("[{0}] [{1}] {2}", ts, level, message);

                // 1. Log principal na pasta de programa em ProgramData
                try
                {
                    ConfigStore.EnsureDataDirectory();
                    File.AppendAllText(AppConstants.GetLogPath(), fullMsg + Environment.NewLine, Encoding.UTF8);
                }
                catch { }

                // 2. Log mirror em disco de backup (auditoria da execução no HD)
                if (!string.IsNullOrEmpty(_mirrorLogPath))
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(_mirrorLogPath);
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        {
                            File.AppendAllText(_mirrorLogPath, fullMsg + Environment.NewLine, Encoding.UTF8);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Formata tamanho em bytes para formato legível (KB, MB, GB)
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 0) bytes = 0;
            if (bytes < 1024) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return string.Format("{0:F1} KB", kb);
            double mb = kb / 1024.0;
            if (mb < 1024) return string.Format("{0:F1} MB", mb);
            double gb = mb / 1024.0;
            if (gb < 1024) return string.Format("{0:F2} GB", gb);
            double tb = gb / 1024.0;
            return string.Format("{0:F2} TB", tb);
        }

        /// <summary>
        /// Sanitiza uma string para uso seguro como nome de pasta no sistema de arquivos NTFS.
        /// Remove caracteres reservados (<>:"/\|?*) e barras iniciais/finais de UNC.
        /// </summary>
        public static string SanitizeFolderName(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "Backup";
            }

            string res = input.Trim();

            // Remove barras invertidas múltiplas iniciais ou finais (\\servidor\pasta -> servidor\pasta)
            res = res.TrimStart('\\').TrimEnd('\\', ':');

            // Caracteres inválidos do NTFS Windows
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                res = res.Replace(c, '_');
            }

            // Caracteres extras que causam problemas em pastas de rede / HDs
            res = res.Replace('\\', '_').Replace('/', '_').Replace(':', '_').Replace('$', '_');

            // Colapsa underscores duplicados: ex "C__Dados" vira "C_Dados"
            while (res.Contains("__"))
            {
                res = res.Replace("__", "_");
            }

            res = res.Trim('_');

            return string.IsNullOrEmpty(res) ? "Backup" : res;
        }
    }
}
