/*
 * Carries the payload for the SetRecordingMode network command, a single recording format packed
 * without padding.
 */
using System.Runtime.InteropServices;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetRecordingMode, false, false)]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NetPacketSetRecordingMode
    {
        public RecordingFormat Format;
    }
}
