/*
 * Builds a HardwareInfo from the runtime's machine name and logical processor count, read anew on
 * each call.
 */
using HTTPProtocol.Models;
using System;

namespace Agent.Modules.HardwareInfoService
{
	public static class HardwareInfoService
	{
		public static HardwareInfo GetHardwareInfo()
		{
			return new HardwareInfo
			{
				MachineName = Environment.MachineName,
				ProcessorCount = Environment.ProcessorCount
			};
		}
	}
}
