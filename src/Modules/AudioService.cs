/*
 * Wraps a CoreAudio controller to read active playback devices into AudioDeviceInfo records, to
 * apply volume, mute and default changes, and to play a bundled transition track with fades. Play
 * runs on a thread-pool task guarded by _playLock and the _isPlaying flag. Stop only clears the
 * flag, and the playback loop notices this and fades out. UpdateAudioProperties raises
 * AgentInfoService's UpdatingAudio flag for its whole run and saves a newly chosen default in
 * settings. GetDefaultAudioDevice returns the device saved in settings, while
 * GetCurrentAudioDevice reads the system default.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using HTTPProtocol.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.Modules.Settings;
using NAudio.CoreAudioApi;

namespace Agent.Modules
{
	public class AudioService
	{
		private static AudioService _instance;
		private CoreAudioController _controller;
		private object _playLock = new object();
		private object _updateLock = new object();

		public static AudioService Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_instanceLock)
					{
						if (_instance == null)
						{
							_instance = new AudioService();
						}
					}
				}

				return _instance;
			}
		}

		public AudioService()
		{
			_controller = new CoreAudioController();
		}

		bool _isPlaying = false;

		public void Stop()
		{
			if (!_isPlaying) return;
			_isPlaying = false;
		}

		public Task Play()
		{
			// This quick check runs outside the lock, and the check inside repeats it, so a second
			// Play that queued behind the lock exits instead of playing again.
			if (_isPlaying) return Task.CompletedTask;

			return Task.Run(() =>
			{
				lock (_playLock)
				{
					if (_isPlaying) return;
					try
					{
						_isPlaying = true;
						var file = Path.Combine("Resources", "Audio", "Talmetia_TransitionMusic.wav");

						using (var reader = new AudioFileReader(file))
						{
							using (var waveOut = new WaveOutEvent())
							{

								// With the second argument true the fader starts silent, and it
								// rises to full volume over 3000 ms.
								var fader = new FadeInOutSampleProvider(reader, true);
								fader.BeginFadeIn(3000);
								waveOut.Init(fader);

								waveOut.Play();
								while (waveOut.PlaybackState == PlaybackState.Playing)
								{
									// After Stop the track keeps playing: the loop notices the
									// cleared flag within 500 ms, waits 10 s, fades out over 5 s,
									// then stops. Silence therefore comes about 15 to 15.5 s after
									// Stop.
									if (!_isPlaying)
									{
										Task.Delay(10000).Wait();
										fader.BeginFadeOut(5000);
										Task.Delay(5000).Wait();
										waveOut.Stop();
										break;
									}
									Task.Delay(500).Wait();
								}
							}
						}
					}
					catch (Exception ex)
					{
						Log.Error(ex);
					}
					finally
					{
						// Cleared even after an error, so a failed file open does not block later
						// Play calls.
						_isPlaying = false;
					}
				}
			});
		}
		
		public List<AudioDeviceInfo> GetAudioDevices()
		{
			if (_controller == null) return null;
			var devices = _controller.GetDevices(AudioSwitcher.AudioApi.DeviceType.Playback, AudioSwitcher.AudioApi.DeviceState.Active);
			if (devices == null) return null;
			
			return devices
				.Select(device => new AudioDeviceInfo()
				{
					IsMuted = device.IsMuted,
					IsDefaultDevice = device.IsDefaultDevice,
					Volume = (ushort)device.Volume,
					FullName = device.FullName,
					Id = device.Id
				})
				.ToList();
		}

		public AudioDeviceInfo GetCurrentAudioDevice()
		{
			try
			{
				if (_controller == null) return null;
				var device = _controller.DefaultPlaybackDevice;
				if (device == null) return null;

				return new AudioDeviceInfo()
				{
					IsMuted = device.IsMuted,
					IsDefaultDevice = device.IsDefaultDevice,
					Volume = (ushort)device.Volume,
					FullName = device.FullName,
					Id = device.Id
				};
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error getting default audio device");
				return null;
			}
		}

		public AudioDeviceInfo GetDefaultAudioDevice()
		{
			return SettingsService.Instance.Settings.Item().AudioDevice;
		}

		public bool UpdateAudioProperties(AudioDeviceInfo adi)
		{
			// If an update is already running, the caller gets false at once instead of waiting on
			// the lock.
			if (AgentInfoService.Instance.UpdatingAudio)
				return false;
			
			lock (_updateLock)
			{
				try
				{
					AgentInfoService.Instance.UpdatingAudio = true;
					if (adi == null)
						return false;
					var muteResult = true;
					var defaultResult = true;
				
					
					var device = _controller?.GetDevice(adi.Id);
					if (device == null)
						return false;

					// The volume is compared as a truncated ushort, so a device at 49.7 counts as
					// 49 and a request for 49 changes nothing.
					if ((ushort)device.Volume != adi.Volume)
					{
						device.SetVolumeAsync(adi.Volume).Wait();
					}

					if (device.IsMuted != adi.IsMuted)
					{
						muteResult = device.SetMuteAsync(adi.IsMuted).Result;
					}


					if (adi.IsDefaultDevice && !device.IsDefaultDevice)
					{
						// The cached MediaInfo is updated ahead of the device switch so status
						// shows the new default at once; it is skipped if the loop has not yet
						// filled it.
						AgentInfoService.Instance.CurrentMediaInfo?.CurrentPlaybackDevice = adi;
						AgentInfoService.Instance.CurrentMediaInfo?.PlaybackDevices?.ForEach(d =>
						{
							d.IsDefaultDevice = d.Id == adi.Id;
						});
					
						defaultResult = device.SetAsDefault();
						// Blocks for 5 s while holding the lock and the UpdatingAudio flag, and
						// only then saves the new default to settings.
						Task.Delay(5000).Wait();
						var settings = SettingsService.Instance.Settings.Item();
						settings.AudioDevice = adi;
						SettingsService.Instance.UpdateSettings(settings);
					}

					// False only when a mute or default change made here failed.
					return muteResult && defaultResult;
				}
				finally
				{
				// This also runs on the early returns for a null adi or an unknown device, so the
				// polling loop's audio reads resume in every case.
				AgentInfoService.Instance.UpdatingAudio = false;
				}
			}
		}


		private static object _instanceLock = new object();
	}
}
