using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace HTTPProtocol.Helpers
{
	public static class ZipHelper
	{
		/// <summary>
		/// Writes one archive; each (folder in archive, file) pair becomes the entry folder/file name.
		/// </summary>
		public static void CompressFolders(IEnumerable<Tuple<string, string>> paths, string archivePath, CompressionLevel level)
		{
			using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
			{
				foreach (var path in paths)
				{
					archive.CreateEntryFromFile(path.Item2, path.Item1.Replace('\\', '/') + "/" + Path.GetFileName(path.Item2), level);
				}
			}
		}
	}
}
