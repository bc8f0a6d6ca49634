namespace DalmeRo.Common
{
    public enum DestinationType
    {
        ExternalHardDrive = 0,
        TailscaleNetworkShare = 1
    }

    public enum SourceType
    {
        LocalDrive = 0,      // Unidade inteira (Ex: C:\, D:\)
        LocalFolder = 1,     // Pasta local específica
        MappedDrive = 2,     // Unidade que foi mapeada para rede
        NetworkShare = 3,    // Compartilhamento de rede direto (SMB/Tailscale)
    }

    public enum CopyMode
    {
        Mirror = 0,
        Incremental = 1
    }
}
