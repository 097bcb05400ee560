/*
 * One shared Json.NET serializer, configured once in the static constructor, backs extension
 * methods that turn strings or streams into objects, objects into JSON text, and JSON into an
 * existing object. Every call except Prettify uses the same settings: enums are written as names,
 * null properties are left out, output is indented, and property names are camelCased.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.Text;

namespace SetupTool.Helpers
{
    public static class JsonHelper
    {
        private static JsonSerializer serializer;

        static JsonHelper()
        {
            serializer = new JsonSerializer();
            serializer.Converters.Add(new StringEnumConverter());
            serializer.NullValueHandling = NullValueHandling.Ignore;
            serializer.Formatting = Formatting.Indented;
            serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
        }

        public static T FromJson<T>(this string json) where T : class
        {
            // The class constraint means a JSON literal null comes back as null instead of
            // throwing.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        public static T FromJson<T>(this Stream jsonStream) where T : class
        {
            // Disposing the reader disposes the StreamReader too, and that closes the stream the
            // caller passed in.
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(jsonStream)))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        public static string ToJson(this object value)
        {
            string result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The writer has to be disposed before ToArray so that its buffered text is
                // flushed into the memory stream; ToArray still works after the stream is closed.
                using (StreamWriter streamWriter = new StreamWriter(memoryStream))
                {
                    serializer.Serialize(streamWriter, value);
                }

                // A StreamWriter built on a bare stream writes UTF-8 without a byte order mark, so
                // the decoded string has no leading BOM character.
                result = Encoding.UTF8.GetString(memoryStream.ToArray());
            }

            return result;
        }

        public static void Populate(string json, object target)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                // Fills the matching members of target in place instead of creating a new object.
                serializer.Populate(reader, target);
            }
        }

        public static string Prettify(this string json)
        {
            // Parses into a JToken and re-indents it without the shared serializer, so property
            // names and null values stay as they are in the input.
            return JToken.Parse(json).ToString(Newtonsoft.Json.Formatting.Indented);
        }
    }
}
