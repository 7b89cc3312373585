/*
 * Starts a background loop that runs once a day over YarpService._hostCerts. For each host whose
 * recorded expiry falls within the next 11 days, it passes that single host and its stored domain
 * id to ZeroSslService.CreateCertificateAsync.
 */
using System.Threading.Channels;

namespace GalroBex.Services.Yarp
{
    public class TaskService
    {
        public static void StartCertTaskAsync()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        foreach (var host in YarpService._hostCerts)
                        {
                            // Item2 is the expiry date and Item1 the domain id. An exception for
                            // one host ends the current sweep, so the remaining hosts wait until
                            // the next day.
                            if (host.Value.Item2 < DateTime.Now.AddDays(11))
                            {
                                List<string> domains = new List<string>();
                                domains.Add(host.Key);
                                await ZeroSslService.CreateCertificateAsync(domains, host.Value.Item1, needUpdate: null);
                            }
                        }
                    }
                    catch (Exception ep)
                    {

                    }

                    await Task.Delay(TimeSpan.FromDays(1));
                }
            });
        }
    }
}
