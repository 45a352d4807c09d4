using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Serializace JSON těla pro prireTra přes <see cref="DataContractJsonSerializer"/>
    /// (s <c>UseSimpleDictionaryFormat</c>).
    /// </summary>
    public static class PrireTraJson
    {
        static readonly Encoding s_utf8 = new UTF8Encoding(false);

        static DataContractJsonSerializer CreateSerializer(Type type)
        {
            // Simple dictionary format writes dictionaries as plain JSON objects instead of
            // key/value arrays.
            var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            return new DataContractJsonSerializer(type, settings);
        }

        /// <summary>Serializuje objekt do JSON textu (UTF-8).</summary>
        public static string Serialize<T>(T value)
        {
            if (value == null) throw new ArgumentNullException("value");
            using (var memory = new MemoryStream())
            {
                CreateSerializer(typeof(T)).WriteObject(memory, value);
                return s_utf8.GetString(memory.ToArray());
            }
        }

        /// <summary>
        /// Deserializuje objekt z JSON textu. Prázdný text vrací <c>null</c>; text, který
        /// není platný JSON nebo neodpovídá modelu, vyhodí <see cref="FormatException"/> s
        /// popisem.
        /// </summary>
        public static T Deserialize<T>(string json) where T : class
        {
            // Empty or whitespace text yields null rather than an exception, so callers must
            // handle a null result.
            if (String.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                using (var memory = new MemoryStream(s_utf8.GetBytes(json)))
                {
                    return (T)CreateSerializer(typeof(T)).ReadObject(memory);
                }
            }
            catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException || ex is InvalidCastException || ex is System.Xml.XmlException || ex is ArgumentException)
            {
                throw new FormatException("Odpověď prireTra není platný JSON: " + ex.Message, ex);
            }
        }
    }
}
