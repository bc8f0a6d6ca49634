/*
 * Lists disk volumes through WMI and finds a previously authorized backup disk again by its
 * hardware identity rather than its drive letter. EnumerateDrives walks each Win32_DiskDrive to
 * its partitions and their logical disks, producing one candidate per lettered volume and leaving
 * out the system volume. FindAuthorizedDrive enumerates again and matches the stored PNP ID, disk
 * serial, volume serial, model and size against those candidates. WMI failures never escape these
 * methods; they produce fewer candidates, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace DalmeRo.Common
{
    /// <summary>
    /// Describes one lettered volume on one physical disk. Disk-level fields are repeated for each
    /// volume of the same disk, so several candidates can share a serial or PNP ID while differing
    /// in drive letter and volume serial.
    /// </summary>
    public class PhysicalDriveCandidate
    {
        public int DiskIndex { get; set; }
        public string Model { get; set; }
        public string InterfaceType { get; set; }
        public string MediaType { get; set; }
        public string PNPDeviceID { get; set; }
        public string SerialNumber { get; set; }
        public long DiskSizeBytes { get; set; }
        public string SmartStatus { get; set; }

        // Volume Data
        public string DriveLetter { get; set; }
        public string VolumeLabel { get; set; }
        public string VolumeSerialNumber { get; set; }
        public string FileSystem { get; set; }
        public long TotalSpaceBytes { get; set; }
        public long FreeSpaceBytes { get; set; }

        /// <summary>
        /// Always false in candidates built by EnumerateDrives, because the system volume is
        /// skipped before a candidate is created.
        /// </summary>
        public bool IsSystemDrive { get; set; }
        public bool IsExternalOrUsb { get; set; }
        
        // 3. Volume Dirty Bit health status
        public bool? DirtyBitSet { get; set; }

        /// <summary>
        /// Copies the identity fields, the disk size and the drive letter, turning nulls into empty
        /// strings. Space figures, health status and the dirty bit are not kept.
        /// </summary>
        public AuthorizedDriveInfo ToAuthorizedDriveInfo()
        {
            return new AuthorizedDriveInfo
            {
                Model = this.Model ?? "",
                PNPDeviceID = this.PNPDeviceID ?? "",
                DiskSerialNumber = this.SerialNumber ?? "",
                VolumeSerialNumber = this.VolumeSerialNumber ?? "",
                VolumeLabel = this.VolumeLabel ?? "",
                DiskSizeBytes = this.DiskSizeBytes,
                LastKnownDriveLetter = this.DriveLetter ?? ""
            };
        }

        /// <summary>
        /// Sizes are binary gigabytes rounded to one decimal, so 500107862016 total bytes shows as
        /// 465.8. The hardware tag prefers the disk serial and falls back to the PNP ID.
        /// </summary>
        public string GetDisplayLabel()
        {
            double totalGb = Math.Round(this.TotalSpaceBytes / (1024.0 * 1024.0 * 1024.0), 1);
            double freeGb = Math.Round(this.FreeSpaceBytes / (1024.0 * 1024.0 * 1024.0), 1);
            string lbl = string.IsNullOrEmpty(this.VolumeLabel) ? "Sem Rótulo" : this.VolumeLabel;
            
            // 3. Show stable tags (Serial if available, else PNP ID)
            string displayTag = !string.IsNullOrEmpty(this.SerialNumber) ? this.SerialNumber : this.PNPDeviceID;
            
            return string.Format("{0} ({1}) - {2} | {3}/{4} GB livres | HW: {5}",
                this.DriveLetter,
                lbl,
                string.IsNullOrEmpty(this.Model) ? "Disco" : this.Model,
                freeGb,
                totalGb,
                displayTag);
        }
    }

    public static class HardwareIdHelper
    {
        /// <summary>
        /// Takes the root of the Windows system directory, so C:\Windows\system32 gives C:\ and
        /// then C:, the same uppercase form as a Win32_LogicalDisk DeviceID. Any failure falls back
        /// to C:.
        /// </summary>
        public static string GetSystemDriveLetter()
        {
            try
            {
                string sr = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (!string.IsNullOrEmpty(sr)) return sr.TrimEnd('\\').ToUpperInvariant();
            }
            catch { }
            return "C:";
        }

        /// <summary>
        /// 1. Enumeração de TODOS os discos físicos e partições
        /// </summary>
        public static List<PhysicalDriveCandidate> EnumerateDrives(bool includeInternalNonSystem)
        {
            // With includeInternalNonSystem false, only disks flagged as USB or external are
            // walked; with true, every disk is walked. In both cases the system volume and any
            // volume without a letter are dropped.
            List<PhysicalDriveCandidate> candidates = new List<PhysicalDriveCandidate>();
            string sysDrive = GetSystemDriveLetter();

            try
            {
                string wmiQuery = "SELECT Index, DeviceID, Model, InterfaceType, MediaType, PNPDeviceID, SerialNumber, Size, Status FROM Win32_DiskDrive";
                using (ManagementObjectSearcher diskSearcher = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection disks = diskSearcher.Get())
                {
                    foreach (ManagementObject diskObj in disks)
                    {
                        try
                        {
                            string deviceID = SafeStr(diskObj["DeviceID"]);
                            string model = SafeStr(diskObj["Model"]);
                            string interfaceType = SafeStr(diskObj["InterfaceType"]);
                            string mediaType = SafeStr(diskObj["MediaType"]);
                            string pnp = SafeStr(diskObj["PNPDeviceID"]);
                            string serial = SafeStr(diskObj["SerialNumber"]);
                            string status = SafeStr(diskObj["Status"]);
                            long diskSize = SafeLong(diskObj["Size"]);
                            int diskIndex = SafeInt(diskObj["Index"]);

                            // Any one of the three signals is enough: a USB interface type, a PNP
                            // ID starting with USB, or a media type containing External.
                            bool isUsb = interfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase) ||
                                         pnp.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ||
                                         mediaType.IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0;

                            if (!includeInternalNonSystem && !isUsb)
                            {
                                continue;
                            }

                            // È possível que um disco físico tenha múltiplas partições/volumes
                            foreach (ManagementObject partition in diskObj.GetRelated("Win32_DiskPartition"))
                            {
                                // The try/finally blocks dispose each partition and logical disk
                                // object even when a volume is skipped with continue.
                                try
                                {
                                    foreach (ManagementObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                                    {
                                        try
                                        {
                                            // A logical disk DeviceID has the form E:, the same
                                            // form GetSystemDriveLetter returns, so matching the
                                            // system volume is a case-insensitive string
                                            // comparison.
                                            string driveLetter = SafeStr(logicalDisk["DeviceID"]).ToUpperInvariant();
                                            if (string.IsNullOrEmpty(driveLetter)) continue;

                                            // Skip system C: always
                                            bool isSys = driveLetter.Equals(sysDrive, StringComparison.OrdinalIgnoreCase);
                                            if (isSys) continue;

                                            // Each volume runs an extra Win32_Volume query through
                                            // GetDirtyBit, so enumeration time grows with the
                                            // number of volumes. An empty disk Status is recorded
                                            // as OK.
                                            var candidate = new PhysicalDriveCandidate
                                            {
                                                DiskIndex = diskIndex,
                                                Model = model,
                                                InterfaceType = interfaceType,
                                                MediaType = mediaType,
                                                PNPDeviceID = pnp,
                                                SerialNumber = serial,
                                                DiskSizeBytes = diskSize,
                                                SmartStatus = string.IsNullOrEmpty(status) ? "OK" : status,
                                                DriveLetter = driveLetter,
                                                VolumeLabel = SafeStr(logicalDisk["VolumeName"]),
                                                VolumeSerialNumber = SafeStr(logicalDisk["VolumeSerialNumber"]),
                                                FileSystem = SafeStr(logicalDisk["FileSystem"]),
                                                TotalSpaceBytes = SafeLong(logicalDisk["Size"]),
                                                FreeSpaceBytes = SafeLong(logicalDisk["FreeSpace"]),
                                                IsSystemDrive = isSys,
                                                IsExternalOrUsb = isUsb,
                                                DirtyBitSet = GetDirtyBit(driveLetter)
                                            };
                                            candidates.Add(candidate);
                                        }
                                        finally { logicalDisk.Dispose(); }
                                    }
                                }
                                finally { partition.Dispose(); }
                            }
                        }
                        catch { /* falha do WMI neste disco: segue para os demais */ }
                        finally { diskObj.Dispose(); }
                    }
                }
            }
            catch { }

            // Returns whatever was collected before a failure. If the outer disk query itself
            // fails, the list is empty.
            return candidates;
        }

        /// <summary>
        /// 2. Rebinding autorizado puro (NUNCA usando drive letter como substituto!)
        /// </summary>
        public static PhysicalDriveCandidate FindAuthorizedDrive(AuthorizedDriveInfo auth)
        {
            // Without a PNP ID or a disk serial there is nothing to match on, so null is returned
            // before any WMI query runs.
            if (auth == null || !auth.HasValidHardwareId()) return null;

            // Passes true so the authorized disk is found even when it does not report as USB or
            // external.
            List<PhysicalDriveCandidate> connected = EnumerateDrives(true);

            string wantPNP = (auth.PNPDeviceID ?? "").Trim();
            string wantSerial = (auth.DiskSerialNumber ?? "").Trim();
            string wantVolumeSn = (auth.VolumeSerialNumber ?? "").Trim();
            string wantModel = (auth.Model ?? "").Trim();

            // A) Rebind by explicitly pinned PNPDeviceID
            if (!string.IsNullOrEmpty(wantPNP))
            {
                // Step A compares PNP IDs after trimming both sides and ignoring case.
                List<PhysicalDriveCandidate> pnpMatches = new List<PhysicalDriveCandidate>();
                foreach (var c in connected)
                {
                    if (string.Equals((c.PNPDeviceID ?? "").Trim(), wantPNP, StringComparison.OrdinalIgnoreCase))
                    {
                        pnpMatches.Add(c);
                    }
                }

                // A single PNP match is returned unless the stored serial and the found serial are
                // both valid and differ. In that case control falls through to the serial search
                // in step B.
                if (pnpMatches.Count == 1)
                {
                    var match = pnpMatches[0];
                    // Double check physical serial to prevent cloned paths
                    if (IsValidPhysicalSerial(wantSerial) && IsValidPhysicalSerial(match.SerialNumber))
                    {
                        if (string.Equals(wantSerial, match.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            return match;
                        }
                    }
                    else
                    {
                        return match;
                    }
                }
                else if (pnpMatches.Count > 1)
                {
                    // Candidates from a disk with several lettered volumes share its PNP ID. The
                    // stored volume serial picks the exact volume; without a match, the first
                    // candidate in the list is returned.
                    foreach (var c in pnpMatches)
                    {
                        if (!string.IsNullOrEmpty(wantVolumeSn) && string.Equals((c.VolumeSerialNumber ?? "").Trim(), wantVolumeSn, StringComparison.OrdinalIgnoreCase))
                            return c;
                    }
                    return pnpMatches[0];
                }
            }

            // B) Rebind by physical unique serial (valid 4+ alphanumeric chars)
            if (IsValidPhysicalSerial(wantSerial))
            {
                // A serial match alone is not enough. It must be backed by the same volume serial,
                // or by the same model plus an equal disk size; a stored size of 0 skips the size
                // check. The first candidate that passes wins. If none passes, the result is null
                // and the drive letter is never used.
                foreach (var c in connected)
                {
                    if (string.Equals((c.SerialNumber ?? "").Trim(), wantSerial, StringComparison.OrdinalIgnoreCase))
                    {
                        bool volHints = !string.IsNullOrEmpty(wantVolumeSn) && string.Equals((c.VolumeSerialNumber ?? "").Trim(), wantVolumeSn, StringComparison.OrdinalIgnoreCase);
                        bool modelSizeHints = !string.IsNullOrEmpty(wantModel) && string.Equals((c.Model ?? "").Trim(), wantModel, StringComparison.OrdinalIgnoreCase) &&
                                              (auth.DiskSizeBytes > 0 ? c.DiskSizeBytes == auth.DiskSizeBytes : true);

                        if (volHints || modelSizeHints)
                        {
                            return c;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects serials that are empty, shorter than four characters after trimming, or made
        /// only of '0', '_' and '-'. For example, 0000 and 00-00 fail while 0A00 passes.
        /// </summary>
        public static bool IsValidPhysicalSerial(string serial)
        {
            if (string.IsNullOrEmpty(serial)) return false;
            string t = serial.Trim();
            if (t.Length < 4) return false; // Block short placeholders like "0", "00"
            foreach (char ch in t)
            {
                if (ch != '0' && ch != '_' && ch != '-') return true;
            }
            return false;
        }

        /// <summary>
        /// Queries Win32_Volume for this letter, escaping backslashes and single quotes for the WQL
        /// string literal. Returns the first non-null DirtyBitSet; any failure, or no value, gives
        /// null.
        /// </summary>
        public static bool? GetDirtyBit(string driveLetter)
        {
            try
            {
                string letter = (driveLetter ?? "").TrimEnd('\\').ToUpperInvariant();
                if (string.IsNullOrEmpty(letter)) return null;

                string escapedLetter = letter.Replace("\\", "\\\\").Replace("'", "\\'");
                string wmiQuery = string.Format("SELECT DirtyBitSet FROM Win32_Volume WHERE DriveLetter = '{0}'", escapedLetter);
                using (ManagementObjectSearcher v = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection volumes = v.Get())
                {
                    foreach (ManagementObject obj in volumes)
                    {
                        try
                        {
                            if (obj["DirtyBitSet"] != null)
                            {
                                return Convert.ToBoolean(obj["DirtyBitSet"]);
                            }
                        }
                        finally { obj.Dispose(); }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Converts null to an empty string and trims all other values, so later comparisons never
        /// see null.
        /// </summary>
        private static string SafeStr(object obj) => obj != null ? obj.ToString().Trim() : "";
        /// <summary>
        /// Parses the value's string form, so any numeric type WMI returns converts the same way.
        /// Null, unparsable values and values beyond the range of long become 0.
        /// </summary>
        private static long SafeLong(object obj)
        {
            if (obj == null) return 0;
            long val;
            return long.TryParse(obj.ToString(), out val) ? val : 0;
        }
        /// <summary>
        /// Same as SafeLong but for int: null, unparsable or out-of-range values become 0.
        /// </summary>
        private static int SafeInt(object obj)
        {
            if (obj == null) return 0;
            int val;
            return int.TryParse(obj.ToString(), out val) ? val : 0;
        }
    }
}
