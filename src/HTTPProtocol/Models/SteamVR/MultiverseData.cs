/*
 * Nested JSON shape: a versioned list of universes, each holding collision bounds as lists of
 * corner points, a play area, and seated and standing poses as a translation plus a yaw.
 */
using System.Collections.Generic;

namespace HTTPProtocol.Models.SteamVR
{
	/// <summary>
	/// SteamVR's chaperone_info.vrchap, with the file's own member names.
	/// </summary>
	public class MultiverseData
	{
		public string jsonid { get; set; }
		public List<UniverseData> universes { get; set; }
		public int version { get; set; }
	}

	public class UniverseData
	{
		public float[][][] collision_bounds { get; set; }
		public float[] play_area { get; set; }
		public UniversePose seated { get; set; }
		public UniversePose standing { get; set; }
		/// <summary>
		/// Matched as text against the headset's numeric universe id.
		/// </summary>
		public string universeID { get; set; }
	}

	public class UniversePose
	{
		public float[] translation { get; set; }
		public float yaw { get; set; }
	}
}
