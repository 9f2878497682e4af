/*
 * Carries one received data frame to its handlers: the stream type, a device header, an untyped
 * data header, and a payload split across memory blocks, with its size given separately.
 */
using Prirorio.Network.DataContracts;

namespace Prirorio.Network
{
    public class DataFrameReceivedEventArgs
    {
        public readonly MemBlock[] Data;
        public readonly int Size;
        public StreamDeviceHeader DeviceHeader;
        public object DataHeader;
        public StreamType StreamType;

        public DataFrameReceivedEventArgs(StreamType streamType, StreamDeviceHeader deviceHeader, object dataHeader, MemBlock[] data, int size)
        {
            StreamType = streamType;
            DeviceHeader = deviceHeader;
            DataHeader = dataHeader;
            Data = data;
            Size = size;
        }
    }
}
