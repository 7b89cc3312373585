/*
 * Takes incoming command metadata, drops repeats and out-of-order relay start and stop orders, and
 * hands the rest to handlers on the shared SignalRClient, YarpService and device helpers.
 * CommandCheckJobAsync decides one command at a time under a semaphore. It records the command id
 * and decodes the body as UTF-8. For StartRelay and StopRelay it compares the command date with
 * the last accepted opposite command for the same relay. Accepted commands go to StartJob, which
 * runs the matching handler on the thread pool, so the lock is released without waiting for that
 * work.
 */
using System.Collections.Concurrent;
using System.Text;
using GalroBex.Models;
using Newtonsoft.Json;
using GalroBex.Services.Adb;
using GalroBex.Services.StickRequest;
using GalroBex.Models.Devices;
using GalroBex.Models.HttpInceptor;
using GalroBex.Models.YarpModel;

namespace GalroBex.Services
{
    public class CommandCheckService
    {
        /// <summary>
        /// A single client instance that every handler below calls into.
        /// </summary>
        public static SignalRClient signalRClient = new SignalRClient();
        /// <summary>
        /// Command ids seen by CommandCheckJobAsync; an id already present on arrival is removed
        /// and not run again.
        /// </summary>
        public static ConcurrentDictionary<Guid, MetaData> commands = new();
        /// <summary>
        /// Last accepted command date per relay and kind, keyed as relay id plus "StartRelay" or
        /// "StopRelay".
        /// </summary>
        public static ConcurrentDictionary<string, DateTime> commandsStartAndStop = new();
        /// <summary>
        /// Initial and maximum count of 1, so at most one command decision is in progress at a
        /// time.
        /// </summary>
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public static async Task CommandCheckJobAsync(MetaData metaData)
        {
            try
            {
                await semaphore.WaitAsync();
                var isCommands = false;
                var message = string.Empty;

                // The first delivery of an id adds it and goes on. A second delivery finds it,
                // removes it and runs nothing, so a third would be treated as new.
                if (!commands.TryRemove(metaData.CommandId, out MetaData? pp))
                {
                    metaData.IsStarted = true;
                    commands.AddOrUpdate(metaData.CommandId, metaData, (key, value) => metaData);

                    if (metaData != null)
                    {
                        if (metaData.Body != null && metaData.Body.Length > 0)
                        {
                            // A null or empty body leaves message as the empty string.
                            message = Encoding.UTF8.GetString(metaData.Body);
                        }

                        if (metaData.Process == "StartRelay")
                        {
                            // The body is JSON for a ClientRelayPort; its UserRelayId links this
                            // start to the active relay table and to the date map.
                            ClientRelayPort? _clientRelayPort = JsonConvert.DeserializeObject<ClientRelayPort>(message);

                            if (RelayClientServer.activeRelayServers.TryGetValue(_clientRelayPort?.UserRelayId, out Tuple<ClientRelayPort, CancellationTokenSource>? rpt))
                            {
                                // A running relay is replaced only when this command is newer than
                                // its start time and the server port or listener port has changed.
                                // With the same ports nothing is stopped here, and the date check
                                // below alone decides whether the start goes ahead.
                                if (metaData.CommandDate > rpt.Item1.StartedTime && (_clientRelayPort.ServerPort != rpt.Item1.ServerPort || _clientRelayPort.ServerListenerPort != rpt.Item1.ServerListenerPort))
                                {
                                    // Stopped here, before the start below is handed on, so the stop
                                    // cannot run after the new relay has started.
                                    signalRClient.StopRelay(_clientRelayPort?.UserRelayId, false);
                                    isCommands = true;
                                }
                            }

                            // A start goes ahead when no stop was recorded for the relay or when
                            // this start is newer, e.g. a stop at t=5 blocks a start dated t=3 but
                            // not one dated t=7. This check can only set the flag, so a
                            // replacement chosen above still proceeds.
                            if (commandsStartAndStop.TryGetValue(_clientRelayPort?.UserRelayId + "StopRelay", out DateTime dateTime))
                            {
                                if (metaData.CommandDate > dateTime)
                                {
                                    isCommands = true;
                                }
                            }
                            else
                            {
                                isCommands = true;
                            }

                            if (isCommands)
                            {
                                // Recording the accepted start date lets a later StopRelay dated
                                // before it be dropped.
                                commandsStartAndStop.AddOrUpdate(_clientRelayPort?.UserRelayId + "StartRelay", metaData.CommandDate, (key, value) => metaData.CommandDate);
                            }
                        }
                        else if (metaData.Process == "StopRelay")
                        {
                            // For StopRelay the body is the relay id itself, so the key is built
                            // from it directly; the rule mirrors the start case.
                            if (commandsStartAndStop.TryGetValue(message + "StartRelay", out DateTime dateTime))
                            {
                                if (metaData.CommandDate > dateTime)
                                {
                                    isCommands = true;
                                }
                            }
                            else
                            {
                                isCommands = true;
                            }

                            if (isCommands)
                            {
                                commandsStartAndStop.AddOrUpdate(message + "StopRelay", metaData.CommandDate, (key, value) => metaData.CommandDate);
                            }
                        }
                        else
                        {
                            // Every other process name has no ordering rule and runs whenever its
                            // id is new.
                            isCommands = true;
                        }
                    }
                }


                // Only the decoded message and the date are handed on, so StartRelay's JSON is
                // parsed a second time inside StartJob.
                if (isCommands)
                    StartJob(metaData.Process, message, metaData.CommandDate);
            }
            catch (Exception)
            {

            }
            finally
            {
                // Released in finally, so a thrown exception cannot leave later commands waiting
                // forever.
                semaphore.Release();
            }
        }

