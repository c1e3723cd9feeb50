// Stand-in for EmbedIO's Web API (not served here): routes requests to controller methods by their Route attributes.
using EmbedIO.Routing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace EmbedIO.Routing
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class RouteAttribute : Attribute
	{
		public RouteAttribute(HttpVerbs verb, string route)
		{
			Verb = verb;
			Route = route;
		}

		public HttpVerbs Verb { get; }
		public string Route { get; }
	}
}

namespace EmbedIO.WebApi
{
	public class WebApiController
	{
		/// <summary>
		/// Here this is the raw HttpListenerContext, unlike EmbedIO's IHttpContext.
		/// </summary>
		public HttpListenerContext HttpContext { get; internal set; }
	}

	public class WebApiModule
	{
		private readonly string _baseRoute;
		private readonly List<(RouteAttribute Route, MethodInfo Method)> _routes = new List<(RouteAttribute, MethodInfo)>();

		internal WebApiModule(string baseRoute)
		{
			_baseRoute = baseRoute.TrimEnd('/');
		}

		public WebApiModule WithController<T>() where T : WebApiController, new()
		{
			foreach (var method in typeof(T).GetMethods())
			{
				foreach (var route in method.GetCustomAttributes<RouteAttribute>())
				{
					_routes.Add((route, method));
				}
			}
			return this;
		}

		internal async Task<bool> TryHandleAsync(HttpListenerContext context)
		{
			var path = context.Request.Url.AbsolutePath;
			if (!path.StartsWith(_baseRoute + "/")) return false;
			var segments = path.Substring(_baseRoute.Length).Split('/');

			foreach (var (route, method) in _routes)
			{
				var pattern = route.Route.Split('/');
				if (!route.Verb.ToString().Equals(context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase)
					|| pattern.Length != segments.Length) continue;

				var values = new Dictionary<string, string>();
				var matches = true;
				for (var i = 0; i < pattern.Length && matches; i++)
				{
					if (pattern[i].StartsWith("{") && pattern[i].EndsWith("}"))
						values[pattern[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
					else
						matches = pattern[i] == segments[i];
				}
				if (!matches) continue;

				// A new controller serves each request, as in EmbedIO.
				var controller = (WebApiController)Activator.CreateInstance(method.DeclaringType);
				controller.HttpContext = context;
				// Route values are passed as strings without conversion, unlike EmbedIO, which
				// converts them to each parameter's type.
				var args = method.GetParameters()
					.Select(p => values.TryGetValue(p.Name, out var value) ? value : p.DefaultValue)
					.ToArray();

				var result = method.Invoke(controller, args);
				if (result is Task task)
				{
					await task;
					result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
				}

				if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
				{
					// Serialized with Newtonsoft.Json in this stub; EmbedIO's default response
					// serializer is its own JSON serializer.
					var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
					context.Response.ContentType = "application/json";
					await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
				}
				return true;
			}
			return false;
		}
	}
}
