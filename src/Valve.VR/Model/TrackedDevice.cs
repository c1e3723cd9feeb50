/*
 * One OpenVR device: its slot index, class and serial number.
 */
namespace Valve.VR.Model
{
	public class TrackedDevice
	{
		public uint Index { get; set; }
		public ETrackedDeviceClass Type { get; set; }
		public string SerialNumber { get; set; }
	}
}
