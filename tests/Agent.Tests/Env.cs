using Agent.Modules.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
	/// <summary>
	/// What all tests share: a folder of their own as LocalApplicationData, the stand-ins' files,
	/// the settings, and the agent's web server on a free localhost port.
	/// </summary>
	static class Env
	{
		/// <summary>
		/// A shell line that blocks until the process is killed: it reads from a freshly opened
		/// pseudo-terminal master, which gets no input.
		/// </summary>
		public const string Wait = "read -r _ <> /dev/ptmx";
		public const string SftpUser = "agentsftp";
		public static readonly string Root = Directory.CreateTempSubdirectory("agent-tests-").FullName;
		public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
		public static readonly string Data = Path.Combine(Root, "data");
		public static readonly string Config = Path.Combine(Root, "config");
		public static readonly string VrPaths = Path.Combine(Data, "openvr", "openvrpaths.vrpath");
		public static readonly string OpenVrState = Path.Combine(Root, "openvr.json");
		public static readonly string ObsFile = Path.Combine(Root, "obs", "obs64");
		private static string _url;
		private static readonly HttpClient Http = new HttpClient();

		/// <summary>
		/// Walks up from the test binaries' folder, one parent at a time, to the first folder that
		/// holds stubs.
		/// </summary>
		private static string FindRepo(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

		/// <summary>
		/// Runs once, when the test assembly loads, so the variables and files are in place before
		/// this code first touches SettingsService.Instance.
		/// </summary>
		[ModuleInitializer]
		internal static void Init()
		{
			// The agent blocks pool threads while it waits (as on the venue PCs); give tests enough of them.
			ThreadPool.SetMinThreads(16, 16);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
			Environment.SetEnvironmentVariable("OPENVR_STANDIN", OpenVrState);
			var audio = Path.Combine(Root, "audio.json");
			File.WriteAllText(audio, "[{Id:'00000000-0000-0000-0000-00000000000a',FullName:'Speakers',Volume:50,IsDefaultDevice:true},"
				+ "{Id:'00000000-0000-0000-0000-00000000000b',FullName:'Headset',Volume:80}]");
			Environment.SetEnvironmentVariable("AUDIO_STANDIN", audio);

			Directory.CreateDirectory(Path.GetDirectoryName(VrPaths));
			Directory.CreateDirectory(Config);
			File.WriteAllText(VrPaths, new JObject { ["config"] = new JArray(Config), ["runtime"] = new JArray(Path.Combine(Repo, "stubs", "SteamVR")), ["version"] = 1 }.ToString());
			Directory.CreateDirectory(Path.GetDirectoryName(ObsFile));
			File.Copy(Path.Combine(Repo, "stubs", "OBS", "obs64"), ObsFile);

			SettingsService.Instance.UpdateSettings(new AgentSettings
			{
				ObsPath = Path.GetDirectoryName(ObsFile), ObsFilename = ObsFile, ObsProcName = "obs64", ObsArgs = "--startstreaming",
				WithNameSceneName = "WithName", WithoutNameSceneName = "WithoutName",
				VirtualDesktopPath = Path.Combine(Repo, "stubs", "VirtualDesktop", "VirtualDesktopStreamer"),
				FtpLogsHost = "127.0.0.1", FtpLogsPort = 2222, FtpLogsLogin = SftpUser, FtpLogsPassword = SftpUser, FtpLogsPath = "logs",
				MultiverseUpdateLatency = 100
			});
		}

		public static void UpdateSettings(Action<AgentSettings> change)
		{
			var settings = SettingsService.Instance.Settings.Item();
			change(settings);
			SettingsService.Instance.UpdateSettings(settings);
		}

		public static string Script(string path, string body)
		{
			File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
			// Makes the script executable, because tests run it directly.
			File.SetUnixFileMode(path, (UnixFileMode)0x1ed);
			return path;
		}

		/// <summary>
		/// A zombie counts as dead: nothing on this machine reaps orphans.
		/// </summary>
		public static bool Alive(int pid)
		{
			try
			{
				var stat = File.ReadAllText($"/proc/{pid}/stat");
				// The state letter is two characters after the last ')', which closes the command
				// name even if that name holds a ')'; a /proc entry that is gone throws an
				// IOException and counts as dead.
				return stat[stat.LastIndexOf(')') + 2] != 'Z';
			}
			catch (IOException)
			{
				return false;
			}
		}

		/// <summary>
		/// Gives the children of the process's main thread, which the kernel lists space-separated.
		/// </summary>
		public static int[] Children(int pid) => File.ReadAllText($"/proc/{pid}/task/{pid}/children")
			.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();

		public static void WaitFor(Func<bool> condition, int seconds = 10)
		{
			// The condition is tried before the deadline is checked, so one that is already true
			// passes at once; after that it is retried every 100 ms.
			for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
			{
				Assert.True(DateTime.Now < end, "timed out");
			}
		}

		public static (HttpStatusCode Status, string Body) Send(string route, object body = null)
		{
			lock (Http)
			{
				if (_url == null)
				{
					// Binding port 0 lets the OS pick a free port, which is then released for the
					// web server; the lock makes sure only the first call starts the server, and
					// the start is not awaited.
					var listener = new TcpListener(IPAddress.Loopback, 0);
					listener.Start();
					_url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
					listener.Stop();
					_ = Program.CreateWebServer(_url + "/").RunAsync();
				}
			}
			// A body turns the request into a POST of that body's JSON; without one it is a GET.
			var response = body == null ? Http.GetAsync(_url + route).Result
				: Http.PostAsync(_url + route, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8)).Result;
			return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
		}

		public static T Get<T>(string route, object body = null)
		{
			var (status, answer) = Send(route, body);
			Assert.Equal(HttpStatusCode.OK, status);
			return JsonConvert.DeserializeObject<T>(answer);
		}

		public static JObject State() => JObject.Parse(File.ReadAllText(OpenVrState));
	}
}
