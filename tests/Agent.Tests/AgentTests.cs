/*
 * Checks the agent's web server and its settings end to end: a GET to each of three controllers
 * answers 200 with JSON, unknown routes give 404, and settings saved through SettingsService come
 * back unchanged from settings.json.
 */
using Agent.Modules.Settings;
using HTTPProtocol.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using Xunit;

namespace Agent.Tests
{
	public class AgentTests
	{
		[Fact]
		public void WebServerAnswersEachControllerAndUnknownRoutes()
		{
			foreach (var route in new[] { "/api/steamvr/processdescriptor", "/api/virtualdesktop/stop", "/api/obs/stop" })
			{
				var (status, body) = Env.Send(route);
				Assert.Equal(HttpStatusCode.OK, status);
				JToken.Parse(body);
			}
			Assert.Equal(HttpStatusCode.NotFound, Env.Send("/api/steamvr/nothing").Status);
			// Sent as a POST with an empty JSON object, the same path is not found.
			Assert.Equal(HttpStatusCode.NotFound, Env.Send("/api/steamvr/processdescriptor", new { }).Status);
		}

		[Fact]
		public void SettingsAreReadBackFromTheirFile()
		{
			var file = Path.Combine(SettingsService.Instance.ConfigRoot, "settings.json");
			var before = File.ReadAllText(file);
			try
			{
				var settings = SettingsService.Instance.Settings.Item();
				settings.MultiverseUpdateLatency = 250;
				settings.AudioDevice = new AudioDeviceInfo { Id = Guid.NewGuid(), FullName = "Speakers", Volume = 7 };
				SettingsService.Instance.UpdateSettings(settings);

				Assert.Equal(JsonConvert.SerializeObject(settings), JsonConvert.SerializeObject(new SettingsFile(file).Item()));
				// A settings file that does not exist reads as a default AgentSettings.
				Assert.Equal(new AgentSettings().Url, new SettingsFile(file + ".missing").Item().Url);
			}
			finally
			{
				// Puts back the text the file had before, so later tests see the settings Env.Init
				// saved.
				File.WriteAllText(file, before);
			}
		}
	}
}
