// Stand-in for AudioSwitcher.AudioApi.CoreAudio (not served here; Core Audio is Windows'): the playback devices
// are read from the JSON file named by the environment variable AUDIO_STANDIN (none when unset), and their
// state changes in memory as the agent sets it.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AudioSwitcher.AudioApi
{
	public enum DeviceType
	{
		Playback
	}

	public enum DeviceState
	{
		Active
	}
}

namespace AudioSwitcher.AudioApi.CoreAudio
{
	public class CoreAudioDevice
	{
		internal CoreAudioController Controller;

		public Guid Id { get; set; }
		public string FullName { get; set; }
		public double Volume { get; set; }
		public bool IsMuted { get; set; }
		public bool IsDefaultDevice { get; set; }

		public Task<double> SetVolumeAsync(double volume)
		{
			Volume = volume;
			return Task.FromResult(Volume);
		}

		public Task<bool> SetMuteAsync(bool mute)
		{
			IsMuted = mute;
			return Task.FromResult(true);
		}

		public bool SetAsDefault()
		{
			foreach (var device in Controller.Devices)
				device.IsDefaultDevice = device == this;
			return true;
		}
	}

	public class CoreAudioController
	{
		internal readonly List<CoreAudioDevice> Devices = new List<CoreAudioDevice>();

		public CoreAudioController()
		{
			var file = Environment.GetEnvironmentVariable("AUDIO_STANDIN");
			if (file != null)
				Devices = JsonConvert.DeserializeObject<List<CoreAudioDevice>>(File.ReadAllText(file));
			Devices.ForEach(d => d.Controller = this);
		}

		public IEnumerable<CoreAudioDevice> GetDevices(DeviceType deviceType, DeviceState state) => Devices;

		public CoreAudioDevice GetDevice(Guid id) => Devices.FirstOrDefault(d => d.Id == id);

		public CoreAudioDevice DefaultPlaybackDevice => Devices.FirstOrDefault(d => d.IsDefaultDevice);
	}
}
