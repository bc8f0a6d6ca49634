// STAND-IN: System.Management (WMI) para Mono/Linux. Não é o assembly da Microsoft: é um substituto
// sem nome forte, versão 4.0.0.0, que o Mono carrega no lugar do seu (que lança NotImplementedException)
// quando está numa pasta do MONO_PATH. Declara só os tipos e membros que os programas usam e responde
// às consultas do código com dados reais deste host:
//  - discos (Win32_DiskDrive -> Win32_DiskPartition -> Win32_LogicalDisk, Win32_Volume): um por linha do
//    arquivo em WMI_STUB_DISKS, "DeviceID|Model|InterfaceType|PNPDeviceID|SerialNumber|VolumeName|
//    VolumeSerialNumber|FileSystem|Status|DirtyBitSet" (# comenta); o dispositivo USB é o que não há aqui.
//    A raiz "E:\" do código é, neste host, a pasta "E:\" do diretório de trabalho; tamanhos e espaço livre
//    são os do sistema de arquivos que a contém;
//  - Win32_OperatingSystem: LastBootUpTime real (/proc/stat), ProductType 1 (estação de trabalho);
//  - Win32_Process WHERE ParentProcessId = N: os filhos reais de N (/proc);
//  - ManagementScope remoto: Connect falha, não há WMI remoto neste host.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property name the object does not hold gives null in this stub, unlike
            // System.Management, where the indexer throws a ManagementException for an unknown
            // property.
            get { object v; return Properties.TryGetValue(propertyName, out v) ? v : null; }
        }

        /// <summary>
        /// Empty here, whereas the real Dispose releases the underlying WMI object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal readonly Dictionary<string, List<ManagementObject>> Related = new Dictionary<string, List<ManagementObject>>(StringComparer.OrdinalIgnoreCase);

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            List<ManagementObject> list;
            // Only returns the lists LocalHost prebuilt for that class name, or an empty
            // collection; the real GetRelated runs an associators query against WMI.
            return new ManagementObjectCollection(Related.TryGetValue(relatedClass, out list) ? list : new List<ManagementObject>());
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> items) { this.items = items; }
            public bool MoveNext() { return ++index < items.Count; }
            public ManagementBaseObject Current { get { return items[index]; } }
            public void Dispose() { }
        }
    }

    public class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ConnectionOptions : ManagementOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        private readonly string path;

        public ManagementScope(string path, ConnectionOptions options) { this.path = path; }

        public void Connect()
        {
            // Always throws InvalidOperationException in this stub; the real Connect attempts the
            // connection to the given namespace.
            throw new InvalidOperationException("Sem WMI remoto neste host (stand-in de System.Management): " + path);
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;
        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            // Connects already in the constructor, so a remote scope fails here; the real searcher
            // only connects its scope when Get runs.
            scope.Connect();
            this.query = query.QueryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the class after FROM and one trailing "name = value" test are read, matched
            // ignoring case. Other classes throw NotSupportedException and any other WQL, such as
            // AND, OR or a column list, is not applied, unlike real WMI.
            Match from = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            List<ManagementObject> all;
            switch (from.Groups[1].Value.ToUpperInvariant())
            {
                case "WIN32_DISKDRIVE": all = LocalHost.DiskDrives(); break;
                case "WIN32_VOLUME": all = LocalHost.Volumes(); break;
                case "WIN32_OPERATINGSYSTEM": all = new List<ManagementObject> { LocalHost.OperatingSystem() }; break;
                case "WIN32_PROCESS": all = LocalHost.Processes(); break;
                default: throw new NotSupportedException("Consulta WMI não suportada pelo stand-in: " + query);
            }

            Match where = Regex.Match(query, @"\bWHERE\s+(\w+)\s*=\s*'?([^']*?)'?\s*$", RegexOptions.IgnoreCase);
            if (!where.Success) return new ManagementObjectCollection(all);
            string value = where.Groups[2].Value.Replace("\\\\", "\\").Replace("\\'", "'");
            return new ManagementObjectCollection(all.FindAll(o =>
                o[where.Groups[1].Value] != null && string.Equals(o[where.Groups[1].Value].ToString(), value, StringComparison.OrdinalIgnoreCase)));
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Lê o formato DMTF do WMI: yyyyMMddHHmmss.ffffff seguido do fuso em minutos (+mmm / -mmm).</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }

        internal static string ToDmtf(DateTime time)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes;
            return time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }
    }

    /// <summary>Os dados deste host que as classes WMI consultadas devolvem.</summary>
    internal static class LocalHost
    {
        private static List<string[]> ReadDisks()
        {
            List<string[]> disks = new List<string[]>();
            string file = Environment.GetEnvironmentVariable("WMI_STUB_DISKS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return disks;
            foreach (string line in File.ReadAllLines(file))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                string[] f = t.Split('|');
                if (f.Length >= 10) disks.Add(f);
            }
            return disks;
        }

        /// <summary>Tamanho e espaço livre do sistema de arquivos que contém a pasta da unidade (ex.: "E:\" no diretório de trabalho).</summary>
        private static void Space(string deviceId, out ulong size, out ulong free)
        {
            string folder = Path.GetFullPath(deviceId + "\\");
            DriveInfo best = null;
            int bestLength = -1;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                string root = d.RootDirectory.FullName.TrimEnd('/');
                if ((folder == root || folder.StartsWith(root + "/", StringComparison.Ordinal)) && root.Length > bestLength)
                {
                    best = d;
                    bestLength = root.Length;
                }
            }
            size = best != null ? (ulong)best.TotalSize : 0;
            free = best != null ? (ulong)best.AvailableFreeSpace : 0;
        }

        private static ManagementObject New(params object[] nameValues)
        {
            ManagementObject o = new ManagementObject();
            for (int i = 0; i < nameValues.Length; i += 2) o.Properties[(string)nameValues[i]] = nameValues[i + 1];
            return o;
        }

        internal static List<ManagementObject> DiskDrives()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            List<string[]> disks = ReadDisks();
            for (int i = 0; i < disks.Count; i++)
            {
                string[] f = disks[i];
                ulong size, free;
                Space(f[0], out size, out free);
                bool usb = f[2].Equals("USB", StringComparison.OrdinalIgnoreCase);
                ManagementObject disk = New("Index", (uint)i, "DeviceID", @"\\.\PHYSICALDRIVE" + i, "Model", f[1], "InterfaceType", f[2],
                    "MediaType", usb ? "External hard disk media" : "Fixed hard disk media", "PNPDeviceID", f[3], "SerialNumber", f[4],
                    "Size", size, "Status", f[8]);
                ManagementObject partition = New("DeviceID", "Disk #" + i + ", Partition #0", "Size", size);
                ManagementObject logical = New("DeviceID", f[0], "VolumeName", f[5], "VolumeSerialNumber", f[6], "FileSystem", f[7], "Size", size, "FreeSpace", free);
                partition.Related["Win32_LogicalDisk"] = new List<ManagementObject> { logical };
                disk.Related["Win32_DiskPartition"] = new List<ManagementObject> { partition };
                list.Add(disk);
            }
            return list;
        }

        internal static List<ManagementObject> Volumes()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (string[] f in ReadDisks())
            {
                ulong size, free;
                Space(f[0], out size, out free);
                list.Add(New("DriveLetter", f[0], "Capacity", size, "FreeSpace", free, "DirtyBitSet", bool.Parse(f[9])));
            }
            return list;
        }

        internal static ManagementObject OperatingSystem()
        {
            DateTime boot = DateTime.Now;
            foreach (string line in File.ReadAllLines("/proc/stat"))
                if (line.StartsWith("btime "))
                    boot = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(line.Substring(6).Trim())).ToLocalTime();
            return New("LastBootUpTime", ManagementDateTimeConverter.ToDmtf(boot), "ProductType", 1u);
        }

        internal static List<ManagementObject> Processes()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    // /proc/<pid>/stat: "pid (comm) state ppid ..."; comm pode conter espaços
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    string[] rest = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    list.Add(New("ProcessId", pid, "ParentProcessId", uint.Parse(rest[1])));
                }
                catch (IOException) { }
            }
            return list;
        }
    }
}
