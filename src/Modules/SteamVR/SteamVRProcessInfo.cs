namespace Agent.Modules.SteamVR
{
	/// <summary>
	/// Watches SteamVR's vrmonitor, whoever started it; a new watcher follows when openvrpaths.vrpath
	/// points elsewhere.
	/// </summary>
	public static class SteamVRProcessInfo
	{
		private static AppProcessWatcher _instance;
		private static readonly object _instanceLock = new object();

		public static AppProcessWatcher Instance
		{
			get
			{
				var path = OpenVrPathHelper.GetVrMonitorPath();
				lock (_instanceLock)
				{
					if (_instance == null || _instance.Model.ExePath != path)
					{
						_instance?.Dispose();
						_instance = new AppProcessWatcher(path);
					}
					return _instance;
				}
			}
		}
	}
}
