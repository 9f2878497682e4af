/*
 * Builds recording metadata for each device listed in a JSON body. The serialization context does
 * the binary decoding and is given a pointer to the device's data bytes and their count.
 */
using System;
using System.Collections.Generic;
using Prirorio.Model;
using Prirorio.Network.DataContracts.Responses;

namespace Prirorio.Network.ResponseParsers
{
    class MediaExtInfoParser : IResponseParser
    {
        public unsafe object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            var result = new List<DeviceRecordingMetadata>();
            foreach (var device in SerializationUtils.FromJson<NetDeviceRecordingInfo[]>(readBuffer, serializationContext))
            {
                // The array is pinned only for this call, so the pointer must not outlive it. A
                // null or empty Data gives a null pointer and a length of 0.
                fixed (byte* data = device.Data)
                    result.Add(serializationContext.ParseDeviceRecordingMetadata(device.Id, device.Position, device.Info, (IntPtr)data, device.Data?.Length ?? 0));
            }
            return result.ToArray();
        }
    }
}
