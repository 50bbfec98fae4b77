/*
 * File-system helpers that create a folder, empty a folder by file pattern or by subfolder, and
 * strip characters not allowed in file names.
 */
using System;
using System.IO;
using System.Linq;

namespace BrareRio.DatabaseVersioning.Library.Utilities.IO
{
	internal static class DirectoryHelpers
	{
		public static void CreateIfNotExists(string path)
		{
			if (Directory.Exists(path))
				return;

			Directory.CreateDirectory(path);
		}

		public static void DeleteFiles(string path, string pattern)
		{
			var files = Directory.GetFiles(path, pattern);
			foreach (var f in files)
			{
				File.Delete(f);
			}
		}

		public static void DeleteFolders(string path)
		{
			// Only direct subfolders are listed, but each one is deleted with all its contents.
			// Files at the top level stay.
			var folders = Directory.GetDirectories(path);
			foreach (var d in folders)
			{
				Directory.Delete(d, true);
			}
		}

		public static string CleanForDirectoryName(string directory)
		{
			// Null, empty or whitespace input is returned unchanged. Otherwise every invalid
			// file-name character is removed, so "a/b" becomes "ab".
			if (string.IsNullOrWhiteSpace(directory)) return directory;
			var invalidCharacters = Path.GetInvalidFileNameChars();
			directory =
				invalidCharacters.Aggregate(directory, (current, c) => current.Replace(c.ToString(), String.Empty));
			return directory;
		}
	}
}
