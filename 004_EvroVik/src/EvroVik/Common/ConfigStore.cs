/*
 * Persists the backup configuration and run status as JSON in the data directory, encrypts stored
 * secrets with machine-scoped DPAPI, and appends timestamped log lines. ConfigStore and
 * StatusStore each guard their reads and writes with a private lock. Each writes to a temporary
 * file that then replaces the target, so a reader does not see a half-written file. Both return
 * default objects when a file is missing or unreadable instead of throwing. The logger writes each
 * line to the local log and, when a mirror path is set and its folder exists, to that copy as
 * well.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalmeRo.Common
{
    /// <summary>
    /// Wraps DPAPI with LocalMachine scope, so a process under any account on this machine can
    /// decrypt the values, but ciphertext copied to another machine cannot be decrypted.
    /// </summary>
    public static class SecretCrypto
    {
        // Entropy salt for DPAPI
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRINENO_Backup_Total_DPAPI_v1_Salt_2026");

        /// <summary>
        /// Null or empty input and any encryption failure both yield an empty string, so a caller
        /// cannot tell a blank secret from a failed protect.
        /// </summary>
        public static string ProtectString(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] cipherBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(cipherBytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Invalid Base64, different entropy and data protected on another machine are all
        /// swallowed and give an empty string instead of an exception.
        /// </summary>
        public static string UnprotectString(string encryptedBase64)
        {
            if (string.IsNullOrEmpty(encryptedBase64)) return "";
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(encryptedBase64);
                byte[] plainBytes = ProtectedData.Unprotect(cipherBytes, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return "";
            }
        }
    }

    public static class ConfigStore
    {
        /// <summary>
        /// The lock orders only calls made inside one process. Separate processes that share the
        /// data directory are not coordinated by it.
        /// </summary>
        private static readonly object SyncRoot = new object();

        public static void EnsureDataDirectory()
        {
            string dir = AppConstants.GetDataDir();
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// A missing file gives a fresh default config with Configured false. After a successful
        /// parse, every nested object or list that the JSON left out or set to null is replaced
        /// with a default, so callers can dereference them without checks.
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
                    // Raises the serializer limit to 10 * 1024 * 1024 = 10485760 characters, so
                    // configs with many sources or exclusions still parse.
                    serializer.MaxJsonLength = 10 * 1024 * 1024;
                    var config = serializer.Deserialize<BackupConfig>(json);

                    if (config == null) return new BackupConfig();

                    // Ensure sub-objects are not null(in case of partial schema upgrades)
                    if (config.Sources == null) config.Sources = new System.Collections.Generic.List<BackupSource>();
                    if (config.Destination == null) config.Destination = new DestinationConfig();
                    if (config.Destination.AuthorizedDrive == null) config.Destination.AuthorizedDrive = new AuthorizedDriveInfo();
                    if (config.Tailscale == null) config.Tailscale = new TailscaleConfig();
                    if (config.Options == null) config.Options = new BackupOptions();
                    if (config.Options.ExcludedFolders == null) config.Options.ExcludedFolders = new System.Collections.Generic.List<string>();
                    if (config.Options.ExcludedFiles == null) config.Options.ExcludedFiles = new System.Collections.Generic.List<string>();
                    if (config.Schedule == null) config.Schedule = new ScheduleConfig();

                    return config;
                }
                catch
                {
                    // If corrupted, keep a copy (a later Save replaces the file), then return default config to avoid crash and allow reconfig
                    try { File.Copy(path, path + ".bak", true); } catch { }
                    return new BackupConfig();
                }
            }
        }

        /// <summary>
        /// Writes config.json.tmp first and then swaps it in. Unlike StatusStore.Save,
        /// serialization and IO exceptions propagate to the caller.
        /// </summary>
        public static void Save(BackupConfig config)
        {
            lock (SyncRoot)
            {
                EnsureDataDirectory();
                string path = AppConstants.GetConfigPath();
                string temp = path + ".tmp";

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 10 * 1024 * 1024;
                string json = serializer.Serialize(config);

                // Basic JSON pretty printer to keep config readable by humans
                json = FormatJson(json);

                File.WriteAllText(temp, json, new UTF8Encoding(false)); // UTF8 without BOM
                if (File.Exists(path))
                {
                    // File.Replace needs the target to already exist, which is why the first save
                    // uses File.Move instead. Passing null as the backup path discards the
                    // previous content.
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
        }

        /// <summary>
        /// Indents in a single pass. It tracks whether the cursor is inside a string literal and,
        /// outside strings, breaks lines after { [ and commas and before } ], adds a space after
        /// colons, and drops existing whitespace. Each nesting level adds two spaces. For example,
        /// {"a":[1,2]} becomes the lines {, two spaces then "a": [, four spaces then 1, and 2, two
        /// spaces then ], and finally }.
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return "{}";
            StringBuilder sb = new StringBuilder();
            bool inQuotes = false;
            int indentCount = 0;
            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];
                int backslashes = 0;
                while (backslashes < i && json[i - 1 - backslashes] == '\\') backslashes++;
                if (ch == '"' && backslashes % 2 == 0)
                {
                    inQuotes = !inQuotes;
                    sb.Append(ch);
                    continue;
                }
                if (inQuotes)
                {
                    sb.Append(ch);
                    continue;
                }

                if (ch == '{' || ch == '[')
                {
                    sb.Append(ch);
                    sb.Append(Environment.NewLine);
                    indentCount++;
                    sb.Append(' ', indentCount * 2);
                }
                else if (ch == '}' || ch == ']')
                {
                    sb.Append(Environment.NewLine);
                    // Math.Max keeps the indent at zero even if closing brackets outnumber opening
                    // ones.
                    indentCount = Math.Max(0, indentCount - 1);
                    sb.Append(' ', indentCount * 2);
                    sb.Append(ch);
                }
                else if (ch == ',')
                {
                    sb.Append(ch);
                    sb.Append(Environment.NewLine);
                    sb.Append(' ', indentCount * 2);
                }
                else if (ch == ':')
                {
                    sb.Append(ch);
                    sb.Append(' ');
                }
                else
                {
                    // Whitespace outside strings is dropped, so formatting already indented JSON
                    // does not stack extra spaces.
                    if (!char.IsWhiteSpace(ch))
                    {
                        sb.Append(ch);
                    }
                }
            }
            return sb.ToString();
        }
    }

    public static class StatusStore
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Unlike ConfigStore.Load, this does not create the data directory and keeps the
        /// serializer's default length limit. A missing file, an unreadable file and a null result
        /// all yield a fresh status that shows no run.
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
                    var status = serializer.Deserialize<BackupRunStatus>(json);
                    return status ?? new BackupRunStatus();
                }
                catch
                {
                    return new BackupRunStatus();
                }
            }
        }

        /// <summary>
        /// Uses the same temp-then-replace sequence as ConfigStore.Save. Every failure, including
        /// an unreachable directory, is ignored, so this method never throws to its caller.
        /// </summary>
        public static void Save(BackupRunStatus status)
        {
            lock (SyncRoot)
            {
                try
                {
                    ConfigStore.EnsureDataDirectory();
                    string path = AppConstants.GetStatusPath();
                    string temp = path + ".tmp";
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string json = serializer.Serialize(status);
                    File.WriteAllText(temp, json, new UTF8Encoding(false));
                    if (File.Exists(path))
                    {
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                }
                catch
                {
                    // Ignore save failures, non-critical
                }
            }
        }
    }

    public static class BackupLogger
    {
        private static readonly object LogLock = new object();
        private static string _mirrorLogPath = null;

        /// <summary>
        /// Passing null or empty turns mirroring off. The path is set under the same lock that
        /// Write holds, so a change never takes effect partway through a line.
        /// </summary>
        public static void SetMirrorLogPath(string path)
        {
            lock (LogLock)
            {
                _mirrorLogPath = path;
            }
        }

        /// <summary>
        /// Lines take the form [yyyy-MM-dd HH:mm:ss] [LEVEL] message in local time. Each
        /// destination is tried on its own and its failures are swallowed, so logging never throws.
        /// </summary>
        public static void Write(string message, string level = "INFO")
        {
            lock (LogLock)
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string line = string.Format("[{0}] [{1}] {2}", timestamp, level, message);

                // 1. Local ProgramData Log
                try
                {
                    ConfigStore.EnsureDataDirectory();
                    File.AppendAllText(AppConstants.GetLogPath(), line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }

                // 2. Mirrored Log (if available/connected)
                if (!string.IsNullOrEmpty(_mirrorLogPath))
                {
                    try
                    {
                        string mirrorDir = Path.GetDirectoryName(_mirrorLogPath);
                        // The existence check skips the mirror quietly when its folder is not
                        // reachable. The file itself is created on the first append.
                        if (!string.IsNullOrEmpty(mirrorDir) && Directory.Exists(mirrorDir))
                        {
                            File.AppendAllText(_mirrorLogPath, line + Environment.NewLine, Encoding.UTF8);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Divides by 1024 at each step and uses the first unit whose value is below 1024, with one
        /// decimal for KB and MB and two for GB and TB. Negative input is treated as 0. For
        /// example, 1536 gives 1.5 KB and 5368709120 gives 5.00 GB. The decimal separator follows
        /// the current culture.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 0) bytes = 0;
            if (bytes < 1024) return string.Format("{0} B", bytes);
            double kb = bytes / 1024.0;
            if (kb < 1024.0) return string.Format("{0:F1} KB", kb);
            double mb = kb / 1024.0;
            if (mb < 1024.0) return string.Format("{0:F1} MB", mb);
            double gb = mb / 1024.0;
            if (gb < 1024.0) return string.Format("{0:F2} GB", gb);
            double tb = gb / 1024.0;
            return string.Format("{0:F2} TB", tb);
        }

        /// <summary>
        /// Turns a source path into a single folder name. It strips leading backslashes and
        /// trailing backslashes or colons, turns invalid file-name characters and \ / : $ into
        /// underscores, collapses runs of underscores and trims them from the ends. An empty result
        /// becomes "Backup". For example, \\server\share$\ becomes server\share$, then
        /// server_share_, then server_share. C:\ gives C.
        /// </summary>
        public static string SanitizeFolderName(string input)
        {
            if (string.IsNullOrEmpty(input)) return "Backup";
            // Remove leading backslashes (UNC indicators)
            string temp = input.Trim();
            while (temp.StartsWith("\\")) temp = temp.TrimStart('\\');

            // Remove trailing slashes and drive colons
            temp = temp.TrimEnd('\\', ':');

            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                temp = temp.Replace(c, '_');
            }
            // Replace all slashes and colons for clean folder destinations
            temp = temp.Replace('\\', '_').Replace('/', '_').Replace(':', '_').Replace('$', '_');

            // Remove double underscores or excessive underscores
            while (temp.Contains("__")) temp = temp.Replace("__", "_");
            temp = temp.Trim('_');

            return string.IsNullOrEmpty(temp) ? "Backup" : temp;
        }
    }
}
