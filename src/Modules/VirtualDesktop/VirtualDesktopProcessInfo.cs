using Agent.Models;
using Agent.Modules.Settings;
using System.IO;
using System.Linq;

namespace Agent.Modules.VirtualDesktop
{
	/// <summary>
	/// Starts and stops Virtual Desktop's streamer, found at the settings' VirtualDesktopPath.
	/// </summary>
	public static class VirtualDesktopProcessInfo
	{
		public const string VirtualDesktopProcessName = "VirtualDesktop";

		public static StartProcessResult StartVirtualDesktop()
		{
			return ProcessesService.Instance.StartProcess(new ProcessDescriptor
			{
				Name = VirtualDesktopProcessName,
				Path = SettingsService.Instance.Settings.Item().VirtualDesktopPath,
				Args = ""
			}, false);
		}

		/// <summary>
		/// Stops the streamer the agent tracks, else kills the running one found by its process name.
		/// </summary>
		public static void StopVirtualDesktop()
		{
			if (ProcessesService.Instance.Processes.Values.Any(pd => pd.Name == VirtualDesktopProcessName))
			{
				ProcessesService.Instance.StopProcess(ProcessesService.Instance.ByName(VirtualDesktopProcessName));
			}
			else
			{
				ProcessesService.Instance.KillProcessByName(
					Path.GetFileNameWithoutExtension(SettingsService.Instance.Settings.Item().VirtualDesktopPath));
			}
		}

		public static StartProcessResult RestartVirtualDesktop()
		{
			StopVirtualDesktop();
			return StartVirtualDesktop();
		}
	}
}
