using Newtonsoft.Json;
using System;
using System.IO;

namespace Agent.Modules.Settings
{
    /// <summary>
    /// Keeps the agent's settings in Config/settings.json beside the program; the folder also holds
    /// the LastProcessResult files.
    /// </summary>
    public class SettingsService
    {
        private static SettingsService _instance;
        private static readonly object _instanceLock = new object();

        public static SettingsService Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new SettingsService();
                    }
                }
                return _instance;
            }
        }

        public string ConfigRoot { get; }

        public SettingsFile Settings { get; }

        private SettingsService()
        {
            ConfigRoot = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Config")).FullName;
            Settings = new SettingsFile(Path.Combine(ConfigRoot, "settings.json"));
        }

        public void UpdateSettings(AgentSettings settings)
        {
            Settings.Write(settings);
        }
    }

    public class SettingsFile
    {
        private readonly string _path;

        public SettingsFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads the file on each call, so every caller sees the last settings written; the defaults
        /// when there is no file.
        /// </summary>
        public AgentSettings Item()
        {
            return File.Exists(_path)
                ? JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(_path))
                : new AgentSettings();
        }

        /// <summary>
        /// Written beside and then moved over the file, so a reader never sees half of it.
        /// </summary>
        public void Write(AgentSettings settings)
        {
            var temp = _path + "." + Guid.NewGuid() + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(settings, Formatting.Indented));
            File.Move(temp, _path, true);
        }
    }
}
