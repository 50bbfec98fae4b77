// Stand-in for the maker's utility library (BrareRio.Utilities.Xml and BrareRio.Utilities.IO).
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BrareRio.Utilities.Xml
{
    public static class XmlSerializationHelpers
    {
        public static T LoadFrom<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}

namespace BrareRio.Utilities.IO
{
    public static class FileHelpers
    {
        /// <summary>Replaces each character that a file name cannot hold with the given one.</summary>
        public static string MakeCharacterSafeFileName(string name, char replacement)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? replacement : c).ToArray());
        }
    }
}
