using Microsoft.AspNetCore.SignalR.Client;

namespace GalroBex.Services
{
    public class SocketClientToWeb
    {
        /// <summary>
        /// Calls the server's hub method with one string. A failure is swallowed.
        /// </summary>
        public static async Task Send(string method, string json)
        {
            try
            {
                await SignalRClient.hubConnection.SendAsync(method, json);
            }
            catch
            {
            }
        }
    }
}
