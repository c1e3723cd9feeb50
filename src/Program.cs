/*
 * Starts the agent: logging, then settings, Sentry error reporting only when a DSN is set, the
 * status service, and finally a web server on the settings' URL with three API areas.
 */
using Agent.Modules;
using Agent.Modules.Settings;
using Agent.Web;
using EmbedIO;
using Sentry;
using System;
using System.IO;

namespace Agent
{
	public static class Program
	{
		public static void Main()
		{
			Log.Init(Path.Combine(AppContext.BaseDirectory, "Logs"));
			var settings = SettingsService.Instance.Settings.Item();
			if (!string.IsNullOrEmpty(settings.SentryDsn))
			{
				SentrySdk.Init(settings.SentryDsn);
			}

			// The status loop starts with the service.
			_ = AgentInfoService.Instance;

			using (var server = CreateWebServer(settings.Url))
			{
				Log.Info("Agent listening on " + settings.Url);
				// Blocks Main until the server task ends; a failure comes out wrapped in an
				// AggregateException.
				server.RunAsync().Wait();
			}
		}

		public static WebServer CreateWebServer(string urlPrefix)
		{
			return new WebServer(urlPrefix)
				.WithWebApi("/api/obs", module => module.WithController<ObsController>())
				.WithWebApi("/api/steamvr", module => module.WithController<SteamVRController>())
				.WithWebApi("/api/virtualdesktop", module => module.WithController<VirtualDesktopController>());
		}
	}
}
