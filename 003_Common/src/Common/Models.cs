/*
 * Defines three enumerations that classify a backup source, a backup destination and a copy mode.
 */
using System.Security.Cryptography;

namespace DalmeRo.Common
{
    public enum SourceType { LocalDrive, LocalFolder, MappedDrive, NetworkShare }
    public enum DestinationType { ExternalHardDrive, TailscaleNetworkShare }
    public enum CopyMode { Mirror, Incremental }
}
