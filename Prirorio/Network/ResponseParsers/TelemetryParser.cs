using System.IO;
using Prirorio.Model;

namespace Prirorio.Network.ResponseParsers
{
    /// <summary>
    /// Reads the JSON MachineTelemetry of a telemetry frame.
    /// </summary>
    class TelemetryParser
    {
        public static TelemetryParser Current { get; } = new TelemetryParser();

        public MachineTelemetry Parse(Stream stream, INetSerializationContext serializationContext)
        {
            return SerializationUtils.FromJson<MachineTelemetry>(stream, serializationContext);
        }
    }
}
