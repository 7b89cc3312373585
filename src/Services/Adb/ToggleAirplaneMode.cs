namespace GalroBex.Services.Adb
{
    public class ToggleAirplaneMode
    {
        /// <summary>
        /// Turns the phone's airplane mode on and, after a pause, off again, so that the phone
        /// comes back with a new mobile address.
        /// </summary>
        public static async Task TurnOnAndOffAirplaneModeAsync(string serial)
        {
            await AdbCommand.SendAdbCommand(serial, "cmd connectivity airplane-mode enable");
            await Task.Delay(TimeSpan.FromSeconds(3));
            await AdbCommand.SendAdbCommand(serial, "cmd connectivity airplane-mode disable");
        }
    }
}
