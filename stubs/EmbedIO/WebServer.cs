// Stand-in for EmbedIO (not served here): a web server on System.Net.HttpListener with Web API modules.
using EmbedIO.WebApi;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO
{
	/// <summary>
	/// Only GET and POST exist here; EmbedIO's HttpVerbs also has Put, Delete and others.
	/// </summary>
	public enum HttpVerbs
	{
		Get,
		Post
	}

	public class WebServer : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly List<WebApiModule> _modules = new List<WebApiModule>();

		public WebServer(string urlPrefix)
		{
			_listener.Prefixes.Add(urlPrefix);
		}

		public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
		{
			var module = new WebApiModule(baseRoute);
			configure(module);
			_modules.Add(module);
			return this;
		}

		public async Task RunAsync(CancellationToken token = default)
		{
			_listener.Start();
			using (token.Register(_listener.Stop))
			{
				while (!token.IsCancellationRequested)
				{
					HttpListenerContext context;
					try
					{
						context = await _listener.GetContextAsync();
					}
					catch (Exception) when (token.IsCancellationRequested)
					{
						return;
					}
					_ = Task.Run(() => HandleAsync(context));
				}
			}
		}

		private async Task HandleAsync(HttpListenerContext context)
		{
			try
			{
				var handled = false;
				foreach (var module in _modules)
				{
					if (handled = await module.TryHandleAsync(context)) break;
				}
				if (!handled) context.Response.StatusCode = 404;
			}
			catch (Exception)
			{
				context.Response.StatusCode = 500;
			}
			context.Response.Close();
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}

	public static class HttpContextExtensions
	{
		public static async Task<string> GetRequestBodyAsStringAsync(this HttpListenerContext context)
		{
			using (var reader = new System.IO.StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
			{
				return await reader.ReadToEndAsync();
			}
		}
	}
}
