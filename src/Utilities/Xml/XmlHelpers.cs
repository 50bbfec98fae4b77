/*
 * Writes an object to a file as indented XML with XmlSerializer and reads it back into the given
 * type.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using BrareRio.DatabaseVersioning.Library.Utilities.IO;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Xml
{
	internal static class XmlHelpers
	{
		public static void Serialize<T>(T instance, string file)
		{
			// Deleting first means an old, longer file leaves no trailing content behind.
			FileHelpers.DeleteIfExists(file);
			var serializer = new XmlSerializer(typeof (T));
			var settings = new XmlWriterSettings {Indent = true};
			using (var writer = XmlWriter.Create(file, settings))
			{
				serializer.Serialize(writer, instance);
			}
		}

		public static T Deserialize<T>(string file)
		{
			var serializer = new XmlSerializer(typeof (T));
			// With XmlResolver set to null, no external resources such as a DTD are fetched while
			// reading.
			using (var textReader = new XmlTextReader(file) { XmlResolver = null })
			{
				return (T) serializer.Deserialize(textReader);
			}
		}
	}
}
