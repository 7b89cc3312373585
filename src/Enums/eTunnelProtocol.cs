namespace GalroBex.Enums.Tunnel
{
    /// <summary>
    /// StartRelay has no case for HTTP; the other three each start their own client.
    /// </summary>
    public enum eTunnelProtocol
    {
        HTTP,
        HttpProxy,
        RotatingHttp,
        UdpLocal
    }
}
