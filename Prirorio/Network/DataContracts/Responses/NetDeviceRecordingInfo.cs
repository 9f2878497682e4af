using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Responses
{
    /// <summary>
    /// One device of a recorded scene; ResponseMediaExtInfo carries an array of these, and the
    /// serialization context reads Data.
    /// </summary>
    public class NetDeviceRecordingInfo
    {
        public DeviceId Id;
        public CaptureDevicePosition Position;
        public RecordedDeviceInfo Info;
        public byte[] Data;
    }
}
