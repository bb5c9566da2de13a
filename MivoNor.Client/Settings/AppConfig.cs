using System;
using System.IO;
using System.Text.Json;

namespace MivoNor.Client.Settings
{
    /// <summary>
    /// Layout and server address, persisted to
    /// %LocalAppData%\MivoNor\Client\AppConfig.json.
    /// </summary>
    public sealed class AppConfig
    {
        /// <summary>
        /// Every read creates the folder if it is absent, so Save can write the file without
        /// checking for the folder first.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MivoNor", "Client");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "AppConfig.json");
            }
        }

        /// <summary>
        /// Never throws. A missing file, unreadable JSON or a literal null all fall back to a fresh
        /// instance with default values.
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                var path = ConfigPath;
                if (File.Exists(path))
                {
                    // Properties absent from the file keep their initializer defaults.
                    var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path));
                    if (config != null) return config;
                }
            }
            catch { }
            return new AppConfig();
        }

        /// <summary>
        /// Write failures are swallowed, so a failed save leaves the previous file in place without
        /// telling the user.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this));
            }
            catch { }
        }

        public bool SkinMode { get; set; }
        public bool TopBar { get; set; }
        public bool TopBarMovable { get; set; } = true;
        public string ServerIp { get; set; } = "127.0.0.1";
        public string ServerPort { get; set; } = "1001";
    }
}
