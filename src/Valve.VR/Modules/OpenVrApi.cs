using Agent.Modules;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models.SteamVR;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Valve.VR.Extensions;
using Valve.VR.Model;

namespace Valve.VR.Modules
{
	/// <summary>
	/// The agent's calls into OpenVR, as a background application, and into SteamVR's chaperone_info.vrchap.
	/// </summary>
	public class OpenVrApi
	{
		public static OpenVrApi Instance { get; } = new OpenVrApi();

		private CVRSystem _system;

		/// <summary>
		/// OpenVR is started when first needed, and again after a failure; null while it can't start.
		/// </summary>
		private CVRSystem VrSystem
		{
			get
			{
				if (_system == null)
				{
					var error = EVRInitError.None;
					_system = OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background);
					if (error != EVRInitError.None)
					{
						Log.Warn("OpenVR init error " + error);
						_system = null;
					}
				}
				return _system;
			}
		}

		public List<TrackedDevice> TrackedDevices
		{
			get
			{
				var devices = new List<TrackedDevice>();
				var system = VrSystem;
				for (uint i = 0; system != null && i < OpenVR.k_unMaxTrackedDeviceCount; i++)
				{
					var type = system.GetTrackedDeviceClass(i);
					if (type == ETrackedDeviceClass.Invalid) continue;

					var error = ETrackedPropertyError.TrackedProp_Success;
					var serial = new StringBuilder(256);
					system.GetStringTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_SerialNumber_String, serial, (uint)serial.Capacity, ref error);
					devices.Add(new TrackedDevice { Index = i, Type = type, SerialNumber = serial.ToString() });
				}
				return devices;
			}
		}

		private TrackedDevicePose_t[] GetPoses()
		{
			var poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
			VrSystem?.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseRawAndUncalibrated, 0, poses);
			return poses;
		}

		/// <summary>
		/// The device's pose in raw tracking space; null when no device has that serial or its pose is
		/// not valid.
		/// </summary>
		public HmdMatrix34_t? GetDevicePose(string serial)
		{
			var device = TrackedDevices.FirstOrDefault(d => d.SerialNumber == serial);
			if (device == null) return null;
			var pose = GetPoses()[device.Index];
			return pose.bPoseIsValid ? pose.mDeviceToAbsoluteTracking : (HmdMatrix34_t?)null;
		}

		/// <summary>
		/// Sets the standing zero pose, and the play area and collision bounds when given, on the
		/// chaperone's working copy, then commits it to the live one.
		/// </summary>
		public static void SetZeroPoseAndPlayArea(HmdMatrix34_t pose, float[] area, float[][][] bounds)
		{
			var setup = OpenVR.ChaperoneSetup;
			setup.RevertWorkingCopy();
			setup.SetWorkingStandingZeroPoseToRawTrackingPose(ref pose);
			if (area != null)
			{
				setup.SetWorkingPlayAreaSize(area[0], area[1]);
			}
			if (bounds != null)
			{
				setup.SetWorkingCollisionBoundsInfo(bounds.Select(quad => new HmdQuad_t
				{
					vCorners0 = ToVector(quad[0]),
					vCorners1 = ToVector(quad[1]),
					vCorners2 = ToVector(quad[2]),
					vCorners3 = ToVector(quad[3])
				}).ToArray());
			}
			setup.CommitWorkingCopy(EChaperoneConfigFile.Live);
		}

		private static HmdVector3_t ToVector(float[] corner)
		{
			return new HmdVector3_t { v0 = corner[0], v1 = corner[1], v2 = corner[2] };
		}

		/// <summary>
		/// The zero pose from the first two controllers: at the midpoint between them, turned so that
		/// the line from the first to the second points along its +X. Null with fewer than two.
		/// </summary>
		public HmdMatrix34_t? SetZeroPoseAndPlayAreaWithControllers(float[] area, float[][][] bounds)
		{
			var poses = GetPoses();
			var controllers = TrackedDevices
				.Where(d => d.Type == ETrackedDeviceClass.Controller && poses[d.Index].bPoseIsValid)
				.Select(d => poses[d.Index].mDeviceToAbsoluteTracking)
				.Take(2)
				.ToList();
			if (controllers.Count < 2) return null;

			var first = controllers[0];
			var second = controllers[1];
			var pose = HmdMatrix34Helper.FromYaw(Math.Atan2(-(second.m11 - first.m11), second.m3 - first.m3),
				(first.m3 + second.m3) / 2, (first.m7 + second.m7) / 2, (first.m11 + second.m11) / 2);
			SetZeroPoseAndPlayArea(pose, area, bounds);
			return pose;
		}

		public bool DisableGrid()
		{
			return SetGridOpacity(0);
		}

		public bool EnableGrid()
		{
			return SetGridOpacity(255);
		}

		private bool SetGridOpacity(int opacity)
		{
			if (VrSystem == null) return false;
			var error = EVRSettingsError.None;
			OpenVR.Settings.SetInt32("collisionBounds", "CollisionBoundsColorGammaA", opacity, ref error);
			return error == EVRSettingsError.None;
		}

		private static string ChaperoneInfoPath => Path.Combine(OpenVrPathHelper.GetConfigPath(), "chaperone_info.vrchap");

		/// <summary>
		/// The universes of chaperone_info.vrchap; null when there is no such file.
		/// </summary>
		public MultiverseData GetMultiverseData()
		{
			return File.Exists(ChaperoneInfoPath)
				? JsonConvert.DeserializeObject<MultiverseData>(File.ReadAllText(ChaperoneInfoPath))
				: null;
		}

		/// <summary>
		/// Writes chaperone_info.vrchap with these universes; SteamVR must not be running meanwhile.
		/// </summary>
		public bool SetMultiverseData(MultiverseData data)
		{
			try
			{
				data.jsonid = "chaperone_info";
				data.version = 5;
				File.WriteAllText(ChaperoneInfoPath, JsonConvert.SerializeObject(data, Formatting.Indented));
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "error writing universes");
				return false;
			}
		}

		/// <summary>
		/// Removes chaperone_info.vrchap, so SteamVR starts without universes.
		/// </summary>
		public bool ResetMultiverse()
		{
			try
			{
				File.Delete(ChaperoneInfoPath);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "error removing universes");
				return false;
			}
		}

		/// <summary>
		/// The universe whose id is the headset's current one; null when there is none.
		/// </summary>
		public UniverseData GetCurrentUniverse()
		{
			if (VrSystem == null) return null;
			var error = ETrackedPropertyError.TrackedProp_Success;
			var id = VrSystem.GetUint64TrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_CurrentUniverseId_Uint64, ref error);
			return GetMultiverseData()?.universes?.FirstOrDefault(u => u.universeID == id.ToString());
		}
	}
}
