/*
 * Loads and saves the server IP and port as JSON in a per-user local application data folder,
 * returning default values when the file is missing, unreadable or holds a JSON null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MivoNor.FrontDesk
{
    /// <summary>
    /// Server IP and port, persisted to
    /// %LocalAppData%\MivoNor\FrontDesk\FrontDeskConfig.json.
    /// </summary>
    internal sealed class FrontDeskConfig
    {
        private static string ConfigPath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MivoNor", "FrontDesk");
                // CreateDirectory has no effect if the folder exists; calling it here lets Save
                // write the file without a separate setup step.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "FrontDeskConfig.json");
            }
        }

        public static FrontDeskConfig Load()
        {
            // Any exception, including malformed JSON, is swallowed, so the defaults below are
            // returned instead.
            try
            {
                var path = ConfigPath;
                if (File.Exists(path))
                {
                    var config = JsonSerializer.Deserialize<FrontDeskConfig>(File.ReadAllText(path));
                    if (config != null) return config;
                }
            }
            catch { }
            return new FrontDeskConfig();
        }

        public void Save()
        {
            try
            {
                // Write failures are swallowed, so callers get no signal that the settings were
                // not stored.
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this));
            }
            catch { }
        }

        /// <summary>
        /// Deserialization starts from a new instance, so properties absent from the JSON keep
        /// these defaults.
        /// </summary>
        public string ServerIp { get; set; } = "127.0.0.1";
        public string ServerPort { get; set; } = "1001";
    }
}
