namespace GalroBex.Models
{
    /// <summary>
    /// What the server writes to a waiting rotating connection: the target of a proxy user's
    /// request. Read with System.Text.Json, so the names are matched as they are written.
    /// </summary>
    public class RotatingSocketModel
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string FistRequestString { get; set; }
        public string UserPass { get; set; }
        public string Ip { get; set; }
    }
}
