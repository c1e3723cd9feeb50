using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace Agent.Modules.SteamVR
{
	/// <summary>
	/// Reads SteamVR's %LOCALAPPDATA%\openvr\openvrpaths.vrpath; each path is null when the file is missing.
	/// </summary>
	public static class OpenVrPathHelper
	{
		private static string Read(string key)
		{
			var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath");
			return File.Exists(file) ? (string)JObject.Parse(File.ReadAllText(file))[key]?[0] : null;
		}

		public static string GetVrMonitorPath()
		{
			var runtime = Read("runtime");
			return runtime == null ? null : Path.Combine(runtime, "bin", "win64", "vrmonitor.exe");
		}

		/// <summary>
		/// SteamVR's config folder, which holds chaperone_info.vrchap.
		/// </summary>
		public static string GetConfigPath()
		{
			return Read("config");
		}
	}
}
