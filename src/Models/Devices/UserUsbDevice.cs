namespace GalroBex.Models.Devices
{
    public class UserUsbDevice
    {
        // "adb" for a phone, "stick" for a modem.
        public string UsbDeviceType { get; set; }
        // The phone's adb serial.
        public string CustomDeviceId { get; set; }
        public string Gateway { get; set; }
        public string WebUrl { get; set; }
        public string WebUserName { get; set; }
        public string WebPassword { get; set; }
    }
}
