// Stand-in for the JSON event formatter of the Enterprise Library Semantic Logging Application
// Block (namespace ...SemanticLogging.Formatters): writes each event as one JSON object, objects
// separated by commas, so that a whole file wrapped in [ ] reads as a JSON array.
using System;
using System.Diagnostics.Tracing;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Formatters
{
    /// <summary>The project asks for indented JSON only.</summary>
    public enum EventTextFormatting
    {
        Indented,
    }

    public class JsonEventTextFormatter
    {
        public JsonEventTextFormatter(EventTextFormatting formatting)
        {
        }

        /// <param name="first">True when the event starts a file, so no separator goes before it.</param>
        public void WriteEvent(EventWrittenEventArgs eventData, DateTime timestamp, TextWriter writer, bool first)
        {
            if (!first) writer.Write(",");
            writer.WriteLine();
            using (var json = new JsonTextWriter(writer) { CloseOutput = false, Formatting = Newtonsoft.Json.Formatting.Indented })
            {
                json.WriteStartObject();
                json.WritePropertyName("ProviderName");
                json.WriteValue(eventData.EventSource?.Name);
                json.WritePropertyName("EventId");
                json.WriteValue(eventData.EventId);
                json.WritePropertyName("EventName");
                json.WriteValue(eventData.EventName);
                json.WritePropertyName("Keywords");
                json.WriteValue((long)eventData.Keywords);
                json.WritePropertyName("Level");
                json.WriteValue((int)eventData.Level);
                json.WritePropertyName("Message");
                json.WriteValue(eventData.Message);
                json.WritePropertyName("Opcode");
                json.WriteValue((int)eventData.Opcode);
                json.WritePropertyName("Task");
                json.WriteValue((int)eventData.Task);
                json.WritePropertyName("Version");
                json.WriteValue(eventData.Version);
                json.WritePropertyName("Payload");
                json.WriteStartObject();
                var names = eventData.PayloadNames;
                var values = eventData.Payload;
                for (int i = 0; values != null && i < values.Count; i++)
                {
                    json.WritePropertyName(names != null && i < names.Count ? names[i] : "arg" + i);
                    json.WriteValue(values[i]);
                }
                json.WriteEndObject();
                json.WritePropertyName("Timestamp");
                json.WriteValue(timestamp.ToString("o"));
                json.WriteEndObject();
            }
        }
    }
}
