using System;

namespace Valve.VR.Extensions
{
	public static class HmdMatrix34Helper
	{
		/// <summary>
		/// Levels a headset's pose for a zero pose: keeps its position and its heading on the floor,
		/// drops pitch and roll. The headset looks along its -Z, so its forward is -(m2, m6, m10).
		/// </summary>
		public static HmdMatrix34_t RotateZeroPose(HmdMatrix34_t m)
		{
			return FromYaw(Math.Atan2(m.m2, m.m10), m.m3, m.m7, m.m11);
		}

		/// <summary>
		/// A pose turned by yaw about the up (Y) axis, at the given position.
		/// </summary>
		internal static HmdMatrix34_t FromYaw(double yaw, float x, float y, float z)
		{
			float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
			return new HmdMatrix34_t { m0 = cos, m2 = sin, m3 = x, m5 = 1, m7 = y, m8 = -sin, m10 = cos, m11 = z };
		}
	}
}
