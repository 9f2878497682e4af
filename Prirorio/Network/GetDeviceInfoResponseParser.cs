/*
 * Decodes the binary reply to a device-info request into a DeviceInfoPack. The buffer holds a
 * 32-bit device count and then fixed-size device records. Each record has a type id, a device id,
 * three 64-byte UTF-8 strings, two vectors and an angle. When at least one device is listed, a map
 * block follows with sizes, a scale, a background rectangle and a length-prefixed background
 * image. Each block is bounds-checked by EnsureAvailable before it is read. Numbers are read as
 * raw memory in host byte order.
 */
using System;
using System.Collections.Generic;
using Prirorio.Model;
using Prirorio.Network.DataContracts;

namespace Prirorio.Network
{
    class GetDeviceInfoResponseParser : IResponseParser
    {
        public unsafe object Parse(Byte[] readBuffer, UInt32 headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            var devices = new List<CaptureDeviceInfo>();

            // Pins the array so raw pointers into it stay valid throughout parsing.
            fixed (byte* buffer = readBuffer)
            {
                var cur = buffer;
                var end = buffer + readBuffer.Length;
                EnsureAvailable(cur, end, sizeof(Int32));
                // A negative count skips the loop; a huge count still fails at the first record
                // that runs past the end.
                var devCount = *(Int32*)cur;
                cur += sizeof(Int32);
                for (int i = 0; i < devCount; i++)
                {
                    // A record is 2*4 + 3*64 + 7*4 = 228 bytes: two ints, three strings, two
                    // three-float vectors and one angle.
                    EnsureAvailable(cur, end, 2 * sizeof(Int32) + 3 * 64 + 7 * sizeof(float));
                    var devType = *(Int32*)cur;
                    cur += sizeof(Int32);

                    // Resolving the type before building DeviceId means an unmapped type id aborts
                    // the whole parse.
                    var type = serializationContext.GetDeviceType(devType);
                    if (type == null)
                        throw new Exception("Unknown device type: " + devType);

                    var id = *(Int32*)cur;
                    cur += sizeof(Int32);
                    var devName = SerializationUtils.ReadStringUtf8FixedLength(ref cur, 64);

                    var modelNames = new List<string>();
                    // Two model-name slots follow the name; blank slots are dropped, so ModelInfo
                    // can hold zero, one or two names.
                    for (int j = 0; j < 2; j++)
                    {
                        var str = SerializationUtils.ReadStringUtf8FixedLength(ref cur, 64);
                        if (!string.IsNullOrWhiteSpace(str))
                            modelNames.Add(str);
                    }

                    Vector3D position = ReadVector(ref cur);
                    Vector3D direction = ReadVector(ref cur);
                    var angle = *(float*)cur;
                    cur += sizeof(float);

                    devices.Add(new CaptureDeviceInfo(new DeviceId(id, type))
                    {
                        ModelInfo = new DeviceModelInfo(modelNames.ToArray()),
                        Position = new CaptureDevicePosition(position, direction, angle),
                        Name = devName,
                    });
                }

                var mapInfo = new DeviceMapInfo();
                // The map block is present only when devices were listed; otherwise an empty
                // DeviceMapInfo is returned.
                if (devCount > 0)
                {
                    // Fixed part of the map block: 9 ints plus 1 float, i.e. 40 bytes, ending with
                    // the background length.
                    EnsureAvailable(cur, end, 9 * sizeof(Int32) + sizeof(float));
                    var w = *(Int32*)cur;
                    cur += sizeof(Int32);
                    var h = *(Int32*)cur;
                    cur += sizeof(Int32);
                    mapInfo.MapSize = new System.Windows.Size(w, h);
                    mapInfo.MapToScreenScale = *(float*)cur;
                    cur += sizeof(float);

                    w = *(Int32*)cur;
                    cur += sizeof(Int32);
                    h = *(Int32*)cur;
                    cur += sizeof(Int32);
                    mapInfo.IconSize = new System.Windows.Size(w, h);

                    var x = *(Int32*)cur;
                    cur += sizeof(Int32);
                    var y = *(Int32*)cur;
                    cur += sizeof(Int32);
                    w = *(Int32*)cur;
                    cur += sizeof(Int32);
                    h = *(Int32*)cur;
                    cur += sizeof(Int32);
                    mapInfo.BgRect = new System.Windows.Rect(new System.Windows.Point(x, y),
                        new System.Windows.Size(w, h));

                    var bgSize = *(Int32*)cur;
                    cur += sizeof(Int32);
                    // Checks the variable-length image separately; a negative length is rejected
                    // here as well.
                    EnsureAvailable(cur, end, bgSize);
                    mapInfo.MapBg = new byte[bgSize];
                    fixed(byte* dstPtr = mapInfo.MapBg)
                        Interop.memcpy((IntPtr)dstPtr, (IntPtr)cur, bgSize);
                }

                return new DeviceInfoPack()
                {
                    DeviceMapInfo = mapInfo,
                    DeviceInfos = devices.ToArray(),
                };
            }
        }

        /// <summary>
        /// Throws unless count is non-negative and at least count bytes remain between cur and end.
        /// </summary>
        private static unsafe void EnsureAvailable(byte* cur, byte* end, long count)
        {
            if (count < 0 || end - cur < count)
                throw new Exception("Malformed device info response");
        }

        /// <summary>
        /// Reads x, y and z as floats and advances by 12 bytes; the caller must already have
        /// checked that those bytes are available.
        /// </summary>
        private static unsafe Vector3D ReadVector(ref byte* buffer)
        {
            var x = *(float*)buffer;
            buffer += sizeof(float);
            var y = *(float*)buffer;
            buffer += sizeof(float);
            var z = *(float*)buffer;
            buffer += sizeof(float);
            return new Vector3D(x, y, z);
        }
    }
}
