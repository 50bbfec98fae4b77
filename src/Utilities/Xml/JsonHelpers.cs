/*
 * Writes an object to a file as indented JSON with Json.NET and reads it back, using UTF-8 text
 * both ways.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Xml
{
	internal class JsonHelpers
	{
		public static void Serialize<T>(T instance, string file)
		{
			// Any existing file is deleted first, and the writer also opens the file in overwrite
			// mode, so no old content remains.
			FileHelpers.DeleteIfExists(file);
			var serializer = new JsonSerializer();
			// Indents with two spaces per level. Disposing both writers flushes the text to disk.
			using (TextWriter textWriter = new StreamWriter(file, false, Encoding.UTF8))
			using (JsonTextWriter jsonWriter = new JsonTextWriter(textWriter) { Formatting = Formatting.Indented, Indentation = 2, IndentChar = ' ' })
				serializer.Serialize(jsonWriter, instance);
		}

		/// <summary>
		/// The file is read as UTF-8, as Serialize writes it.
		/// </summary>
		public static T Deserialize<T>(string file)
		{
			var serializer = new JsonSerializer();
			using (TextReader streamReader = new StreamReader(file, Encoding.UTF8))
			using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
				return serializer.Deserialize<T>(jsonReader);
		}
	}
}
