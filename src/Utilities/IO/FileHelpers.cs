/*
 * Deletes a file if it is present, builds an extension search pattern, and picks a free file path
 * for a database object name.
 */
using System.IO;

namespace BrareRio.DatabaseVersioning.Library.Utilities.IO
{
	internal static class FileHelpers
	{
		public static void DeleteIfExists(string file)
		{
			if (File.Exists(file))
			{
				File.Delete(file);
			}
		}

		public static string GetPatternByExtension(string extension)
		{
			// For example, "sql" gives "*.sql".
			return (string.Format("{0}.{1}", "*", extension));
		}

		public static string GetValidFilePath(string objectName, string directory, string extension, out bool nameChanged)
		{
			string filePath = BrareRio.Utilities.IO.FileHelpers.MakeCharacterSafeFileName(objectName, '|');
			
			// we want to remove |'s from the file
			filePath = filePath.Replace("|", "");
			
			// check to see if the object name and filePath differ
			nameChanged = (filePath != objectName);

			string fileToUse = Path.Combine(directory, filePath + "." + extension);
			
			// Appends _1, _2 and so on until a free name is found. For example, if Orders.sql is
			// taken, the result is Orders_1.sql, and nameChanged becomes true.
			int index = 0;
			while (File.Exists(fileToUse))
			{
				nameChanged = true;
				index++;
				fileToUse = Path.Combine(directory, filePath + "_" + index + "." + extension);
			}
			return fileToUse;
		}
	}
}
