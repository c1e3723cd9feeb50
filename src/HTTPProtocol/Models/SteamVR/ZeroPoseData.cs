namespace HTTPProtocol.Models.SteamVR
{
	public class ZeroPoseData
	{
		/// <summary>
		/// The play area's width and length, in meters.
		/// </summary>
		public float[] Area { get; set; }

		/// <summary>
		/// The collision bounds' quads, each four corners of x, y, z.
		/// </summary>
		public float[][][] Bounds { get; set; }
	}
}
