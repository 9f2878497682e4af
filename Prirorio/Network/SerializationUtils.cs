/*
 * Serializes and deserializes the JSON bodies that the network code exchanges, and turns raw
 * numeric parameter values into typed ones. Every call builds a new Newtonsoft serializer bound to
 * the given context, so DeviceId types are mapped through that context. The response parsers call
 * FromJson on the received buffer and then DecodeValues with a definition. It also reads
 * fixed-length string fields from raw buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Prirorio.Model;
using Prirorio.Services;

namespace Prirorio.Network
{
    /// <summary>
    /// Body encoding of the cluster links: JSON in which a DeviceId is {Type: net device type, Id},
    /// addresses are strings, and a value of a derived class names its class (only classes of
    /// this program are accepted).
    /// </summary>
    public static class SerializationUtils
    {
        /// <summary>
        /// Reads a NUL-padded UTF-8 field of exactly length bytes and moves cur past it.
        /// </summary>
        public static unsafe string ReadStringUtf8FixedLength(ref byte* cur, int length)
        {
            var count = 0;
            // Stops at the first NUL or at length, whichever comes first. For example, with length
            // 8 holding "abc" and five NULs, the result is "abc".
            while (count < length && cur[count] != 0)
                count++;
            var value = Encoding.UTF8.GetString(cur, count);
            // Advances by the full field length rather than by count, so the next field starts in
            // the right place.
            cur += length;
            return value;
        }

        public static JsonSerializer CreateSerializer(INetSerializationContext context)
        {
            // TypeNameHandling.Auto writes a type name only where the value's type differs from
            // the declared one, and every name read back goes through ProgramTypesBinder.
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new ProgramTypesBinder(),
                Converters = { new DeviceIdConverter(context), new AddressConverter() }
            });
        }

        public static byte[] ToJson(object value, INetSerializationContext context)
        {
            var writer = new StringWriter();
            CreateSerializer(context).Serialize(writer, value);
            return Encoding.UTF8.GetBytes(writer.ToString());
        }

        public static T FromJson<T>(byte[] body, INetSerializationContext context)
        {
            // The whole array is read from its start, and disposing the reader below also closes
            // the stream.
            return FromJson<T>(new MemoryStream(body), context);
        }

        public static T FromJson<T>(Stream stream, INetSerializationContext context)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8)))
                return CreateSerializer(context).Deserialize<T>(reader);
        }

        /// <summary>
        /// Values travel as the numbers DeviceSettingsIntValue carries; bool, IP address and
        /// string parameters get their own types back from the definition.
        /// </summary>
        internal static void DecodeValues(Dictionary<int, object> values, DeviceParameterDefinition definition)
        {
            // The keys are copied first because values are replaced during the loop, and changing
            // the dictionary while enumerating its Keys would throw.
            foreach (var id in values.Keys.ToArray())
            {
                // Only long values are converted, since Json.NET reads JSON integers into object
                // slots as long. Anything else, such as a string, a double or a value already
                // typed, is left as it is.
                if (!(values[id] is long value))
                    continue;
                // A null definition, or an id it does not find, matches no case, so the value
                // stays a long.
                switch (definition?.Find(id))
                {
                    case BoolDeviceParameterDefinition _:
                        values[id] = value != 0;
                        break;
                    case IpDeviceParameterDefinition _:
                        // The IPAddress(long) constructor accepts only IPv4 values and throws for
                        // a negative value or one above 0xFFFFFFFF.
                        values[id] = new IPAddress(value);
                        break;
                    case StringDeviceParameterDefinition _:
                    case SmallRWStringDeviceParameterDefinition _:
                        // Up to eight ASCII characters are packed into the long's bytes in machine
                        // byte order, with trailing NULs trimmed. For example, 0x434241 on a
                        // little-endian machine gives "ABC".
                        values[id] = Encoding.ASCII.GetString(BitConverter.GetBytes(value)).TrimEnd('\0');
                        break;
                }
            }
        }

        private class ProgramTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                // A name that resolves to a type from another assembly, framework types included,
                // is refused, so JSON type names can only create this program's classes.
                if (type.Assembly != typeof(ProgramTypesBinder).Assembly)
                    throw new JsonSerializationException("Type not allowed: " + typeName);
                return type;
            }
        }

        private class DeviceIdConverter : JsonConverter<DeviceId>
        {
            private readonly INetSerializationContext _context;

            public DeviceIdConverter(INetSerializationContext context)
            {
                _context = context;
            }

            public override void WriteJson(JsonWriter writer, DeviceId value, JsonSerializer serializer)
            {
                // Writes the context's net number for the device type. ReadJson maps it back with
                // GetDeviceType, and the two mappings must agree for a round trip.
                new JObject { ["Type"] = _context.GetNetDeviceType(value.Type), ["Id"] = value.Id }.WriteTo(writer);
            }

            public override DeviceId ReadJson(JsonReader reader, Type objectType, DeviceId existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var o = JObject.Load(reader);
                // If Id or Type is missing, the int cast throws.
                return new DeviceId((int)o["Id"], _context.GetDeviceType((int)o["Type"]));
            }
        }

        private class AddressConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(IPAddress) || objectType == typeof(IPEndPoint);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // For both address types this writes the ToString text, which ReadJson parses
                // back.
                writer.WriteValue(value.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var text = (string)reader.Value;
                if (objectType == typeof(IPAddress))
                    return IPAddress.Parse(text);
                var colon = text.LastIndexOf(':');
                return new IPEndPoint(IPAddress.Parse(text.Substring(0, colon)), int.Parse(text.Substring(colon + 1)));
            }
        }
    }
}
