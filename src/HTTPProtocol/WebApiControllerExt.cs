using EmbedIO;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace HTTPProtocol
{
	/// <summary>
	/// The base of the agent's controllers.
	/// </summary>
	public class WebApiControllerExt : WebApiController
	{
		protected async Task<T> BodyToObjAsync<T>()
		{
			return JsonConvert.DeserializeObject<T>(await HttpContext.GetRequestBodyAsStringAsync());
		}
	}
}
