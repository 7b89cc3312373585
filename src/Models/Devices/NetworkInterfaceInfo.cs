namespace GalroBex.Models.Devices
{
    /// <summary>
    /// Holds only the link's hardware address, as text.
    /// </summary>
    public class NetworkInterfaceInfo
    {
        public string MacAddress { get; set; }
    }
}
