/*
 * Implements ISerializer with JavaScriptSerializer, creating a new serializer for every call, and
 * SerializerFactory hands out this implementation.
 */
using System.Web.Script.Serialization;

namespace JComm.Shared.Utilities
{
    public class JsonSerializer : ISerializer
    {
        public T Deserialize<T>(string jsonstring) where T : class
        {
            return new JavaScriptSerializer().Deserialize<T>(jsonstring);
        }

        public string Serialize<T>(T input) where T : class
        {
            return new JavaScriptSerializer().Serialize(input);
        }
    }

    public class SerializerFactory
    {
        /// <summary>
        /// Returns a new instance on every call.
        /// </summary>
        public static ISerializer Create()
        {
            return new JsonSerializer();
        }
    }

}
