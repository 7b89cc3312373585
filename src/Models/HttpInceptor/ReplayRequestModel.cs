namespace GalroBex.Models.HttpInceptor
{
    /// <summary>
    /// A request captured by the inceptor, as it is sent to the server, and as the server sends it
    /// back with ReplayRequest.
    /// </summary>
    public class ReplayRequestModel
    {
        public Guid TunnelId { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public string Body { get; set; }
        public int StatusCode { get; set; }
    }
}
