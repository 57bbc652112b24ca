/*
 * Round-trips a data-contract object through a UTF-8 XML string with DataContractSerializer.
 * Deserialize reads the text back as T, which must name the same data contract as the serialized
 * root, or ReadObject throws.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace WinKee.Common
{
    /// <summary>
    /// Turns data contracts into strings and back, for navigation parameters and page state.
    /// </summary>
    public static class Serialization
    {
        public static string Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                // This uses the runtime type of the value, so a null value throws here.
                new DataContractSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string text)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
