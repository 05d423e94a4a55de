using System.IO;

namespace Ralvovel.Utilities
{
    /// <summary>Reads and writes objects as XML files.</summary>
    public static class XmlSerializer
    {
        public static T Load<T>(string path)
        {
            // Throws if the file is missing. The cast throws when the root does not deserialize to
            // T.
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>Writes obj as its own type, creating the directory.</summary>
        public static void Save(object obj, string path)
        {
            // GetFullPath gives a bare file name its directory, so there is always a directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // File.Create empties an existing file before writing.
            using (FileStream stream = File.Create(path))
            {
                new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
            }
        }
    }
}
