/*
 * Runs a console client: it reads command-line arguments, obtains an auth token, makes sure no
 * other process is using that token, and then starts the SignalR client. Arguments are gathered
 * into a case-insensitive dictionary. The token comes from that dictionary, from saved settings
 * through AskToken, or from an interactive prompt, and is then saved. A machine-wide named mutex
 * built from the token blocks a second instance that uses the same token. Every path except
 * --network ends by blocking on quitEvent, which only the Ctrl+C handler sets.
 */
using Spectre.Console;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Sockets;
using static System.Security.Authentication.ExtendedProtection.PolicyEnforcement;
using System.Web;
using System.IO.Compression;
using Nerdbank.Streams;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;
using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Forwarder;
using Microsoft.AspNetCore.WebUtilities;
using System.Threading.RateLimiting;
using RabbitMQ.Client;
using System.Threading.Channels;
using GalroBex.Services;

namespace GalroBex
{
    public class Program
    {
        /// <summary>
        /// Starts unsignaled and is set only by the cancel handler, so the final WaitOne keeps the
        /// process alive until Ctrl+C.
        /// </summary>
        static ManualResetEvent quitEvent = new ManualResetEvent(false);
        // Held for the whole run, so the token's mutex is not collected and released.
        static Mutex mutex;

        static async Task Main(String[] args)
        {
            try
            {
                // CANCEL HANDLER
                Console.CancelKeyPress += (sender, e) =>
                {
                    Console.WriteLine("Exiting..");
                    // Setting Cancel stops the runtime from killing the process at once, so Main
                    // returns through quitEvent.WaitOne instead.
                    e.Cancel = true;
                    quitEvent.Set();
                };
                // These go to StartSignalRClientAsync unchanged, since nothing below assigns port
                // or procotol: port stays 0 and procotol stays empty.
                string ver = "v7.2";
                int port = 0;
                string procotol = string.Empty;

                Console.OutputEncoding = Encoding.UTF8;
                RequestLogService.QueueLogAsync();

                try
                {
                    AnsiConsole.MarkupLine($"[blue]Welcome JalvoLor[/]\n\n");
                    string path = string.Empty;

                    var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    for (int i = 0; i < args.Length; i++)
                    {
                        string key = args[i];

                        if (key.Equals("authtoken", StringComparison.OrdinalIgnoreCase) || key.StartsWith("--"))
                        {
                            string value = "";

                            i++;

                            while (i < args.Length && !args[i].StartsWith("--"))
                            {
                                if (!string.IsNullOrEmpty(value))
                                {
                                    value += " ";
                                }

                                value += args[i];
                                i++;
                            }

                            // The inner loop stops on the next "--" argument, so stepping back one
                            // lets the outer i++ land on that key instead of skipping it.
                            i--;
                            arguments[key] = value.Trim();
                        }
                    }


                    // AUTHTOKEN

                    if (arguments.Any())
                    {
                        // --network only lists the connections and then waits for Ctrl+C. No
                        // token is read and every other flag is ignored.
                        if (arguments.TryGetValue("--network", out string networkFlag))
                        {
                            NetworkCheckService.CheckNetwork();

                            Console.WriteLine($"If you want to connect using a specific internet provider, you need to specify the parameters --net followed by the network name and --ip followed by the IP address. For example: --net NetworkName --ip 192.168.1.1\r\nIf you wish to use a different internet connection for a specific tunnel, please update the tunnel settings with the appropriate --net and --ip details.");
                            Console.WriteLine(new string('-', 50));

                            quitEvent.WaitOne();
                            return;
                        }
                        else
                        {
                            string token = string.Empty;
                            // The token is accepted under either spelling. A blank token, or one
                            // that is not exactly 33 characters, is replaced by a prompt whose
                            // answer is not length-checked until after the mutex is taken.
                            if (arguments.TryGetValue("authtoken", out token) || arguments.TryGetValue("--authtoken", out token))
                            {
                                if (string.IsNullOrWhiteSpace(token) || token.Length != 33)
                                {
                                    ApplicationSettings.Default.AuthToken = AnsiConsole.Prompt(
                                    new TextPrompt<string>("[white]Please Enter[/] [green]AuthToken[/]")
                                        .PromptStyle("red"));
                                }
                                else
                                {
                                    ApplicationSettings.Default.AuthToken = token;
                                }
                            }
                            else
                            {
                                // When no token argument is given, a token already held in
                                // settings is reused and the user is only prompted if it is blank.
                                AskToken();
                            }

                            string net = string.Empty;
                            string ip = string.Empty;
                            // The global IP is set only when both --net and --ip are present and
                            // non-blank. Otherwise the pair is silently ignored.
                            if (arguments.TryGetValue("--net", out net))
                            {
                                if (arguments.TryGetValue("--ip", out ip))
                                {
                                    if(!string.IsNullOrWhiteSpace(net) && !string.IsNullOrWhiteSpace(ip))
                                    {
                                        CommonService.SetGlobalIp(net, ip);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        AskToken();
                    }
                }
                catch
                {
                    // Any exception during parsing or prompting leads to one unconditional prompt.
                    // An exception from that prompt reaches the outer catch and skips straight to
                    // the final wait.
                    ApplicationSettings.Default.AuthToken = AnsiConsole.Prompt(
                                    new TextPrompt<string>("[white]Please Enter[/] [green]AuthToken[/]")
                                        .PromptStyle("red"));
                }

                try
                {
                    // A failed save is swallowed, so the token is still used for this run even if
                    // it is not kept for the next one.
                    ApplicationSettings.Default.Save();
                }
                catch
                {
                }


                SignalRClient signalRClient = new SignalRClient();

                try
                {
                    string token = ApplicationSettings.Default.AuthToken.Trim();

                    // The mutex name is derived from the token, so two instances with the same
                    // token collide while instances with different tokens do not. The Global\ prefix
                    // makes the name machine-wide rather than per terminal session.
                    string mutex_id = token;
                                             // Replace invalid characters with underscores.
                    char[] characters = System.IO.Path.GetInvalidPathChars();
                    foreach (var x in characters)
                    {
                        mutex_id = mutex_id.Replace(x, '_');
                    }

                    mutex = new Mutex(false, "Global\\" + mutex_id);

                    // A timeout of 0 tries to take the mutex without waiting. False means another
                    // process already holds a mutex with this name.
                    if (!mutex.WaitOne(0, true))
                    {
                        // Another instance is running
                        AnsiConsole.MarkupLine("[red]This token is used in another jalvolor application![/]");
                        // This only pauses so the message can be read. Main then still waits on
                        // quitEvent.
                        Console.ReadKey();
                    }
                    else if (string.IsNullOrWhiteSpace(token) || token.Length != 33)
                    {
                        AnsiConsole.MarkupLine("[red]Wrong Token![/]");
                        ApplicationSettings.Default.AuthToken = null;
                        ApplicationSettings.Default.Save();
                        Console.ReadKey();
                    }
                    else
                    {
                        await signalRClient.StartSignalRClientAsync(token, procotol, port, ver, true);
                    }
                }
                catch { }
            }
            catch { }


            // Reached after the client start returns, after either error message, or after any
            // swallowed exception, and held until Ctrl+C.
            quitEvent.WaitOne();
        }

        /// <summary>
        /// AskToken prompts only when the saved token is blank. If reading settings or prompting
        /// throws, it clears and saves the token, then prompts again outside any try, so a second
        /// failure goes to the caller's catch, which prompts once more.
        /// </summary>
        private static void AskToken()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ApplicationSettings.Default.AuthToken))
                {
                    ApplicationSettings.Default.AuthToken = AnsiConsole.Prompt(
                                    new TextPrompt<string>("[white]Please Enter[/] [green]AuthToken[/]")
                                        .PromptStyle("red"));
                }
            }
            catch
            {
                ApplicationSettings.Default.AuthToken = null;
                ApplicationSettings.Default.Save();
                ApplicationSettings.Default.AuthToken = AnsiConsole.Prompt(
                                    new TextPrompt<string>("[white]Please Enter[/] [green]AuthToken[/]")
                                        .PromptStyle("red"));
            }
        }
    }
}