        public static void GetIp() => signalRClient.GetMyIp();


        /// <summary>
        /// Dispatches on the exact, case-sensitive process string; an unknown name or
        /// "UpdateProgram" does nothing. The work runs on Task.Run and is not awaited, so commands
        /// handed on one after another may overlap and finish in any order.
        /// </summary>
        public static void StartJob(string process, string message, DateTime commandDate)
        {
            Task.Run(async () =>
            {
                if (process == "StartRelay")
                {
                    ClientRelayPort? _clientRelayPort = JsonConvert.DeserializeObject<ClientRelayPort>(message);
                    signalRClient.StartRelay(_clientRelayPort, commandDate);
                }

                if (process == "StopRelay")
                {

                    signalRClient.StopRelay(message, false);
                }

                if (process == "TunnelCount")
                {
                    // The body is a JSON array of Guid values.
                    List<Guid>? runningUserTunnelClientData = JsonConvert.DeserializeObject<List<Guid>>(message);
                    signalRClient.TunnelCount(runningUserTunnelClientData);
                }

                if (process == "StartIncetorService")
                {
                    // Guid.Parse throws on a malformed body, and that exception ends only this
                    // background task.
                    signalRClient.StartInceptorService(Guid.Parse(message));
                }

                if (process == "StopIncetorService")
                {
                    signalRClient.StopInceptorService(Guid.Parse(message));
                }

                if (process == "UserInfo")
                {
                    UserInfo? userInfo = JsonConvert.DeserializeObject<UserInfo>(message);
                    await signalRClient.UserInfo(userInfo);
                }

                if (process == "ReplayRequest")
                {
                    ReplayRequestModel? replayRequest = JsonConvert.DeserializeObject<ReplayRequestModel>(message);
                    signalRClient.ReplayRequest(replayRequest);

                }

                // Tuple payloads here and below are read by Newtonsoft as JSON objects whose
                // Item1, Item2 and later fields map to the tuple elements in order.
                if (process == "UpdateSettingFileServer")
                {
                    (string, Guid) response = JsonConvert.DeserializeObject<(string, Guid)>(message);
                    signalRClient.UpdateSettingFileServer(response.Item1, response.Item2);
                }

                if (process == "UpdateProgram")
                {
                }

                if (process == "AddAccessControlList")
                {

                    (Guid, bool, List<string>) response = JsonConvert.DeserializeObject<(Guid, bool, List<string>)>(message);
                    await signalRClient.AddAccessControlList(response.Item1, response.Item2, response.Item3);
                }

                if (process == "DeleteAccessControlList")
                {

                    signalRClient.DeleteAccessControlList(Guid.Parse(message));
                }

                if (process == "SetBasicAuthentications")
                {

                    YarpService.SetBasicAuthentications(JsonConvert.DeserializeObject<DomainConfigModel>(message));
                }

                if (process == "SetIpRestrictions")
                {
                    YarpService.SetIpRestrictions(JsonConvert.DeserializeObject<DomainConfigModel>(message));
                }

                if (process == "AddDomainConfiguration")
                {
                    await YarpService.AddDomainConfigurationAsync(message);
                }

                if (process == "AddServerIpRestriction")
                {
                    (string, List<string>) response = JsonConvert.DeserializeObject<(string, List<string>)>(message);
                    signalRClient.AddServerIpRestriction(response.Item1, response.Item2);
                }

                if (process == "AddOrUpdateDevice")
                {
                    (string, UserUsbDevice) response = JsonConvert.DeserializeObject<(string, UserUsbDevice)>(message);

                    // Stores the device under the string key and replaces any earlier entry for
                    // that key.
                    SignalRClient.devices.AddOrUpdate(response.Item1, response.Item2, (kev, value) => response.Item2);

                }

                if (process == "ToggleAirPlaneModeForDevice")
                {
                    await ToggleAirplaneMode.TurnOnAndOffAirplaneModeAsync(message);
                }

                if (process == "ChangeGatewayUsbDevice")
                {
                    (string, List<UsbDeviceHttpStep>) response = JsonConvert.DeserializeObject<(string, List<UsbDeviceHttpStep>)>(message);
                    await ChangeGateway.ChangeGatewayUsbDeviceAsync(response.Item1, response.Item2);
                }
            });
        }


    }
}
