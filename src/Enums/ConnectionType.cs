namespace GalroBex.Enums
{
    /// <summary>
    /// If stored as numbers, Ipv4 is 0, Ipv6 1 and Hostname 2.
    /// </summary>
    public enum ConnectionType
    {
        Ipv4,
        Ipv6,
        Hostname
    }
}
