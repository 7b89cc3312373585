/*
 * Runs an HTTP step list against a device that SignalRClient knows by serial. It reuses that
 * serial's cached executor, so cookies, tokens and the login time carry over between calls.
 */
using GalroBex.Services.StickRequest;

namespace GalroBex.Services.Adb
{
    public class ChangeGateway
    {
        public static async Task ChangeGatewayUsbDeviceAsync(string serial, List<GalroBex.Services.StickRequest.UsbDeviceHttpStep> steps)
        {
            try
            {
                if (SignalRClient.devices.TryGetValue(serial, out var device))
                {
                    if (SignalRClient.executors.TryGetValue(serial, out var executor))
                    {
                        await executor.ExecuteStepsAsync(device, steps);
                    }
                    else
                    {
                        var executorNew = new GalroBex.Services.StickRequest.GenericHttpStepExecutor();
                        // A new executor is cached only when the list contains a login step, so
                        // later calls reuse its session. Otherwise it is used once and dropped. An
                        // unknown serial, or any exception, ends the call silently.
                        if (steps.Any(x => x.IsLoginStep)) SignalRClient.executors.Add(serial, executorNew);
                        await executorNew.ExecuteStepsAsync(device, steps);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
