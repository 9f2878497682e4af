/*
 * Command packet setting acquisition mode, normal or burst recording, trigger and burst options,
 * and the compression and container format.
 */
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetRecordingParameters, true, false)]
    public class NetPacketSetRecordingParameters
    {
        public AcquisitionMode AcqMode;
        public RecordingMode RecMode;
        public Triggered TriggeringParameters;
        public PhotoBurst PhotoBurstParameters;
        public RecordingFormat Format;
    }
}
