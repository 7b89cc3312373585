namespace GalroBex.Models.YarpModel
{
    /// <summary>
    /// A user name and password pair for HTTP basic authentication.
    /// </summary>
    public class BasicAuthenticationModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
