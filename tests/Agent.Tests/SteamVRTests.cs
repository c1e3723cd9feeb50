using Agent.Models;
using HTTPProtocol.Models.SteamVR;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using Valve.VR;
using Xunit;

namespace Agent.Tests
{
	public class SteamVRTests
	{
		// Turned 90 degrees to the left and looking 30 degrees up, at (1, 1.7, 2).
		private static readonly HmdMatrix34_t Tilted = new HmdMatrix34_t { m1 = .5f, m2 = .866f, m3 = 1, m5 = .866f, m6 = -.5f, m7 = 1.7f, m8 = -1, m11 = 2 };

		private static void SetDevices(params object[] devices)
		{
			File.WriteAllText(Env.OpenVrState, new JObject { ["devices"] = JArray.FromObject(devices) }.ToString());
		}

		/// <summary>
		/// An unrotated pose at (x, 1, z) in universe 222, which is the second universe of the
		/// chaperone file written in ReadsAndReplacesTheUniverses.
		/// </summary>
		private static object Device(ETrackedDeviceClass type, string serial, float x, float z, bool valid = true)
			=> new { @class = type.ToString(), serial, valid, universe = 222, pose = new HmdMatrix34_t { m0 = 1, m3 = x, m5 = 1, m7 = 1, m10 = 1, m11 = z } };

		/// <summary>
		/// Rounds to three places, because .866 and the computed rotations differ in the last
		/// digits.
		/// </summary>
		private static float[] Rounded(JToken m) => Enumerable.Range(0, 12).Select(i => (float)Math.Round((float)m["m" + i], 3)).ToArray();

		private static int StartedPid()
		{
			var started = Env.Get<StartProcessResult>("/api/steamvr/start");
			Assert.Equal(StartProcessError.None, started.Error);
			// The process descriptor route may lag behind the start, so the test polls until it
			// reports the same PID.
			Env.WaitFor(() => Env.Get<ProcessDescriptor>("/api/steamvr/processdescriptor")?.PID == started.ProcessDescriptor.PID);
			return started.ProcessDescriptor.PID;
		}

		[Fact]
		public void StartsRestartsAndStopsSteamVR()
		{
			var first = StartedPid();
			var restarted = Env.Get<StartProcessResult>("/api/steamvr/restart");
			Assert.NotEqual(first, restarted.ProcessDescriptor.PID);
			Env.WaitFor(() => !Env.Alive(first));
			Env.WaitFor(() => Env.Get<ProcessDescriptor>("/api/steamvr/processdescriptor")?.PID == restarted.ProcessDescriptor.PID);

			Env.Send("/api/steamvr/stop");
			Env.WaitFor(() => !Env.Alive(restarted.ProcessDescriptor.PID));
			Env.WaitFor(() => Env.Get<ProcessDescriptor>("/api/steamvr/processdescriptor") == null);

			// With openvrpaths.vrpath moved away SteamVR can't be found, so the start reports an
			// error; the file is put back for the other tests.
			File.Move(Env.VrPaths, Env.VrPaths + ".away");
			try
			{
				Assert.NotEqual(StartProcessError.None, Env.Get<StartProcessResult>("/api/steamvr/start").Error);
				// Without SteamVR's config folder the universe can't be read: the route fails with 500.
				SetDevices(Device(ETrackedDeviceClass.HMD, "HMD-1", 0, 0));
				Assert.Equal(HttpStatusCode.InternalServerError, Env.Send("/api/steamvr/currentuniverse").Status);
			}
			finally
			{
				File.Move(Env.VrPaths + ".away", Env.VrPaths);
			}
		}

		[Fact]
		public void SetsTheZeroPoseFromADevice()
		{
			SetDevices(new { @class = "HMD", serial = "HMD-1", pose = Tilted }, Device(ETrackedDeviceClass.GenericTracker, "TRK-1", 3, 4));

			var level = Env.Get<JObject>("/api/steamvr/setzeropose/HMD-1", new { Area = new[] { 3, 4 } });
			// For an HMD only the turn about the vertical stays: Tilted's 30-degree pitch drops
			// out and the 90-degree yaw remains (m2 = 1, m8 = -1), while the position (1, 1.7, 2)
			// is kept.
			var expected = Rounded(JObject.FromObject(new HmdMatrix34_t { m2 = 1, m3 = 1, m5 = 1, m7 = 1.7f, m8 = -1, m11 = 2 }));
			Assert.Equal(expected, Rounded(level));
			Assert.Equal(expected, Rounded(Env.State()["standingZeroPose"]));
			Assert.Equal(new[] { 3f, 4f }, Env.State()["playArea"].ToObject<float[]>());

			var tracker = Env.Get<JObject>("/api/steamvr/setzeropose/TRK-1", new { });
			// A tracker's pose is used as it is.
			Assert.Equal(Rounded(JObject.FromObject(Device(ETrackedDeviceClass.GenericTracker, "TRK-1", 3, 4))["pose"]), Rounded(tracker));
			Assert.Equal(Rounded(tracker), Rounded(Env.State()["standingZeroPose"]));

			// An unknown serial answers null.
			Assert.Equal("null", Env.Send("/api/steamvr/setzeropose/NONE", new { }).Body);
		}

