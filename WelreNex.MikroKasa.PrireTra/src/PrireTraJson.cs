/*
 * Converts objects to and from JSON text with DataContractJsonSerializer over in-memory UTF-8
 * streams. Serialize rejects null values. Deserialize returns null for blank input and wraps
 * serializer, cast, XML-reader and argument failures in a FormatException that keeps the original
 * as its inner exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace WelreNex.MikroKasa.PrireTra
{
    public static class PrireTraJson
    {
        private static readonly Encoding s_utf8 = new UTF8Encoding(false);

        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            // The simple dictionary format writes dictionaries as plain JSON objects instead of
            // arrays of key/value pairs.
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        public static string Serialize<T>(T value)
        {
            if (value == null) throw new ArgumentNullException("value");
            using (MemoryStream stream = new MemoryStream())
            {
                CreateSerializer(typeof(T)).WriteObject(stream, value);
                return s_utf8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(s_utf8.GetBytes(json)))
                {
                    return (T)CreateSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception e) when (e is SerializationException || e is InvalidCastException || e is XmlException || e is ArgumentException)
            {
                throw new FormatException("Odpověď prireTra není platný JSON: " + e.Message, e);
            }
        }
    }
}
