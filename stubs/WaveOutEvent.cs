// Stand-in for NAudio's WaveOutEvent, the Windows sound device: plays to no device, reading its provider at
// the pace of its wave format on a thread of its own until the provider ends or Stop is called.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
	public class WaveOutEvent : IWavePlayer
	{
		private IWaveProvider _provider;
		private volatile bool _stopping;

		public PlaybackState PlaybackState { get; private set; }
		public float Volume { get; set; } = 1;
		public WaveFormat OutputWaveFormat => _provider?.WaveFormat;
		public event EventHandler<StoppedEventArgs> PlaybackStopped;

		public void Init(IWaveProvider waveProvider)
		{
			_provider = waveProvider;
		}

		public void Play()
		{
			if (PlaybackState == PlaybackState.Playing) return;
			PlaybackState = PlaybackState.Playing;
			_stopping = false;
			new Thread(() =>
			{
				var bytesPerSecond = _provider.WaveFormat.AverageBytesPerSecond;
				var buffer = new byte[Math.Max(bytesPerSecond / 10, _provider.WaveFormat.BlockAlign)];
				var clock = Stopwatch.StartNew();
				long played = 0;
				int read;
				while (!_stopping && (read = _provider.Read(buffer, 0, buffer.Length)) > 0)
				{
					played += read;
					var ahead = played * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
					if (ahead > 0) Thread.Sleep((int)ahead);
				}
				if (!_stopping) PlaybackState = PlaybackState.Stopped;
				PlaybackStopped?.Invoke(this, new StoppedEventArgs());
			}) { IsBackground = true }.Start();
		}

		public void Pause()
		{
			_stopping = true;
			PlaybackState = PlaybackState.Paused;
		}

		public void Stop()
		{
			_stopping = true;
			PlaybackState = PlaybackState.Stopped;
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
