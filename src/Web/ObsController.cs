/*
 * Routes GET /start and /stop to OBS.Instance.Launch and Close, blocking on each task and
 * returning its string.
 */
using Agent.Modules.OBS;
using EmbedIO.Routing;
using HTTPProtocol;
using EmbedIO;

namespace Agent.Web
{
	internal class ObsController : WebApiControllerExt
	{
		[Route(HttpVerbs.Get, "/start")]
		public string Start()
		{
			return OBS.Instance.Launch().Result;
		}

		[Route(HttpVerbs.Get, "/stop")]
		public string Stop()
		{
			return OBS.Instance.Close().Result;
		}
	}
}
