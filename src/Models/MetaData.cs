namespace GalroBex.Models
{
    /// <summary>
    /// One command from the server, sent to the hub method "Command".
    /// </summary>
    public class MetaData
    {
        public Guid CommandId { get; set; }
        public string Process { get; set; }
        public byte[] Body { get; set; }
        public DateTime CommandDate { get; set; }
        public bool IsStarted { get; set; }
    }
}
