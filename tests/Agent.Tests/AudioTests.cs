using Agent.Modules;
using Agent.Modules.Settings;
using HTTPProtocol.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Agent.Tests
{
	public class AudioTests
	{
		private static readonly Guid Speakers = Guid.Parse("00000000-0000-0000-0000-00000000000a");
		private static readonly Guid Headset = Guid.Parse("00000000-0000-0000-0000-00000000000b");

		[Fact]
		public void StatusLoopReportsDevicesHardwareAndSteamVR()
		{
			var info = AgentInfoService.Instance;
			var saved = SettingsService.Instance.Settings.Item().AudioDevice?.Id;
			// The status loop fills its media, hardware and OpenVR info by itself, so the test
			// polls until both devices are listed and the default is the device saved in settings.
			Env.WaitFor(() => info.CurrentMediaInfo?.PlaybackDevices?.Count == 2 && info.CurrentMediaInfo.DefaultPlaybackDevice?.Id == saved
				&& info.CurrentHardwareInfo != null && info.CurrentOpenVrInfo != null);

			var media = info.CurrentMediaInfo;
			Assert.Equal(new[] { Speakers, Headset }, media.PlaybackDevices.Select(d => d.Id));
			Assert.Equal(media.PlaybackDevices.Single(d => d.IsDefaultDevice).Id, media.CurrentPlaybackDevice.Id);
			Assert.Equal(Environment.ProcessorCount, info.CurrentHardwareInfo.ProcessorCount);
		}

		[Fact]
		public void UpdatesVolumeMuteAndTheDefaultDevice()
		{
			var audio = AudioService.Instance;
			Env.WaitFor(() => AgentInfoService.Instance.CurrentMediaInfo?.PlaybackDevices?.Count == 2);
			var speakers = audio.GetAudioDevices().Single(d => d.Id == Speakers);
			speakers.Volume = 30;
			Assert.True(audio.UpdateAudioProperties(speakers));
			Assert.Equal(30, audio.GetAudioDevices().Single(d => d.Id == Speakers).Volume);

			var headset = audio.GetAudioDevices().Single(d => d.Id == Headset);
			headset.IsDefaultDevice = true;
			headset.IsMuted = true;
			Assert.True(audio.UpdateAudioProperties(headset));
			var devices = audio.GetAudioDevices();
			Assert.True(devices.Single(d => d.Id == Headset).IsMuted);
			Assert.False(devices.Single(d => d.Id == Speakers).IsDefaultDevice);
			// Making a device the default also saves it as the settings' AudioDevice.
			Assert.Equal(Headset, SettingsService.Instance.Settings.Item().AudioDevice.Id);

			// An unknown Id and null are both refused with false.
			Assert.False(audio.UpdateAudioProperties(new AudioDeviceInfo { Id = Guid.NewGuid() }));
			Assert.False(audio.UpdateAudioProperties(null));
		}

		[Fact]
		public void PlaysTheMusicToItsEndOnceAtATime()
		{
			var clock = Stopwatch.StartNew();
			var playing = AudioService.Instance.Play();
			Thread.Sleep(300);
			// A second Play while the first still runs gives an already completed task instead of
			// playing again, and the whole piece takes at least one second.
			Assert.True(AudioService.Instance.Play().IsCompleted);
			playing.Wait();
			Assert.True(clock.ElapsedMilliseconds >= 1000);

			clock.Restart();
			AudioService.Instance.Play().Wait();
			Assert.True(clock.ElapsedMilliseconds >= 1000);
		}
	}
}
