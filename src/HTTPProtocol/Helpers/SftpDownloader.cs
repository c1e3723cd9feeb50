/*
 * Uploads one local file over SFTP with the host and login held in SftpProperties, creating
 * missing remote folders first; each call opens and disposes its own client, the token only
 * affects connecting, and any exception is logged and returned as false.
 */
using Agent.Modules;
using Renci.SshNet;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace HTTPProtocol.Helpers
{
	public class SftpProperties
	{
		public string Host { get; set; }
		public int Port { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class SftpDownloader
	{
		private readonly SftpProperties _properties;

		public SftpDownloader(SftpProperties properties)
		{
			_properties = properties;
		}

		/// <summary>
		/// Creates each missing folder of remoteDirectory and uploads the file there; false on any error.
		/// </summary>
		public async Task<bool> UploadFile(string remoteDirectory, string fileName, string localPath, CancellationToken token)
		{
			try
			{
				using (var client = new SftpClient(_properties.Host, _properties.Port, _properties.Username, _properties.Password))
				{
					await client.ConnectAsync(token);
					// Keeps an absolute path absolute and rebuilds it folder by folder, so
					// "/logs/pc1" checks "/logs" then "/logs/pc1", leaving "/logs/pc1/" before
					// fileName.
					var directory = remoteDirectory.StartsWith("/") ? "/" : "";
					foreach (var folder in remoteDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries))
					{
						directory += folder;
						if (!client.Exists(directory)) client.CreateDirectory(directory);
						directory += "/";
					}
					using (var file = File.OpenRead(localPath))
					{
						client.UploadFile(file, directory + fileName);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "error uploading " + fileName + " to " + _properties.Host);
				return false;
			}
		}
	}
}
