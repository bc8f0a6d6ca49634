/*
 * Lists disks through WMI and matches a stored authorized drive against what is plugged in now.
 * EnumerateDrives reads each Win32_DiskDrive, keeps only USB or external disks unless internal
 * ones are requested, and walks disk to partition to logical disk so that each lettered volume
 * becomes one PhysicalDriveCandidate. Volumes on the operating system's letter are skipped.
 * FindAuthorizedDrive enumerates with internal disks included, then matches by PNPDeviceID first
 * and falls back to a valid physical serial confirmed by volume serial or by model plus size. A
 * candidate is turned into an AuthorizedDriveInfo for storage, and WMI failures give an empty list
 * or null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace DalmeRo.Common
{
    /// <summary>
    /// Representa um disco físico removível/USB candidato detectado no sistema via WMI
    /// </summary>
    public class PhysicalDriveCandidate
    {
        /// <summary>
        /// Comes from the Win32_DiskDrive Index and is 0 when the value is missing or cannot be
        /// parsed.
        /// </summary>
        public int DiskIndex { get; set; }
        public string Model { get; set; }
        public string InterfaceType { get; set; }
        public string MediaType { get; set; }
        public string PNPDeviceID { get; set; }
        public string SerialNumber { get; set; }
        public long DiskSizeBytes { get; set; }
        /// <summary>
        /// Holds the Win32_DiskDrive Status text, replaced by "OK" when WMI returns nothing.
        /// </summary>
        public string SmartStatus { get; set; }

        // Informações da partição/volume lógico montado (pode ser vazio se não estiver formatado)
        public string DriveLetter { get; set; }
        public string VolumeLabel { get; set; }
        public string VolumeSerialNumber { get; set; }
        public string FileSystem { get; set; }
        /// <summary>
        /// Volume totals come from Win32_LogicalDisk, unlike DiskSizeBytes, which is the size of
        /// the whole physical disk.
        /// </summary>
        public long TotalSpaceBytes { get; set; }
        public long FreeSpaceBytes { get; set; }

        /// <summary>
        /// Always false for candidates built by EnumerateDrives, because the system letter is
        /// skipped before a candidate is created.
        /// </summary>
        public bool IsSystemDrive { get; set; }
        public bool IsExternalOrUsb { get; set; }
        /// <summary>
        /// Null when the Win32_Volume query fails or returns no value.
        /// </summary>
        public bool? DirtyBitSet { get; set; }

        /// <summary>
        /// Nulls become empty strings, so the stored record has none. SerialNumber maps to
        /// DiskSerialNumber and DriveLetter to LastKnownDriveLetter.
        /// </summary>
        public AuthorizedDriveInfo ToAuthorizedDriveInfo()
        {
            AuthorizedDriveInfo info = new AuthorizedDriveInfo();
            info.Model = Model ?? "";
            info.PNPDeviceID = PNPDeviceID ?? "";
            info.DiskSerialNumber = SerialNumber ?? "";
            info.VolumeSerialNumber = VolumeSerialNumber ?? "";
            info.VolumeLabel = VolumeLabel ?? "";
            info.DiskSizeBytes = DiskSizeBytes;
            info.LastKnownDriveLetter = DriveLetter ?? "";
            return info;
        }

        public string GetDisplayLabel()
        {
            // Bytes become GiB rounded to one decimal, so 500107862016 bytes gives 465.76, shown
            // as 465.8.
            double totalGb = Math.Round(TotalSpaceBytes / (1024.0 * 1024.0 * 1024.0), 1);
            double freeGb = Math.Round(FreeSpaceBytes / (1024.0 * 1024.0 * 1024.0), 1);
            string lbl = string.IsNullOrEmpty(VolumeLabel) ? "Sem Rótulo" : VolumeLabel;
            // The disk serial is preferred when it is not empty, even an all-zero one. PNPDeviceID
            // is used only when the serial is blank.
            string hwKey = !string.IsNullOrEmpty(SerialNumber) ? SerialNumber : PNPDeviceID;

            return string.Format("{0} ({1}) - {2} | {3}/{4} GB livres | HW: {5}",
                DriveLetter,
                lbl,
                string.IsNullOrEmpty(Model) ? "Disco" : Model,
                freeGb,
                totalGb,
                hwKey);
        }
    }

    /// <summary>
    /// Utilitário para enumerar discos USB/rigid disks via WMI e recuperar chaves de hardware (IDs físicos)
    /// </summary>
    public static class HardwareIdHelper
    {
        /// <summary>
        /// Obtém a letra do drive do sistema operacional (ex: C:)
        /// </summary>
        public static string GetSystemDriveLetter()
        {
            try
            {
                // For a system directory under "C:\" the root is "C:\", and trimming yields "C:".
                // Any failure falls back to "C:".
                string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(root))
                {
                    return root.TrimEnd('\\').ToUpperInvariant();
                }
            }
            catch { }
            return "C:";
        }

        /// <summary>
        /// Enumera discos físicos ligados via interface USB/removíveis e suas partições/volumes montados
        /// </summary>
        public static List<PhysicalDriveCandidate> EnumerateDrives(bool includeInternalNonSystem)
        {
            List<PhysicalDriveCandidate> candidates = new List<PhysicalDriveCandidate>();
            // Computed once and compared with every logical disk DeviceID below.
            string sysDrive = GetSystemDriveLetter();

            try
            {
                // Consulta discos físicos
                string diskQuery = "SELECT Index, DeviceID, Model, InterfaceType, MediaType, PNPDeviceID, SerialNumber, Size, Status FROM Win32_DiskDrive";
                using (ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher(diskQuery))
                using (ManagementObjectCollection disks = diskSearcher.Get())
                {
                    foreach (ManagementObject diskObj in disks)
                    {
                        try
                        {
                            // The Safe helpers turn missing properties into "" or 0, so the string
                            // calls below cannot hit null.
                            string model = SafeStr(diskObj["Model"]);
                            string interfaceType = SafeStr(diskObj["InterfaceType"]);
                            string mediaType = SafeStr(diskObj["MediaType"]);
                            string pnpId = SafeStr(diskObj["PNPDeviceID"]);
                            string serialNum = SafeStr(diskObj["SerialNumber"]);
                            string statusStr = SafeStr(diskObj["Status"]);
                            long size = SafeLong(diskObj["Size"]);
                            int diskIndex = SafeInt(diskObj["Index"]);

                            // Any one signal is enough. A disk whose interface reads as SCSI still
                            // counts when its PNPDeviceID starts with "USB", and so does one whose
                            // MediaType contains "External".
                            bool isUsb = interfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase)
                                || pnpId.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                                || mediaType.IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0;

                            // Se não incluímos discos internos, só prosseguimos para discos externos / USB
                            if (!includeInternalNonSystem && !isUsb)
                            {
                                continue;
                            }

                            // Enumera partições deste disco para descobrir letras de unidades montadas
                            using (ManagementObjectCollection partitions = diskObj.GetRelated("Win32_DiskPartition"))
                            {
                                // A disk with several lettered partitions yields one candidate per
                                // volume, each repeating the disk-level fields.
                                // FindAuthorizedDrive relies on this when it gets several PNP
                                // matches.
                                foreach (ManagementObject partObj in partitions)
                                {
                                    // Each WMI object is disposed as soon as its values are read.
                                    using (partObj)
                                    using (ManagementObjectCollection logicalDisks = partObj.GetRelated("Win32_LogicalDisk"))
                                    {
                                        foreach (ManagementObject logicalObj in logicalDisks)
                                        {
                                            using (logicalObj)
                                            {
                                                string driveLetter = SafeStr(logicalObj["DeviceID"]).ToUpperInvariant();
                                                if (string.IsNullOrEmpty(driveLetter))
                                                {
                                                    // A logical disk without a DeviceID has no letter to
                                                    // offer, so it is not listed.
                                                    continue;
                                                }

                                                bool isSystem = driveLetter.Equals(sysDrive, StringComparison.OrdinalIgnoreCase);

                                                // Nunca incluímos a unidade de SO
                                                if (isSystem)
                                                {
                                                    // Only the letter is compared. Other volumes on the
                                                    // same physical disk as the OS are still listed when
                                                    // internal disks are included.
                                                    continue;
                                                }

                                                PhysicalDriveCandidate candidate = new PhysicalDriveCandidate();
                                                candidate.DiskIndex = diskIndex;
                                                candidate.Model = model;
                                                candidate.InterfaceType = interfaceType;
                                                candidate.MediaType = mediaType;
                                                candidate.PNPDeviceID = pnpId;
                                                candidate.SerialNumber = serialNum;
                                                candidate.DiskSizeBytes = size;
                                                candidate.SmartStatus = string.IsNullOrEmpty(statusStr) ? "OK" : statusStr;

                                                candidate.DriveLetter = driveLetter;
                                                candidate.VolumeLabel = SafeStr(logicalObj["VolumeName"]);
                                                candidate.VolumeSerialNumber = SafeStr(logicalObj["VolumeSerialNumber"]);
                                                candidate.FileSystem = SafeStr(logicalObj["FileSystem"]);
                                                candidate.TotalSpaceBytes = SafeLong(logicalObj["Size"]);
                                                candidate.FreeSpaceBytes = SafeLong(logicalObj["FreeSpace"]);
                                                candidate.IsSystemDrive = isSystem;
                                                candidate.IsExternalOrUsb = isUsb;
                                                // Runs a separate Win32_Volume query for each volume
                                                // found.
                                                candidate.DirtyBitSet = GetDirtyBit(driveLetter);

                                                candidates.Add(candidate);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { /* falha do WMI neste disco: segue para os demais */ }
                        finally { diskObj.Dispose(); }
                    }
                }
            }
            catch { }

            // Empty when the disk query fails as a whole.
            return candidates;
        }

        /// <summary>
        /// Procura uma unidade física autorizada físicamente conectada no sistema pelo PNPDeviceID e Serial
        /// </summary>
        public static PhysicalDriveCandidate FindAuthorizedDrive(AuthorizedDriveInfo auth)
        {
            // Without a PNPDeviceID or a disk serial there is nothing to match on.
            if (auth == null || !auth.HasValidHardwareId())
            {
                return null;
            }

            // Internal disks are included, so an authorized drive that does not report as USB is
            // still found.
            List<PhysicalDriveCandidate> candidates = EnumerateDrives(true);
            string reqPnp = (auth.PNPDeviceID ?? "").Trim();
            string reqSerial = (auth.DiskSerialNumber ?? "").Trim();
            string reqVol = (auth.VolumeSerialNumber ?? "").Trim();
            string reqModel = (auth.Model ?? "").Trim();

            // Passo 1: Match forte por PNPDeviceID
            if (!string.IsNullOrEmpty(reqPnp))
            {
                List<PhysicalDriveCandidate> pnpMatches = new List<PhysicalDriveCandidate>();
                foreach (PhysicalDriveCandidate c in candidates)
                {
                    if (string.Equals((c.PNPDeviceID ?? "").Trim(), reqPnp, StringComparison.OrdinalIgnoreCase))
                    {
                        pnpMatches.Add(c);
                    }
                }

                // With exactly one PNP match and valid serials on both sides, the serials must be
                // equal. On a mismatch nothing is returned here, and control moves on to the
                // serial search in step 2.
                if (pnpMatches.Count == 1)
                {
                    PhysicalDriveCandidate p = pnpMatches[0];
                    // Se o serial requerido é válido e o candidato tem serial válido, exige match idêntico
                    if (IsValidPhysicalSerial(reqSerial) && IsValidPhysicalSerial(p.SerialNumber))
                    {
                        if (string.Equals(reqSerial, p.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            return p;
                        }
                    }
                    else
                    {
                        // Serials ausentes ou inválidos (ex: 000...), aceita o match 100% estrutural do PNPDeviceID
                        return p;
                    }
                }
                else if (pnpMatches.Count > 1)
                {
                    // Múltiplas partições do mesmo disco, procura por volume serial específico
                    foreach (PhysicalDriveCandidate p in pnpMatches)
                    {
                        // Several matches mean several volumes of one disk, and the stored volume
                        // serial picks among them.
                        if (!string.IsNullOrEmpty(reqVol) && string.Equals((p.VolumeSerialNumber ?? "").Trim(), reqVol, StringComparison.OrdinalIgnoreCase))
                        {
                            return p;
                        }
                    }
                    // With no volume serial match, the first volume in WMI enumeration order is
                    // returned.
                    return pnpMatches[0];
                }
            }

            // Passo 2: Match por Serial Físico válido se PNP falhou
            if (IsValidPhysicalSerial(reqSerial))
            {
                // Reached when no PNPDeviceID is stored, when none matched, or when the single PNP
                // match had a different serial.
                foreach (PhysicalDriveCandidate c in candidates)
                {
                    if (string.Equals((c.SerialNumber ?? "").Trim(), reqSerial, StringComparison.OrdinalIgnoreCase))
                    {
                        // É o mesmo disco físico. Se também bate o VolumeSerial, ou o Modelo com o tamanho, é match 100%
                        bool volMatch = !string.IsNullOrEmpty(reqVol) && string.Equals((c.VolumeSerialNumber ?? "").Trim(), reqVol, StringComparison.OrdinalIgnoreCase);
                        bool modelMatch = !string.IsNullOrEmpty(reqModel) && string.Equals((c.Model ?? "").Trim(), reqModel, StringComparison.OrdinalIgnoreCase);
                        // A stored size of 0 or less is treated as unknown, so it does not block a
                        // match.
                        bool sizeMatch = auth.DiskSizeBytes <= 0 || c.DiskSizeBytes == auth.DiskSizeBytes;

                        // An equal serial alone is not enough. It must also match the volume
                        // serial, or both the model and the size.
                        if (volMatch || (modelMatch && sizeMatch))
                        {
                            return c;
                        }
                    }
                }
            }

            // Null means no connected volume satisfied either step.
            return null;
        }

        /// <summary>
        /// Verifica se um número de série físico é completamente válido (não é todo zeros ou placeholder)
        /// </summary>
        public static bool IsValidPhysicalSerial(string serial)
        {
            // Examples: "000" fails on length, "0000-0000" fails because it has only zeros and
            // separators, and "00A0" passes.
            if (string.IsNullOrEmpty(serial))
            {
                return false;
            }

            string s = serial.Trim();
            // Shorter serials are rejected before their characters are checked.
            if (s.Length < 4) // Serials reais geralmente têm 8+ caracteres, mas 4 é mínimo de validade física
            {
                return false;
            }

            // Checa se tem algum caractere relevante além de zeros e separadores
            foreach (char c in s)
            {
                // The first character that is not '0', '-' or '_' makes the serial valid.
                if (c != '0' && c != '-' && c != '_')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Obtém o estado do dirty bit do volume NTFS
        /// </summary>
        public static bool? GetDirtyBit(string driveLetter)
        {
            try
            {
                // "E:\" and "e:" both become "E:", which is the form Win32_Volume uses for
                // DriveLetter.
                string letter = (driveLetter ?? "").TrimEnd('\\').ToUpperInvariant();
                if (string.IsNullOrEmpty(letter))
                {
                    return null;
                }

                // Backslashes and single quotes are escaped so the letter sits safely inside the
                // quoted WQL literal.
                string escapedLetter = letter.Replace("\\", "\\\\").Replace("'", "\\'");
                string query = string.Format("SELECT DirtyBitSet FROM Win32_Volume WHERE DriveLetter = '{0}'", escapedLetter);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection volumes = searcher.Get())
                {
                    foreach (ManagementObject mo in volumes)
                    {
                        using (mo)
                        {
                            // The first volume that reports a value decides the result.
                            if (mo["DirtyBitSet"] != null)
                            {
                                return Convert.ToBoolean(mo["DirtyBitSet"]);
                            }
                        }
                    }
                }
            }
            catch { }
            // Null when no volume matched, the value was absent, or the query threw.
            return null;
        }

        /// <summary>
        /// WMI values are parsed from their string form. Anything unparseable, or out of range for
        /// long or int, gives 0.
        /// </summary>
        private static string SafeStr(object obj) { return obj != null ? obj.ToString().Trim() : ""; }
        private static long SafeLong(object obj) { if (obj == null) return 0; long v; return long.TryParse(obj.ToString(), out v) ? v : 0; }
        private static int SafeInt(object obj) { if (obj == null) return 0; int v; return int.TryParse(obj.ToString(), out v) ? v : 0; }
    }
}
