using Newtonsoft.Json;

namespace GalroBex
{
    /// <summary>
    /// The agent's settings, kept in settings.json in the working directory.
    /// </summary>
    public class ApplicationSettings
    {
        private const string FilePath = "settings.json";

        public static ApplicationSettings Default { get; } = Load();

        public string AuthToken { get; set; }

        /// <summary>
        /// The base of every call the agent makes to the server.
        /// </summary>
        public string ServerUrl { get; set; } = "https://jalvolor.com";

        public void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        private static ApplicationSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonConvert.DeserializeObject<ApplicationSettings>(File.ReadAllText(FilePath)) ?? new ApplicationSettings();
                }
            }
            catch
            {
            }

            return new ApplicationSettings();
        }
    }
}
