/*
 * Runs one shell command on a device chosen by serial, through the adb executable found on the
 * PATH, and waits for it to exit. The output is discarded. Any failure, including adb not being
 * found, is swallowed, so callers never see an error.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace GalroBex.Services.Adb
{
    public class AdbCommand
    {
        public async static Task SendAdbCommand(string serial, string command)
        {

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "adb",
                    ArgumentList = { "-s", serial ?? string.Empty, "shell", command ?? string.Empty },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(psi);
                // Both pipes are read while the method waits for exit, so a chatty command cannot
                // stall on a full output buffer. The text that is read is never used.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
            }
            catch
            {
            }

        }
    }
}
