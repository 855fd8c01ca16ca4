/*
 * Reads and writes the JSON of the data contracts with DataContractJsonSerializer. A value is
 * written as its runtime type, so an object argument keeps its DataMember names. Neither method
 * throws: a text that does not parse gives false and a default value.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DaltaNia.Utilities
{
    static class JsonParseHelper
    {
        public static bool Deserialize<T>(string json, out T value)
        {
            value = default;
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                value = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                return value != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool Serialize<T>(T value, out string json)
        {
            json = string.Empty;
            try
            {
                using var stream = new MemoryStream();
                new DataContractJsonSerializer(value?.GetType() ?? typeof(T)).WriteObject(stream, value);
                json = Encoding.UTF8.GetString(stream.ToArray());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
