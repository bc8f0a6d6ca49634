using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalmeRo.Common
{
    /// <summary>
    /// Gerenciador de leitura e gravação atômica do arquivo JSON de configurações backup.
    /// Suporta escrita segura (escreve em arquivo temporário e faz move atômico).
    /// Protegido contra corrupção por lock interno em concorrência entre threads.
    /// </summary>
    public static class ConfigStore
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Garante que a pasta de dados de runtime exista no sistema
        /// </summary>
        public static void EnsureDataDirectory()
        {
            string dataDir = AppConstants.GetDataDir();
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
        }

        /// <summary>
        /// Carrega o arquivo config.json do disco. Retorna configuração padrão inicializada se o arquivo não existir.
        /// </summary>
        public static BackupConfig Load()
        {
            lock (SyncRoot)
            {
                EnsureDataDirectory();
                string path = AppConstants.GetConfigPath();

                if (!File.Exists(path))
                {
                    return new BackupConfig();
                }

                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = 10 * 1024 * 1024; // 10MB
                    BackupConfig config = serializer.Deserialize<BackupConfig>(json);

                    if (config == null)
                    {
                        return new BackupConfig();
                    }

                    // Defensivo em subobjetos nulos durante deserialização
                    if (config.Sources == null) config.Sources = new List<BackupSource>();
                    if (config.Destination == null) config.Destination = new DestinationConfig();
                    if (config.Destination.AuthorizedDrive == null) config.Destination.AuthorizedDrive = new AuthorizedDriveInfo();
                    if (config.Tailscale == null) config.Tailscale = new TailscaleConfig();
                    if (config.Options == null) config.Options = new BackupOptions();
                    if (config.Options.ExcludedFolders == null) config.Options.ExcludedFolders = new List<string>();
                    if (config.Options.ExcludedFiles == null) config.Options.ExcludedFiles = new List<string>();
                    if (config.Schedule == null) config.Schedule = new ScheduleConfig();

                    return config;
                }
                catch
                {
                    // Arquivo corrompido ou ilegível: guarda uma cópia antes que um Save o substitua
                    try { File.Copy(path, path + ".bak", true); } catch { }
                    return new BackupConfig();
                }
            }
        }

        /// <summary>
        /// Salva as configurações localmente realizando write atômico em config.json.tmp e Move.
        /// </summary>
        public static void Save(BackupConfig config)
        {
            lock (SyncRoot)
            {
                EnsureDataDirectory();
                string path = AppConstants.GetConfigPath();
                string tempPath = path + ".tmp";

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 10 * 1024 * 1024;
                string json = serializer.Serialize(config);

                // Formata o JSON de forma limpa (indentado)
                string prettyJson = FormatJson(json);

                File.WriteAllText(tempPath, prettyJson, new UTF8Encoding(false));

                // Move atômico
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
        }

        /// <summary>
        /// Formatador determinístico de JSON com indentação simples de dois espaços
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "{}";
            }

            StringBuilder sb = new StringBuilder();
            bool isInside = false;
            int indentation = 0;

            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];

                if (ch == '"' && CountPrecedingBackslashes(json, i) % 2 == 0)
                {
                    isInside = !isInside;
                    sb.Append(ch);
                    continue;
                }

                if (!isInside)
                {
                    if (ch == '{' || ch == '[')
                    {
                        sb.Append(ch);
                        sb.Append(Environment.NewLine);
                        indentation++;
                        sb.Append(' ', indentation * 2);
                    }
                    else if (ch == '}' || ch == ']')
                    {
                        sb.Append(Environment.NewLine);
                        indentation = Math.Max(0, indentation - 1);
                        sb.Append(' ', indentation * 2);
                        sb.Append(ch);
                    }
                    else if (ch == ',')
                    {
                        sb.Append(ch);
                        sb.Append(Environment.NewLine);
                        sb.Append(' ', indentation * 2);
                    }
                    else if (ch == ':')
                    {
                        sb.Append(": ");
                    }
                    else if (!char.IsWhiteSpace(ch))
                    {
                        sb.Append(ch);
                    }
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        private static int CountPrecedingBackslashes(string json, int index)
        {
            int count = 0;
            for (int k = index - 1; k >= 0 && json[k] == '\\'; k--)
            {
                count++;
            }
            return count;
        }
    }
}
