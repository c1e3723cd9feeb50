using HTTPProtocol.Models;

namespace Agent.Modules.Settings
{
    public class AgentSettings
    {
        /// <summary>
        /// The HttpListener prefix the agent's web server listens on.
        /// </summary>
        public string Url { get; set; } = "http://*:9696/";

        /// <summary>
        /// Where errors and warnings are reported; empty: no reporting.
        /// </summary>
        public string SentryDsn { get; set; } = "";

        public string VirtualDesktopPath { get; set; } = "";

        public AudioDeviceInfo AudioDevice { get; set; }

        public string ObsPath { get; set; } = "";
        public string ObsFilename { get; set; } = "";
        public string ObsArgs { get; set; } = "";
        /// <summary>
        /// Every process of this name is killed before OBS starts; never empty.
        /// </summary>
        public string ObsProcName { get; set; } = "obs64";
        public string WithNameSceneName { get; set; } = "";
        public string WithoutNameSceneName { get; set; } = "";
        public bool ShowNameOnStream { get; set; }

        public string BuildsPath { get; set; } = "";
        public bool EnableFtpLogs { get; set; }
        public bool IncludeCrashes { get; set; }
        public bool OnlyLatestLogs { get; set; }
        public string FtpLogsPath { get; set; } = "";
        public string FtpLogsHost { get; set; } = "";
        public int FtpLogsPort { get; set; } = 22;
        public string FtpLogsLogin { get; set; } = "";
        public string FtpLogsPassword { get; set; } = "";

        /// <summary>
        /// Milliseconds waited after SteamVR is stopped and again before it is started, around a
        /// universes change.
        /// </summary>
        public int MultiverseUpdateLatency { get; set; }
    }
}
