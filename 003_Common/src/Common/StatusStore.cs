using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalmeRo.Common
{
    /// <summary>
    /// Persistência concorrente thread-safe e resistente a exceção do arquivo de Status de execução do backup (status.json).
    /// Possui fallback automático para falhas de escrita/I/O (retorna status vazio no carregamento e silencia falhas de escrita).
    /// </summary>
    public static class StatusStore
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Carrega o status do último ou atual backup do disco. Se o arquivo não existir ou falhar, retorna status padrão limpo.
        /// </summary>
        public static BackupRunStatus Load()
        {
            lock (SyncRoot)
            {
                string path = AppConstants.GetStatusPath();

                if (!File.Exists(path))
                {
                    return new BackupRunStatus();
                }

                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    BackupRunStatus status = serializer.Deserialize<BackupRunStatus>(json);
                    return status ?? new BackupRunStatus();
                }
                catch
                {
                    return new BackupRunStatus();
                }
            }
        }

        /// <summary>
        /// Salva o status atual do backup de forma atômica com fallback silencioso para não propagar crashes
        /// </summary>
        public static void Save(BackupRunStatus status)
        {
            lock (SyncRoot)
            {
                try
                {
                    ConfigStore.EnsureDataDirectory();
                    string path = AppConstants.GetStatusPath();
                    string tempPath = path + ".tmp";

                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string json = serializer.Serialize(status);

                    File.WriteAllText(tempPath, json, new UTF8Encoding(false));

                    if (File.Exists(path))
                    {
                        File.Replace(tempPath, path, null);
                    }
                    else
                    {
                        File.Move(tempPath, path);
                    }
                }
                catch
                {
                    // Fallback de proteção contra IO problemático (ex: pendrive locked)
                }
            }
        }
    }
}
