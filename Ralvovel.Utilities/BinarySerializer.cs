using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Ralvovel.Utilities
{
    /// <summary>Reads and writes objects with the BinaryFormatter.</summary>
    public static class BinarySerializer
    {
        /// <summary>The object in the file, or default(T) when there is no such file.</summary>
        public static T Load<T>(string path)
        {
            // A missing file gives default(T), which is null for a class. A stored object of
            // another type throws InvalidCastException.
            if (!File.Exists(path))
            {
                return default(T);
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>Writes obj, creating the directory.</summary>
        public static void Save(object obj, string path)
        {
            // GetFullPath comes first because a bare name like "x.bin" has an empty folder name,
            // which CreateDirectory refuses. File.Create then truncates an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream stream = File.Create(path))
            {
                new BinaryFormatter().Serialize(stream, obj);
            }
        }
    }
}
