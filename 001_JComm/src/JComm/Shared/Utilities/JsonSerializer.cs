using System.Web.Script.Serialization;

namespace JComm.Shared.Utilities
{
    /// <summary>
    /// Creates a new JavaScriptSerializer per call. Its default maximum JSON length applies, and
    /// malformed input throws.
    /// </summary>
    public class JsonSerializer : ISerializer
    {
        public T Deserialize<T>(string jsonstring) where T : class
        {
            var serializer1 = new JavaScriptSerializer();
            var obj1 = serializer1.Deserialize<T>(jsonstring);
            return obj1;
        }

        public string Serialize<T>(T input) where T : class
        {
            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(input);
            return json;
        }
    }

    public class SerializerFactory
    {
        public static ISerializer Create()
        {
            return new JsonSerializer();
        }
    }

}
