/*
 * Describes audio playback devices: one device's id, name, volume and mute state, and the current
 * and default device beside the full list.
 */
using System;
using System.Collections.Generic;

namespace HTTPProtocol.Models
{
	public class AudioDeviceInfo
	{
		public Guid Id { get; set; }
		public string FullName { get; set; }
		public ushort Volume { get; set; }
		public bool IsMuted { get; set; }
		public bool IsDefaultDevice { get; set; }
	}

	public class MediaInfo
	{
		public AudioDeviceInfo CurrentPlaybackDevice { get; set; }
		public AudioDeviceInfo DefaultPlaybackDevice { get; set; }
		public List<AudioDeviceInfo> PlaybackDevices { get; set; }
	}
}
