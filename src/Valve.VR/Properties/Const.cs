/*
 * A shared instance exposing the SteamVR room setup process name.
 */
namespace Valve.VR.Properties
{
	public class Const
	{
		public static Const Default { get; } = new Const();

		public string SteamVrRoomSetupProcessName => "steamvr_room_setup";
	}
}
