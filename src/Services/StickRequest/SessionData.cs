/*
 * Cookies and headers kept for a session, plus the UTC time after which SessionCache treats the
 * session as expired.
 */
namespace GalroBex.Services.StickRequest
{
    public class SessionData
    {
        public Dictionary<string, string> Cookies { get; set; } = new();
        public Dictionary<string, string> Headers { get; set; } = new();
        public DateTime ExpiresAt { get; set; }
    }
}
