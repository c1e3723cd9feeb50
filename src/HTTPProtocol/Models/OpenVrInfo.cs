using Agent.Models;

namespace HTTPProtocol.Models
{
	public class OpenVrInfo
	{
		/// <summary>
		/// The SteamVR process the agent tracks, or null.
		/// </summary>
		public ProcessDescriptor SteamVrProcess { get; set; }
	}

	public class HardwareInfo
	{
		public string MachineName { get; set; }
		public int ProcessorCount { get; set; }
	}
}
