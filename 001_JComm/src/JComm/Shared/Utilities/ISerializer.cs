/*
 * Generic conversion of class-type objects to strings and back.
 */
namespace JComm.Shared.Utilities
{
    public interface ISerializer
    {
        T Deserialize<T>(string jsonstring) where T : class;
        string Serialize<T>(T input) where T : class;
    }
}
