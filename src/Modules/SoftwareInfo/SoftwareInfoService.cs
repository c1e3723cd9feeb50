/*
 * Reports the first tracked process whose name equals SteamVR's process name, or null when the
 * agent tracks none.
 */
using Agent.Web;
using HTTPProtocol.Models;
using System.Linq;

namespace Agent.Modules.SoftwareInfo
{
	public static class SoftwareInfoService
	{
		public static OpenVrInfo GetCurrentOpenVrInfo()
		{
			return new OpenVrInfo
			{
				SteamVrProcess = ProcessesService.Instance.Processes.Values
					.FirstOrDefault(pd => pd.Name == SteamVRController.SteamVRProcessName)
			};
		}
	}
}
