/*
 * Serves HTTP routes that start, stop and restart SteamVR through ProcessesService, and that set
 * the zero pose, play area and multiverse data through OpenVrApi. Starting first stops any known
 * SteamVR process and then records the new descriptor on AgentInfoService's cached OpenVR info;
 * stopping clears that descriptor. The pose and multiverse routes share a static lock and a busy
 * flag, and a request that finds the flag set returns null or false without waiting. Multiverse
 * changes stop SteamVR if ProcessesService tracks it, clear the local SteamVR app-data folder,
 * write the data, then start SteamVR again after a delay taken from settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.Modules;
using Agent.Models;
using Agent.Modules.HardwareInfoService;
using Agent.Modules.Settings;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using Agent.Modules.VirtualDesktop;
using EmbedIO;
using EmbedIO.Routing;
using HTTPProtocol;
using HTTPProtocol.Models.SteamVR;
using Microsoft.Win32;
using Serilog.Core;
using Valve.VR;
using Valve.VR.Extensions;
using Valve.VR.Model;
using Valve.VR.Modules;
using Valve.VR.Properties;

namespace Agent.Web
{
	public class SteamVRController : WebApiControllerExt
	{
		private static readonly string TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
		public const string SteamVRProcessName = "SteamVR";
		public const string SteamVRFolderName = "SteamVR";
		
		#region Process control

		[Route(HttpVerbs.Get, "/start")]
		public StartProcessResult StartSteamVR()
		{
			return StartSteamVRProc();
		}

		/// <summary>
		/// A known process id triggers a stop first, so this call also acts as a restart.
		/// </summary>
		internal static StartProcessResult StartSteamVRProc()
		{
			if (SteamVRProcessInfo.Instance.Model.ProcessId != null)
			{
				StopSteamVRProc();
			}

			var processDescriptor = new ProcessDescriptor
			{
				Name = SteamVRProcessName,
				Path = OpenVrPathHelper.GetVrMonitorPath(),
				Args = ""
			};

			var result = ProcessesService.Instance.StartProcess(
					processDescriptor, false);
			// The descriptor is recorded only for a successful start, and only once the polling
			// loop has filled the cache.
			if (AgentInfoService.Instance.CurrentOpenVrInfo!=null && result.Error == StartProcessError.None)
			{
				AgentInfoService.Instance.CurrentOpenVrInfo.SteamVrProcess = result.ProcessDescriptor;
			}

			return result;
		}

		[Route(HttpVerbs.Get, "/stop")]
		public void StopSteamVR()
		{
			StopSteamVRProc();
		}

		internal static void StopSteamVRProc()
		{
			if (SteamVRProcessInfo.Instance.Model.ProcessId != null)
			{
				// A process started through ProcessesService is stopped through it. Otherwise the
				// known process id is killed directly.
				if (ProcessesService.Instance.Processes.Values.Any(pd => pd.Name == SteamVRProcessName))
				{
					var proc = ProcessesService.Instance.ByName(SteamVRProcessName);

					ProcessesService.Instance.StopProcess(proc);
				}
				else
				{
					// When we have killed StartSteamVR process, but SteamVR process itself is still running
					KillProcessById(SteamVRProcessInfo.Instance.Model.ProcessId.Value);
				}

				if (AgentInfoService.Instance.CurrentOpenVrInfo != null)
				{
					AgentInfoService.Instance.CurrentOpenVrInfo.SteamVrProcess = null;
				}
			}
		}

		/// <summary>
		/// Returns the descriptor only when SteamVRProcessInfo knows a process id and
		/// ProcessesService also tracks a process named SteamVR. In every other case it returns
		/// null.
		/// </summary>
		[Route(HttpVerbs.Get, "/processdescriptor")]
		public ProcessDescriptor GetProcessDescriptor()
		{
			if (SteamVRProcessInfo.Instance.Model.ProcessId != null)
			{
				if (ProcessesService.Instance.Processes.Values.Any(pd => pd.Name == SteamVRProcessName))
				{
					return ProcessesService.Instance.ByName(SteamVRProcessName);
				}
			}

			return null;
		}

		[Route(HttpVerbs.Get, "/restart")]
		public StartProcessResult RestartSteamVR()
		{
			StopSteamVR();
			return StartSteamVR();
		}

		#endregion Process control

		#region Maps

		[Route(HttpVerbs.Post, "/setzeroposewithcontrollers")]
		public async Task<HmdMatrix34> SetZeroPoseAndPlayAreaWithControllersAsync()
		{
			// The flag is read without the lock as a quick reject; it is set and cleared only
			// inside the lock.
			if (_multiverseLocked) return null;
			
			// Any running room-setup process is killed before the pose is changed. The kills run
			// on background tasks, so this call does not wait for them.
			KillProcessByName(Const.Default.SteamVrRoomSetupProcessName);
			
			// The body is read before the lock is taken. A missing body gives null Area and
			// Bounds, which are passed on unchanged.
			var zeroPoseData = await BodyToObjAsync<ZeroPoseData>();

			lock (_multiverseLock) 
			{
				try
				{
					_multiverseLocked = true;
					var zeroPose = OpenVrApi.Instance.SetZeroPoseAndPlayAreaWithControllers(zeroPoseData?.Area, zeroPoseData?.Bounds);
					return zeroPose == null ? null : HmdMatrix34.FromHmdMatrix34_t(zeroPose.Value);
				}
				finally
				{
					_multiverseLocked = false;
				}
			}
		}

		private void KillProcessByName(string processName)
		{
			try
			{
				var processes = Process.GetProcessesByName(processName);

				if (processes.Length == 0) return;
				
				try
				{
					foreach (var p in processes)
					{
						KillProcessById(p.Id);
					}
				}
				finally
				{
					foreach (var p in processes) p.Dispose();
				}

			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}
		
		/// <summary>
		/// Task kill seems to be way more robust at killing process across all users
		/// </summary>
		public static void KillProcessById(int processId)
		{
			// Returns before anything is killed. A background task first tries Process.Kill, and
			// if that throws, for example because the process is gone or access is denied, it runs
			// taskkill with /F to force the kill and /T to include child processes. Both errors
			// are logged only when launching taskkill also fails.
			Task.Factory.StartNew(() =>
			{
				try
				{
					using (var process = Process.GetProcessById(processId)) process.Kill();
				}
				catch (Exception ex)
				{
					try
					{
						Process.Start(new ProcessStartInfo(TaskKillPath,
							string.Format("/F /pid {0} /T", processId))
						{
							WindowStyle = ProcessWindowStyle.Hidden
						})?.Dispose();
					}
					catch (Exception ex2)
					{
						Log.Error(ex);
						Log.Error(ex2);
					}
				}
			});
		}
		
		[Route(HttpVerbs.Post, "/setzeropose/{deviceSn}")]
		public async Task<HmdMatrix34> SetZeroPoseAndPlayAreaAsync(string deviceSn = null)
		{
			if (_multiverseLocked) return null;
			
			KillProcessByName(Const.Default.SteamVrRoomSetupProcessName);
			
			var zeroPoseData = await BodyToObjAsync<ZeroPoseData>();

			lock (_multiverseLock) 
			{
				try
				{
					_multiverseLocked = true;
					// device is null when no tracked device has this serial, so the Type check
					// relies on GetDevicePose having returned null for it first.
					var device = OpenVrApi.Instance.TrackedDevices.FirstOrDefault(d => d.SerialNumber == deviceSn);
					var zeroPose = OpenVrApi.Instance.GetDevicePose(deviceSn);
					// No pose for this serial ends the request with null; the finally block still
					// clears the busy flag.
					if (zeroPose == null) return null;
				
					if (device.Type == ETrackedDeviceClass.HMD)
					{
						// Only an HMD pose is passed through RotateZeroPose before it is applied.
						// Poses from other device classes are applied unchanged.
						zeroPose = HmdMatrix34Helper.RotateZeroPose(zeroPose.Value);
					}

					OpenVrApi.SetZeroPoseAndPlayArea(zeroPose.Value, zeroPoseData?.Area, zeroPoseData?.Bounds);
					// The matrix returned is the pose that was applied, including the HMD
					// rotation.
					return HmdMatrix34.FromHmdMatrix34_t(zeroPose.Value);
				}
				finally
				{
					_multiverseLocked = false;
				}
			}
		}
		
		[Route(HttpVerbs.Get, "/disablegrid")]
		public bool DisableGrid()
		{
			return OpenVrApi.Instance.DisableGrid();
		}

		[Route(HttpVerbs.Get, "/enablegrid")]
		public bool EnableGrid()
		{
			return OpenVrApi.Instance.EnableGrid();
		}

		[Route(HttpVerbs.Get, "/currentuniverse")]
		public UniverseData GetCurrentUniverse()
		{
			return OpenVrApi.Instance.GetCurrentUniverse();
		}

		[Route(HttpVerbs.Get, "/multiversedata")]
		public MultiverseData GetMultiverseData()
		{
			try
			{
				return OpenVrApi.Instance.GetMultiverseData();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error getting multiverse");
				return null;
			}
		}

		// Static, as each request gets its own controller.
		private static object _multiverseLock = new object();
		private static bool _multiverseLocked = false;
		
		[Route(HttpVerbs.Post, "/setmultiversedata")]
		public async Task<bool> SetMultiverseDataAsync()
		{
			// The body is read before the busy check, so a rejected request still consumes its
			// body.
			var multiverseData = await BodyToObjAsync<MultiverseData>();
			if (_multiverseLocked) return false;

			lock (_multiverseLock) 
			{
				try
				{
					var delay = SettingsService.Instance.Settings.Item().MultiverseUpdateLatency;
					_multiverseLocked = true;

					// The restart decision depends only on ProcessesService tracking a process
					// named SteamVR, not on SteamVRProcessInfo.
					var restart = ProcessesService.Instance.Processes.Values
						.Any(pd => pd.Name == SteamVRProcessName);
					
					if (restart)
					{
						StopSteamVR();
						// This wait, and the one before the restart, run while the lock is held.
						// When SteamVR was running, the request blocks for at least two delays
						// plus the stop and start.
						Task.Delay(delay).Wait();
					}

					ClearSteamVrAppData();

					// The data is written after SteamVR has stopped and its app data has been
					// cleared, so the order is: stop, wait, clear, write, wait, start.
					var result = OpenVrApi.Instance.SetMultiverseData(multiverseData);
					if (restart)
					{
						Task.Delay(delay).Wait();
						StartSteamVR();
					}

					return result;
				}
				finally
				{
					_multiverseLocked = false;
				}
			}
		}

		[Route(HttpVerbs.Get, "/resetmultiversedata")]
		public bool ResetMultiverseData()
		{
			if (_multiverseLocked) return false;
			
			lock (_multiverseLock) 
			{
				try
				{
					var delay = SettingsService.Instance.Settings.Item().MultiverseUpdateLatency;
					_multiverseLocked = true;
					var restart = ProcessesService.Instance.Processes.Values
						.Any(pd => pd.Name == SteamVRProcessName);
					
					if (restart)
					{
						StopSteamVR();
						Task.Delay(delay).Wait();
					}

					ClearSteamVrAppData();
					
					// Follows the same stop, clear, write and restart order as
					// SetMultiverseDataAsync, but resets the multiverse instead of writing request
					// data.
					var result = OpenVrApi.Instance.ResetMultiverse();
					if (restart)
					{
						Task.Delay(delay).Wait();
						StartSteamVR();
					}

					return result;
				}
				finally
				{
					_multiverseLocked = false;
				}
			}
		}

		/// <summary>
		/// Deletes everything inside the SteamVR folder under local application data and keeps the
		/// folder itself. Each file or directory that fails is logged and skipped. If the folder
		/// does not exist, GetFiles throws and the outer handler logs it.
		/// </summary>
		private static void ClearSteamVrAppData()
		{
			try
			{
				var steamVrAppData =
					new DirectoryInfo(Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
						"SteamVR"));

				foreach (var file in steamVrAppData.GetFiles())
					try
					{
						file.Delete();
					}
					catch (Exception ex)
					{
						Log.Error(ex, "Error deleting file "+file?.Name);
					}

				foreach (var dir in steamVrAppData.GetDirectories())
					try
					{
						dir.Delete(true);
					}
					catch (Exception ex)
					{
						Log.Error(ex, "Error deleting dir "+dir?.Name);
					}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error clearing steam vr appdata folder");
			}
		}
		#endregion
	}
}
