/*
 * Maps GET /start, /stop, /restart and /startoculus to static VirtualDesktopProcessInfo calls.
 * /stop always returns null after stopping, and /startoculus calls the same restart method as
 * /restart.
 */
using HTTPProtocol;
using Agent.Models;
using Agent.Modules.VirtualDesktop;
using EmbedIO;
using EmbedIO.Routing;

namespace Agent.Web
{
	public class VirtualDesktopController : WebApiControllerExt
	{
		[Route(HttpVerbs.Get, "/start")]
		public StartProcessResult StartVirtualDesktop()
		{
			return VirtualDesktopProcessInfo.StartVirtualDesktop();
		}

		[Route(HttpVerbs.Get, "/stop")]
		public StartProcessResult StopVirtualDesktop()
		{
			VirtualDesktopProcessInfo.StopVirtualDesktop();
			return null;
		}

		[Route(HttpVerbs.Get, "/restart")]
		public StartProcessResult RestartVirtualDesktop()
		{
			return VirtualDesktopProcessInfo.RestartVirtualDesktop();
		}
		
		[Route(HttpVerbs.Get, "/startoculus")]
		public StartProcessResult StartVirtualDesktopOculus()
		{
			return VirtualDesktopProcessInfo.RestartVirtualDesktop();
		}
	}
}
