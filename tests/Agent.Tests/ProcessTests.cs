/*
 * Tests ProcessesService and ProcessRegistry on real Linux processes made from shell scripts. It
 * covers start, restart and stop of a process with a child, the upload of a game's logs after the
 * game exits, starting games by a path under BuildsPath, and killing by name or by Id.
 */
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Agent.Tests
{
	public class ProcessTests
	{
		[Fact]
		public void StartRestartAndStopAProcessWithItsChild()
		{
			var service = ProcessesService.Instance;
			// The script leaves a sleep running as its child and then blocks, so stopping it must
			// also end the child.
			var pd = new ProcessDescriptor { Name = "Child", Path = Env.Script(Path.Combine(Env.Root, "agentchild"), "sleep 300 &\n" + Env.Wait), Args = "" };

			var started = service.StartProcess(pd);
			Assert.Equal(StartProcessError.None, started.Error);
			// StartProcess fills IsRun, GUID and PID into the descriptor it is given, and ByName
			// returns that same object.
			Assert.True(pd.IsRun);
			Assert.NotEqual(Guid.Empty, pd.GUID);
			Assert.Same(pd, service.ByName("Child"));
			// A saved empty file, and a renamed copy of the descriptor under the same GUID, are skipped.
			File.WriteAllText(Path.Combine(SettingsService.Instance.ConfigRoot, "LastProcessResultEmpty.json"), "");
			File.WriteAllText(Path.Combine(SettingsService.Instance.ConfigRoot, "LastProcessResultChild2.json"),
				JsonConvert.SerializeObject(new ProcessDescriptor { Name = "Child2", Path = pd.Path, PID = pd.PID, GUID = pd.GUID }));
			// A new ProcessRegistry, separate from the service, still finds the PID by GUID.
			Assert.Equal(pd.PID, new ProcessRegistry().ByGUID(pd.GUID).PID);

			var firstPid = pd.PID;
			var restarted = service.RestartProcess(pd);
			// RestartProcess reports SUCCESS where StartProcess reports None; it keeps the GUID
			// and gives a new PID.
			Assert.Equal(StartProcessError.SUCCESS, restarted.Error);
			Assert.Equal(started.ProcessDescriptor.GUID, restarted.ProcessDescriptor.GUID);
			Assert.NotEqual(firstPid, pd.PID);
			Env.WaitFor(() => !Env.Alive(firstPid));
			Assert.Equal(pd.PID, new ProcessRegistry().ByGUID(pd.GUID).PID);

			Env.WaitFor(() => Env.Children(pd.PID).Length == 1);
			var child = Env.Children(pd.PID)[0];
			service.StopProcess(pd);
			Env.WaitFor(() => !Env.Alive(pd.PID) && !Env.Alive(child));
			Assert.False(pd.IsRun);
			Assert.False(service.Processes.ContainsKey(pd.GUID));

			// A path that does not exist gives an error instead of None.
			var missing = service.StartProcess(new ProcessDescriptor { Name = "Missing", Path = Path.Combine(Env.Root, "missing") });
			Assert.NotEqual(StartProcessError.None, missing.Error);
		}

		[Fact]
		public void LogsOfAGameThatExitsAreUploaded()
		{
			var builds = Path.Combine(Env.Root, "builds");
			var saved = Path.Combine(builds, "Game", "Indev", "WindowsNoEditor", "Game", "Saved");
			var crash = Directory.CreateDirectory(Path.Combine(saved, "Crashes", "Crash1")).FullName;
			Directory.CreateDirectory(Path.Combine(saved, "Logs"));
			File.WriteAllText(Path.Combine(crash, "crash.txt"), "crash");
			File.WriteAllText(Path.Combine(saved, "Logs", "Old.log"), "old");
			// Dated a day back, so OnlyLatestLogs leaves it out of the upload.
			File.SetLastWriteTime(Path.Combine(saved, "Logs", "Old.log"), DateTime.Now.AddDays(-1));
			File.WriteAllText(Path.Combine(saved, "Logs", "Game.log"), "new");
			var bin = Directory.CreateDirectory(builds + "\\Game\\Indev\\bin").FullName;
			Env.UpdateSettings(s => { s.BuildsPath = builds; s.EnableFtpLogs = true; s.IncludeCrashes = true; s.OnlyLatestLogs = true; });
			try
			{
				var pd = new ProcessDescriptor
				{
					Name = "Game", Path = Env.Script(Path.Combine(bin, "Game-Win64-Shipping"), "sleep 2"), AppName = "Game",
					PlaygroundId = "7", PlaygroundName = "Arena", SessionStarted = DateTime.Now, SessionType = "Test"
				};
				ProcessesService.Instance.StartProcess(pd);

				Env.WaitFor(() => !pd.IsRun);
				// The crash folder is gone once the upload is done, which may take up to 30
				// seconds.
				Env.WaitFor(() => !Directory.Exists(crash), 30);
				// The remote folder is built from the user's home, FtpLogsPath, the date,
				// PlaygroundId and PlaygroundName, AppName, then the session's start time and
				// type, marked CRASH because a crash folder was found.
				var remote = $"/home/{Env.SftpUser}/logs/{DateTime.Now:yyyy.MM.dd}/7 Arena/Game/{pd.SessionStarted:HH-mm-ss} Test CRASH";
				using (var zip = ZipFile.OpenRead(Directory.GetFiles(remote).Single()))
				{
					// Entry paths start at WindowsNoEditor, logs come before crashes, and only the
					// newest log is included.
					Assert.Equal(new[] { "WindowsNoEditor/Logs/Game.log", "WindowsNoEditor/Crashes/Crash1/crash.txt" }, zip.Entries.Select(e => e.FullName));
				}
			}
			finally
			{
				Env.UpdateSettings(s => s.EnableFtpLogs = false);
			}
		}

		[Fact]
		public void StartsGamesOnlyUnderTheBuildsFolder()
		{
			var builds = Directory.CreateDirectory(Path.Combine(Env.Root, "games", "Game")).Parent.FullName;
			Env.UpdateSettings(s => s.BuildsPath = builds);
			Env.Script(Path.Combine(builds, "Game", "run"), "touch \"$0.ran\"");

			// Each '*' acts as a path separator under BuildsPath, so this runs games/Game/run.
			ProcessesService.Instance.StartGameByPath("Game*run");

			Env.WaitFor(() => File.Exists(Path.Combine(builds, "Game", "run.ran")));
			// A path that climbs out of BuildsPath is refused with an exception.
			Assert.Throws<UnauthorizedAccessException>(() => ProcessesService.Instance.StartGameByPath("..*x"));
		}

		[Fact]
		public void KillsByNameAndById()
		{
			var script = Env.Script(Path.Combine(Env.Root, "agentvictim"), Env.Wait);
			var byName = Process.Start(script);
			Env.WaitFor(() => Process.GetProcessesByName("agentvictim").Length == 1);

			// Null means the process was killed; when no process has the name, a message comes
			// back instead.
			Assert.Null(ProcessesService.Instance.KillProcessByName("agentvictim"));
			Env.WaitFor(() => byName.HasExited);
			Assert.Equal("process agentvictim not found", ProcessesService.Instance.KillProcessByName("agentvictim"));

			var byId = Process.Start(script);
			ProcessesService.Instance.KillProcessById(byId.Id);
			Env.WaitFor(() => byId.HasExited);
		}
	}
}
