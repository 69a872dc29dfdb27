// Stand-in for Jil's static JSON class (Jil JSON library): Serialize, Deserialize and DeserializeDynamic
// as the project calls them, handing on to Newtonsoft.Json. Enums are written by name, members marked
// [IgnoreDataMember] are left out, and dates follow Options.DateFormat ("\/Date(milliseconds since
// 1970-01-01)\/" without options).
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Jil
{
    public static class JSON
    {
        static JsonSerializer CreateSerializer(Options options)
        {
            var settings = new JsonSerializerSettings
            {
                DateFormatHandling = options?.DateFormat == DateTimeFormat.ISO8601
                    ? DateFormatHandling.IsoDateFormat
                    : DateFormatHandling.MicrosoftDateFormat,
            };
            settings.Converters.Add(new StringEnumConverter());
            return JsonSerializer.Create(settings);
        }

        public static string Serialize<T>(T data, Options options = null)
        {
            using (var writer = new StringWriter())
            {
                Serialize(data, writer, options);
                return writer.ToString();
            }
        }

        public static void Serialize<T>(T data, TextWriter output, Options options = null)
        {
            CreateSerializer(options).Serialize(output, data);
            output.Flush();
        }

        public static T Deserialize<T>(string text)
        {
            using (var reader = new StringReader(text))
                return Deserialize<T>(reader);
        }

        public static T Deserialize<T>(TextReader reader)
        {
            using (var json = new JsonTextReader(reader) { CloseInput = false })
                return CreateSerializer(null).Deserialize<T>(json);
        }

        /// <summary>
        /// Parses any JSON into a dynamic object: arrays can be iterated and object members read by
        /// name. Date strings stay strings.
        /// </summary>
        public static dynamic DeserializeDynamic(string text)
        {
            using (var json = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(json);
        }
    }
}
