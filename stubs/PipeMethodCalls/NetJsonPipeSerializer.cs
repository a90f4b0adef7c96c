// Replacement for the PipeMethodCalls library, written for the TMount project.
// JSON serializer for pipe arguments and results, based on Newtonsoft.Json.
using System;
using System.Text;
using Newtonsoft.Json;

namespace PipeMethodCalls.NetJson
{
    /// <summary>
    /// Serializes each value as UTF-8 JSON. DateTime values keep their Kind (Utc, Local or
    /// Unspecified) and exact value, and date-like strings stay strings.
    /// </summary>
    public class NetJsonPipeSerializer : IPipeSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            DateParseHandling = DateParseHandling.None
        };

        public byte[] Serialize(object o)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o, Settings));
        }

        public object Deserialize(byte[] data, Type type)
        {
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type, Settings);
        }
    }
}
