/*
 * Drives OBS and VirtualDesktop through the web server, using the stub executables that Env sets
 * up, and checks the live processes that result.
 */
using Agent.Models;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Agent.Tests
{
	public class ObsVirtualDesktopTests
	{
		private static int Obs()
		{
			// Waits until exactly one obs64 is running, so an older instance must be gone and the
			// Id returned is the newest one's.
			Env.WaitFor(() => Process.GetProcessesByName("obs64").Length == 1);
			return Process.GetProcessesByName("obs64")[0].Id;
		}

		[Fact]
		public void StartsObsWithTheSceneAndStopsIt()
		{
			Env.UpdateSettings(s => s.ShowNameOnStream = true);
			Assert.Equal("OBS started", Env.Get<string>("/api/obs/start"));
			var first = Obs();
			// In /proc cmdline each argument ends with a NUL: here ObsArgs, then --scene and the
			// scene chosen by ShowNameOnStream.
			Assert.EndsWith("\0--startstreaming\0--scene\0WithName\0", File.ReadAllText($"/proc/{first}/cmdline"));

			Env.UpdateSettings(s => s.ShowNameOnStream = false);
			Assert.Equal("OBS started", Env.Get<string>("/api/obs/start"));
			// Starting OBS again replaces the one that is running.
			Env.WaitFor(() => !Env.Alive(first));
			var second = Obs();
			Assert.EndsWith("\0--scene\0WithoutName\0", File.ReadAllText($"/proc/{second}/cmdline"));

			Assert.Equal("OBS stopped", Env.Get<string>("/api/obs/stop"));
			Env.WaitFor(() => !Env.Alive(second));

			// With the executable gone, the start reports an error; the file is moved back for the
			// other tests.
			File.Move(Env.ObsFile, Env.ObsFile + ".away");
			try
			{
				Assert.Equal("OBS start error", Env.Get<string>("/api/obs/start"));
			}
			finally
			{
				File.Move(Env.ObsFile + ".away", Env.ObsFile);
			}
		}

		[Fact]
		public void StartsRestartsAndStopsVirtualDesktop()
		{
			var started = Env.Get<StartProcessResult>("/api/virtualdesktop/start").ProcessDescriptor.PID;
			Assert.True(Env.Alive(started));
			var restarted = Env.Get<StartProcessResult>("/api/virtualdesktop/restart").ProcessDescriptor.PID;
			Assert.NotEqual(started, restarted);
			var oculus = Env.Get<StartProcessResult>("/api/virtualdesktop/startoculus").ProcessDescriptor.PID;
			Assert.NotEqual(restarted, oculus);
			Env.WaitFor(() => !Env.Alive(started) && !Env.Alive(restarted));

			Assert.Equal("null", Env.Send("/api/virtualdesktop/stop").Body);
			Env.WaitFor(() => !Env.Alive(oculus));

			// A VirtualDesktopStreamer that the agent did not start is stopped as well.
			var own = Process.Start(Path.Combine(Env.Repo, "stubs", "VirtualDesktop", "VirtualDesktopStreamer"));
			Env.WaitFor(() => Process.GetProcessesByName("VirtualDesktopStreamer").Any());
			Env.Send("/api/virtualdesktop/stop");
			Env.WaitFor(() => own.HasExited);
		}
	}
}
