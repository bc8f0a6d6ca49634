/*
 * Declares the destination kinds, copy modes and source kinds that the backup runner branches on.
 */
namespace DalmeRo.Common
{
    public enum DestinationType
    {
        ExternalHardDrive,
        TailscaleNetworkShare
    }

    public enum CopyMode
    {
        Mirror,
        Incremental
    }

    public enum SourceType
    {
        LocalDrive,
        LocalFolder,
        MappedDrive,
        NetworkShare
    }
}
