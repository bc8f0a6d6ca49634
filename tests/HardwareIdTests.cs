/*
 * Checks HardwareIdHelper against a disk list written to a temp file and named by WMI_STUB_DISKS,
 * so each test decides which drives the helper sees. PlugDisks is public because RunnerTests
 * reuses it to give the runner a drive E: to back up to.
 */
using System;
using System.IO;
using DalmeRo.Common;
using Xunit;

namespace DalmeRo.Tests
{
    /// <summary>HardwareIdHelper com o stand-in de WMI (stubs/System.Management) como o dispositivo.</summary>
    public class HardwareIdTests
    {
        private const string Pnp = @"USBSTOR\DISK&VEN_WD&PROD_ELEMENTS\575834314131&0";

        /// <summary>
        /// Writes one comment line and two pipe-separated disk lines: E: on the USB bus carrying
        /// the Pnp id, and F: on SCSI. The variable is set for the whole process, so child
        /// processes started later inherit it, and the last call wins.
        /// </summary>
        public static void PlugDisks(string dir)
        {
            string file = Path.Combine(dir, "disks.txt");
            File.WriteAllLines(file, new[]
            {
                "# discos ligados nesta máquina",
                "E:|WD Elements 25A2|USB|" + Pnp + "|575834314131|BACKUP|A1B2C3D4|NTFS|OK|false",
                @"F:|Samsung SSD 860|SCSI|SCSI\DISK&VEN_SAMSUNG\4&1234|S3Z9NB0K123456|DADOS|11112222|NTFS|OK|false",
            });
            Environment.SetEnvironmentVariable("WMI_STUB_DISKS", file);
        }

        [Fact]
        public void FindAuthorizedDriveMatchesByHardwareIdOnly()
        {
            PlugDisks(Host.NewDir());

            // The same device id and disk serial as disk E: give a match on E:.
            PhysicalDriveCandidate byPnp = HardwareIdHelper.FindAuthorizedDrive(new AuthorizedDriveInfo { PNPDeviceID = Pnp, DiskSerialNumber = "575834314131" });
            Assert.Equal("E:", byPnp.DriveLetter);

            // The same device id with a different disk serial yields null, so the id alone does
            // not select the drive.
            Assert.Null(HardwareIdHelper.FindAuthorizedDrive(new AuthorizedDriveInfo { PNPDeviceID = Pnp, DiskSerialNumber = "999988887777" }));

            // A different device id still finds E: when both the disk serial and the volume serial
            // agree with it.
            PhysicalDriveCandidate bySerial = HardwareIdHelper.FindAuthorizedDrive(new AuthorizedDriveInfo
            {
                PNPDeviceID = @"USBSTOR\DISK&VEN_WD&PROD_ELEMENTS\OUTRA&0", DiskSerialNumber = "575834314131", VolumeSerialNumber = "A1B2C3D4"
            });
            Assert.Equal("E:", bySerial.DriveLetter);

            // Only E:'s last known letter and volume label are given, with an unknown id and
            // serial, and nothing must match.
            Assert.Null(HardwareIdHelper.FindAuthorizedDrive(new AuthorizedDriveInfo
            {
                PNPDeviceID = @"USBSTOR\DISK&VEN_OUTRO\1&0", DiskSerialNumber = "123456789", LastKnownDriveLetter = "E:", VolumeLabel = "BACKUP"
            }));
        }

        [Fact]
        public void EnumerateDrivesLeavesOutInternalDisksUnlessAsked()
        {
            PlugDisks(Host.NewDir());

            // Without the flag only E: is listed; with true the SCSI disk F: joins it, in that
            // order.
            Assert.Equal(new[] { "E:" }, HardwareIdHelper.EnumerateDrives(false).ConvertAll(d => d.DriveLetter));
            Assert.Equal(new[] { "E:", "F:" }, HardwareIdHelper.EnumerateDrives(true).ConvertAll(d => d.DriveLetter));
        }
    }
}
