/*
 * Polls OpenVR, hardware and audio information on a background loop, pausing one second between
 * passes, and caches the latest results for readers through properties. The loop starts when the
 * single lazily created instance is constructed. Each probe is caught and logged on its own, so a
 * failing probe keeps its previous cached value while the others still refresh. Audio is skipped
 * while UpdatingAudio is set. Dispose cancels the token that ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HTTPProtocol.Models;
using HTTPProtocol.Models.SteamVR;

namespace Agent.Modules
{
	public class AgentInfoService : IDisposable
	{
		private static AgentInfoService _instance;
		private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(1);
		private static object _instanceLock = new object();
		private CancellationTokenSource _cts = new CancellationTokenSource();
		private OpenVrInfo _currentOpenVrInfo;
		private HardwareInfo _currentHardwareInfo;
		private MediaInfo _currentMediaInfo;

		public OpenVrInfo CurrentOpenVrInfo => _currentOpenVrInfo;
		public HardwareInfo CurrentHardwareInfo => _currentHardwareInfo;
		public MediaInfo CurrentMediaInfo => _currentMediaInfo;
		
		/// <summary>
		/// Double-checked locking: the outer test skips the lock once the instance exists, and the
		/// inner test stops two racing threads from each constructing a service, which would start
		/// two polling loops.
		/// </summary>
		public static AgentInfoService Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_instanceLock)
					{
						if (_instance == null)
						{
							_instance = new AgentInfoService();
						}
					}
				}

				return _instance;
			}
		}

		/// <summary>
		/// AudioService.UpdateAudioProperties sets this while it changes a device, so the loop does
		/// not read devices in the middle of a change.
		/// </summary>
		internal bool UpdatingAudio { get; set; }
		public AgentInfoService()
		{
			LoopAction(() =>
			{
				
				try
				{
					_currentOpenVrInfo = SoftwareInfo.SoftwareInfoService.GetCurrentOpenVrInfo();
				}
				catch (Exception ex)
				{
					Log.Error(ex);
				}
				
				try
				{
					_currentHardwareInfo = HardwareInfoService.HardwareInfoService.GetHardwareInfo();
				}
				catch (Exception ex)
				{
					Log.Error(ex);
				}
				
				if (!UpdatingAudio)
				{
					try
					{
						_currentMediaInfo = new MediaInfo()
						{
							CurrentPlaybackDevice = AudioService.Instance.GetCurrentAudioDevice(),
							DefaultPlaybackDevice = AudioService.Instance.GetDefaultAudioDevice(),
							PlaybackDevices = AudioService.Instance.GetAudioDevices(),
						};
					}
					catch (Exception ex)
					{
						Log.Error(ex);
					}
				}
				
			}, _cts.Token);
		}

		private static void LoopAction(Action action,
			CancellationToken token, TimeSpan? delay = null)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));

			Task.Factory.StartNew(async () =>
			{
				try
				{
					while (!token.IsCancellationRequested)
					{
						action();
						try
						{
							// Cancellation during the wait is swallowed, so control returns to the
							// while test, which sees the token and ends the loop.
							await Task.Delay(delay ?? DefaultDelay, token);
						}
						catch (TaskCanceledException)
						{
						}
						catch (OperationCanceledException)
						{
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex);
				}
			},token);
		}
		
		#region Dispose Pattern

		

		public void Dispose()
		{
			_cts.Cancel();
		}
		#endregion
	}
}
