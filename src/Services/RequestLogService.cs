using GalroBex.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;

namespace GalroBex.Services
{
    public class RequestLogService
    {
        /// <summary>
        /// Runs in the background: every few seconds the queued request logs go to the server as
        /// AddRequestLogs, in batches that stay under the hub's message size.
        /// </summary>
        public static Task QueueLogAsync()
        {
            return Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(3000);
                    try
                    {
                        if (SignalRClient.hubConnection?.State != HubConnectionState.Connected)
                        {
                            continue;
                        }

                        while (!SignalRClient.requestLogs.IsEmpty)
                        {
                            var logs = new List<RequestLog>();
                            while (logs.Count < 100 && SignalRClient.requestLogs.TryDequeue(out RequestLog log))
                            {
                                logs.Add(log);
                            }

                            await SocketClientToWeb.Send("AddRequestLogs", JsonConvert.SerializeObject(logs));
                        }
                    }
                    catch
                    {
                    }
                }
            });
        }
    }
}