		[Fact]
		public void SetsTheZeroPoseFromTwoControllers()
		{
			// The HMD and the tracker are included to show that only the controllers count.
			SetDevices(Device(ETrackedDeviceClass.HMD, "HMD-1", 5, 5), Device(ETrackedDeviceClass.Controller, "C-1", 0, 0),
				Device(ETrackedDeviceClass.GenericTracker, "TRK-1", 9, 9), Device(ETrackedDeviceClass.Controller, "C-2", 0, -2));
			var bounds = new[] { new[] { new[] { 1f, 0, 1 }, new[] { 1f, 2, 1 }, new[] { -1f, 2, 1 }, new[] { -1f, 0, 1 } } };

			var pose = Env.Get<JObject>("/api/steamvr/setzeroposewithcontrollers", new { Area = new[] { 2, 3 }, Bounds = bounds });

			// The line from C-1 to C-2 points along -Z, the zero pose's +X; the origin lies between them.
			var expected = Rounded(JObject.FromObject(new HmdMatrix34_t { m2 = 1, m5 = 1, m7 = 1, m8 = -1, m11 = -1 }));
			Assert.Equal(expected, Rounded(pose));
			var state = Env.State();
			Assert.Equal(expected, Rounded(state["standingZeroPose"]));
			Assert.Equal(new[] { 2f, 3f }, state["playArea"].ToObject<float[]>());
			// One quad of four corners; the third corner's x of -1 reaches the committed collision
			// bounds.
			Assert.Equal(-1, (float)state["collisionBounds"][0]["vCorners2"]["v0"]);

			SetDevices(Device(ETrackedDeviceClass.Controller, "C-1", 0, 0), Device(ETrackedDeviceClass.Controller, "C-2", 0, -2, false));
			// With C-2's pose not valid, the route answers null.
			Assert.Equal("null", Env.Send("/api/steamvr/setzeroposewithcontrollers", new { }).Body);
		}

		[Fact]
		public void HidesAndShowsTheGrid()
		{
			SetDevices(Device(ETrackedDeviceClass.HMD, "HMD-1", 0, 0));
			Assert.True(Env.Get<bool>("/api/steamvr/disablegrid"));
			Assert.Equal(0, (int)Env.State()["settings"]["collisionBounds/CollisionBoundsColorGammaA"]);
			Assert.True(Env.Get<bool>("/api/steamvr/enablegrid"));
			Assert.Equal(255, (int)Env.State()["settings"]["collisionBounds/CollisionBoundsColorGammaA"]);
		}

		[Fact]
		public void ReadsAndReplacesTheUniverses()
		{
			SetDevices(Device(ETrackedDeviceClass.HMD, "HMD-1", 0, 0));
			var chaperone = Path.Combine(Env.Config, "chaperone_info.vrchap");
			// The HMD's universe 222 picks the second entry, so the current universe has a play
			// area of 3 by 4.
			File.WriteAllText(chaperone, "{jsonid:'chaperone_info',universes:[{universeID:'111',play_area:[2,2]},{universeID:'222',play_area:[3,4]}],version:5}");

			Assert.Equal(2, Env.Get<MultiverseData>("/api/steamvr/multiversedata").universes.Count);
			Assert.Equal(new[] { 3f, 4f }, Env.Get<UniverseData>("/api/steamvr/currentuniverse").play_area);

			var running = StartedPid();
			var cache = Directory.CreateDirectory(Path.Combine(Env.Data, "SteamVR", "htmlcache")).Parent.FullName;
			// A cache file under SteamVR/htmlcache, which the update is expected to clear.
			File.WriteAllText(Path.Combine(cache, "steamvr.vrsettings.cache"), "{}");

			var universe = new UniverseData { universeID = "333", play_area = new[] { 5f, 6f }, standing = new UniversePose { translation = new[] { 1f, 0, 2 }, yaw = 1 } };
			// Setting the universes stops SteamVR, empties the cache folder and rewrites the
			// chaperone file with only the new universe; SteamVR then runs again under a new PID.
			Assert.True(Env.Get<bool>("/api/steamvr/setmultiversedata", new MultiverseData { universes = new() { universe } }));

			Env.WaitFor(() => !Env.Alive(running));
			Assert.Empty(Directory.GetFileSystemEntries(cache));
			var written = JObject.Parse(File.ReadAllText(chaperone));
			Assert.Equal("chaperone_info", (string)written["jsonid"]);
			Assert.Equal("333", (string)written["universes"].Single()["universeID"]);
			Assert.Equal(1, (float)written["universes"][0]["standing"]["yaw"]);
			Env.WaitFor(() => Env.Get<ProcessDescriptor>("/api/steamvr/processdescriptor")?.PID is int pid && pid != running);

			// Each request has its own controller; a change sent while another runs is still turned away.
			Env.UpdateSettings(s => s.MultiverseUpdateLatency = 1000);
			// With a latency of 1000 ms, the reset keeps SteamVR down long enough for a set sent
			// meanwhile to get false.
			var reset = Task.Run(() => Env.Get<bool>("/api/steamvr/resetmultiversedata"));
			Env.WaitFor(() => Env.Get<ProcessDescriptor>("/api/steamvr/processdescriptor") == null);
			Assert.False(Env.Get<bool>("/api/steamvr/setmultiversedata", new MultiverseData()));
			Assert.True(reset.Result);
			Env.UpdateSettings(s => s.MultiverseUpdateLatency = 100);
			// The reset deletes the chaperone file.
			Assert.False(File.Exists(chaperone));
			// Stops SteamVR and waits until no descriptor is reported, leaving it down for the
			// other tests.
			Env.Send("/api/steamvr/stop");
			Env.WaitFor(() => Env.Get<ProcessDescriptor>("/api/steamvr/processdescriptor") == null);
		}
	}
}
