namespace Ralvovel.Utilities
{
    /// <summary>The XML serializer under its other name.</summary>
    public static class Serializer
    {
        public static T Load<T>(string path)
        {
            // Both members forward to XmlSerializer with the same arguments and result.
            return XmlSerializer.Load<T>(path);
        }

        public static void Save(object obj, string path)
        {
            XmlSerializer.Save(obj, path);
        }
    }
}
