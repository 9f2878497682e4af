using System.Runtime.InteropServices;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Starts every frame of a data link; ExtraHeaderSize bytes of extra header and DataSize bytes
    /// of payload follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StreamHeader
    {
        public StreamType StreamType;
        public int ExtraHeaderSize;
        public int DataSize;
    }
}
