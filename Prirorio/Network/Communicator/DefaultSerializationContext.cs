/*
 * Serialization context for the Camera device kind. It maps Camera to net device type 1 and back,
 * and builds Camera objects, their parameters and recording metadata. It also turns a preview
 * header plus image into a CameraDataFrame. For any other type it answers null or -1, which lets
 * CompositeSerializationContext fall through to another context.
 */
using System;
using System.Runtime.InteropServices;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Network.DataContracts;
using Prirorio.Services;

namespace Prirorio.Network.Communicator
{
    /// <summary>
    /// The device kinds of the program itself: cameras, whose preview frames carry a
    /// VideoStreamFrameHeader and a JPEG image. Settings objects go on the wire as they are.
    /// </summary>
    public class DefaultSerializationContext : INetSerializationContext
    {
        public const int CameraNetDeviceType = 1;

        /// <summary>
        /// The configuration argument is accepted but not kept.
        /// </summary>
        public DefaultSerializationContext(Configuration configuration)
        {
        }

        /// <summary>
        /// Null here lets a composite fall through to another context's comparer.
        /// </summary>
        public IDeviceMetadataComparer DeviceMetadataComparer => null;

        public ICaptureDevice CreateCaptureDevice(DeviceId id, MachineId machine, int groupId, int localId) =>
            id.Type == typeof(Camera) ? new Camera(id, machine, groupId) : null;

        public DeviceParameters CreateCaptureDeviceParameters(Type type, DeviceParameterDefinition definition) =>
            type == typeof(Camera) ? new CameraParameters(definition) : null;

        /// <summary>
        /// Always null, so when composed the definition is processed by another context.
        /// </summary>
        public DeviceParameterDefinition ProcessDeviceParameterDefinition(DeviceParameterDefinition definition) => null;

        public int GetNetDeviceType(Type type) => type == typeof(Camera) ? CameraNetDeviceType : -1;

        public Type GetDeviceType(int netDeviceType) => netDeviceType == CameraNetDeviceType ? typeof(Camera) : null;

        public object GetExportSettingsSerializationProxy(object settings) => settings;

        public object GetProcessingSettingsSerializationProxy(object settings) => settings;

        public object GetStreamParametersSerializationProxy(object parameters) => parameters;

        public unsafe DeviceDataFrame CreateStreamingFrameNotification(byte[] headerBytes, IStreamContainer frame, DeviceId deviceId, ulong streamId)
        {
            if (deviceId.Type != typeof(Camera))
                return null;
            // headerBytes is pinned and read as a marshalled VideoStreamFrameHeader, so the array
            // must hold at least that struct's size.
            VideoStreamFrameHeader header;
            fixed (byte* bytes = headerBytes)
                header = Marshal.PtrToStructure<VideoStreamFrameHeader>((IntPtr)bytes);
            // ReceiveTs is the local UTC time of receipt, while TimeStamp and FrameNumber come
            // from the sender's header; width and height are cast to int.
            return new CameraDataFrame
            {
                DeviceId = deviceId,
                StreamId = streamId,
                FrameData = frame,
                ReceiveTs = DateTime.UtcNow,
                Width = (int)header.Width,
                Height = (int)header.Height,
                TimeStamp = header.TimeStamp,
                FrameNumber = header.FrameNumber
            };
        }

        public DeviceRecordingMetadata ParseDeviceRecordingMetadata(DeviceId id, CaptureDevicePosition devicePosition, RecordedDeviceInfo deviceInfo, IntPtr data, int dataSize)
        {
            if (id.Type != typeof(Camera))
                return null;
            // The metadata's Camera is built with MachineId.Zero and group 0 and takes only the
            // recorded name and position. deviceInfo.CopyTo is then applied to the new metadata,
            // and its result is returned.
            return deviceInfo.CopyTo(new CameraRecordingMetadata(new Camera(id, MachineId.Zero, 0) { Name = deviceInfo.Name, Position = devicePosition }));
        }
    }
}
