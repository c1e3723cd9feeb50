using Valve.VR;

namespace HTTPProtocol.Models.SteamVR
{
	/// <summary>
	/// A pose as OpenVR's 3x4 matrix, row by row: the 3x3 part rotates, m3, m7, m11 translate.
	/// </summary>
	public class HmdMatrix34
	{
		public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;

		public static HmdMatrix34 FromHmdMatrix34_t(HmdMatrix34_t m)
		{
			return new HmdMatrix34
			{
				m0 = m.m0, m1 = m.m1, m2 = m.m2, m3 = m.m3,
				m4 = m.m4, m5 = m.m5, m6 = m.m6, m7 = m.m7,
				m8 = m.m8, m9 = m.m9, m10 = m.m10, m11 = m.m11
			};
		}
	}
}
