// Stand-in for Valve.VR (OpenVR, the runtime of SteamVR): only what the agent calls. Its state is the JSON
// file named by the environment variable OPENVR_STANDIN: "devices", one per index, each with "class",
// "serial", "pose" (the raw tracking pose, m0..m11), "valid" (default true) and, for the HMD, "universe".
// What the agent commits ("standingZeroPose", "playArea", "collisionBounds") and the "settings" it sets are
// written back into that file. Init fails, as without SteamVR, when the variable or the file is missing.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Valve.VR
{
	public enum EVRInitError { None, Init_NoServerForBackgroundApp }
	public enum EVRApplicationType { VRApplication_Background }
	public enum ETrackedDeviceClass { Invalid, HMD, Controller, GenericTracker, TrackingReference }
	public enum ETrackedDeviceProperty { Prop_SerialNumber_String, Prop_CurrentUniverseId_Uint64 }
	public enum ETrackedPropertyError { TrackedProp_Success, TrackedProp_UnknownProperty }
	public enum ETrackingUniverseOrigin { TrackingUniverseRawAndUncalibrated }
	public enum EVRSettingsError { None }
	public enum EChaperoneConfigFile { Live }

	public struct HmdMatrix34_t { public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11; }
	public struct HmdVector3_t { public float v0, v1, v2; }
	public struct HmdQuad_t { public HmdVector3_t vCorners0, vCorners1, vCorners2, vCorners3; }
	public struct TrackedDevicePose_t
	{
		public HmdMatrix34_t mDeviceToAbsoluteTracking;
		public bool bPoseIsValid;
	}

	public static class OpenVR
	{
		public const uint k_unMaxTrackedDeviceCount = 64;
		public const uint k_unTrackedDeviceIndex_Hmd = 0;

		public static CVRChaperoneSetup ChaperoneSetup { get; private set; }
		public static CVRSettings Settings { get; private set; }

		private static string StateFile => Environment.GetEnvironmentVariable("OPENVR_STANDIN");

		public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
		{
			if (StateFile == null || !File.Exists(StateFile))
			{
				peError = EVRInitError.Init_NoServerForBackgroundApp;
				return null;
			}
			peError = EVRInitError.None;
			ChaperoneSetup = new CVRChaperoneSetup();
			Settings = new CVRSettings();
			return new CVRSystem();
		}

		internal static JObject State() => JObject.Parse(File.ReadAllText(StateFile));

		internal static void Change(Action<JObject> change)
		{
			var state = State();
			change(state);
			File.WriteAllText(StateFile, state.ToString());
		}

		internal static JToken Device(uint index) => State()["devices"].ElementAtOrDefault((int)index);
	}

	public class CVRSystem
	{
		public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex)
			=> OpenVR.Device(unDeviceIndex)?["class"].ToObject<ETrackedDeviceClass>() ?? ETrackedDeviceClass.Invalid;

		private static JToken Property(uint index, ETrackedDeviceProperty prop, ref ETrackedPropertyError error)
		{
			var value = OpenVR.Device(index)?[prop == ETrackedDeviceProperty.Prop_SerialNumber_String ? "serial" : "universe"];
			error = value == null ? ETrackedPropertyError.TrackedProp_UnknownProperty : ETrackedPropertyError.TrackedProp_Success;
			return value;
		}

		/// <summary>
		/// Ignores unBufferSize and always writes the whole value, where OpenVR copies only what
		/// fits and reports TrackedProp_BufferTooSmall; the returned size, which counts the
		/// terminator, is as in OpenVR.
		/// </summary>
		public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
		{
			var value = (string)Property(unDeviceIndex, prop, ref pError) ?? "";
			pchValue?.Clear().Append(value);
			return (uint)value.Length + 1;
		}

		public ulong GetUint64TrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
			=> (ulong?)Property(unDeviceIndex, prop, ref pError) ?? 0;

		/// <summary>
		/// Ignores eOrigin and the prediction time and gives each device its stored pose as it is,
		/// where OpenVR predicts poses in the universe it is asked for.
		/// </summary>
		public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
		{
			var devices = OpenVR.State()["devices"];
			for (var i = 0; i < pTrackedDevicePoseArray.Length; i++)
			{
				var device = devices.ElementAtOrDefault(i);
				pTrackedDevicePoseArray[i] = device == null ? default : new TrackedDevicePose_t
				{
					mDeviceToAbsoluteTracking = device["pose"].ToObject<HmdMatrix34_t>(),
					bPoseIsValid = (bool?)device["valid"] ?? true
				};
			}
		}
	}

	public class CVRChaperoneSetup
	{
		// The changes since the working copy was last reverted to the live one.
		private JObject _working = new JObject();

		public void RevertWorkingCopy() => _working = new JObject();

		public void SetWorkingStandingZeroPoseToRawTrackingPose(ref HmdMatrix34_t pMatStandingZeroPoseToRawTrackingPose)
			=> _working["standingZeroPose"] = JToken.FromObject(pMatStandingZeroPoseToRawTrackingPose);

		public void SetWorkingPlayAreaSize(float sizeX, float sizeZ) => _working["playArea"] = new JArray(sizeX, sizeZ);

		public void SetWorkingCollisionBoundsInfo(HmdQuad_t[] pQuadsBuffer) => _working["collisionBounds"] = JToken.FromObject(pQuadsBuffer);

		/// <summary>
		/// Always returns true and only merges the pending keys into the state file, where OpenVR
		/// writes them to SteamVR's chaperone configuration.
		/// </summary>
		public bool CommitWorkingCopy(EChaperoneConfigFile configFile)
		{
			OpenVR.Change(state =>
			{
				foreach (var change in _working.Properties()) state[change.Name] = change.Value;
			});
			return true;
		}
	}

	public class CVRSettings
	{
		public void SetInt32(string pchSection, string pchSettingsKey, int nValue, ref EVRSettingsError peError)
		{
			OpenVR.Change(state => ((JObject)(state["settings"] ??= new JObject()))[pchSection + "/" + pchSettingsKey] = nValue);
			peError = EVRSettingsError.None;
		}
	}
}
