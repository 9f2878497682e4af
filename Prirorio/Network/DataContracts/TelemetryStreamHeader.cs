using System.Runtime.InteropServices;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Extra header of a telemetry frame; a Values frame carries a MachineTelemetry as JSON.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TelemetryStreamHeader
    {
        public enum ValueType
        {
            Values = 0
        }

        public ValueType DataType;
    }
}
