/*
 * Combines several serialization contexts into one, so each device kind can be handled by the
 * context that knows it. Every member forwards the same call to the stored contexts in turn and
 * returns the first usable answer. A context that does not know a type signals this with null, or
 * with -1 for the net device type number.
 */
using System;
using System.Linq;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;

namespace Prirorio.Network.Communicator
{
    /// <summary>
    /// Asks its contexts from the last given to the first, skipping nulls; the first answer other
    /// than null (or -1) wins, so a later context overrides an earlier one.
    /// </summary>
    public class CompositeSerializationContext : INetSerializationContext
    {
        /// <summary>
        /// Held already filtered and reversed, so index 0 is the context that was passed last.
        /// </summary>
        private readonly INetSerializationContext[] _contexts;

        public CompositeSerializationContext(params INetSerializationContext[] contexts)
        {
            // For example, contexts (A, null, B) are stored as [B, A], so B is asked first. An
            // empty or all-null argument list gives a composite that answers null, or -1, to
            // everything.
            _contexts = contexts.Where(x => x != null).Reverse().ToArray();
        }

        private T First<T>(Func<INetSerializationContext, T> answer) where T : class
        {
            // Select is lazy and FirstOrDefault stops at the first non-null answer, so contexts
            // after that one are never called.
            return _contexts.Select(answer).FirstOrDefault(x => x != null);
        }

        public IDeviceMetadataComparer DeviceMetadataComparer => First(x => x.DeviceMetadataComparer);

        public ICaptureDevice CreateCaptureDevice(DeviceId id, MachineId machine, int groupId, int localId) =>
            First(x => x.CreateCaptureDevice(id, machine, groupId, localId));

        public DeviceParameters CreateCaptureDeviceParameters(Type type, DeviceParameterDefinition definition) =>
            First(x => x.CreateCaptureDeviceParameters(type, definition));

        public DeviceParameterDefinition ProcessDeviceParameterDefinition(DeviceParameterDefinition definition) =>
            First(x => x.ProcessDeviceParameterDefinition(definition));

        /// <summary>
        /// Written out apart from First because an int cannot be null; here -1 plays the role null
        /// plays elsewhere.
        /// </summary>
        public int GetNetDeviceType(Type type)
        {
            foreach (var context in _contexts)
            {
                var netDeviceType = context.GetNetDeviceType(type);
                if (netDeviceType != -1)
                    return netDeviceType;
            }
            return -1;
        }

        public Type GetDeviceType(int netDeviceType) => First(x => x.GetDeviceType(netDeviceType));

        public object GetExportSettingsSerializationProxy(object settings) => First(x => x.GetExportSettingsSerializationProxy(settings));

        public object GetProcessingSettingsSerializationProxy(object settings) => First(x => x.GetProcessingSettingsSerializationProxy(settings));

        public object GetStreamParametersSerializationProxy(object parameters) => First(x => x.GetStreamParametersSerializationProxy(parameters));

        public DeviceDataFrame CreateStreamingFrameNotification(byte[] headerBytes, IStreamContainer frame, DeviceId deviceId, ulong streamId) =>
            First(x => x.CreateStreamingFrameNotification(headerBytes, frame, deviceId, streamId));

        public DeviceRecordingMetadata ParseDeviceRecordingMetadata(DeviceId id, CaptureDevicePosition devicePosition, RecordedDeviceInfo deviceInfo, IntPtr data, int dataSize) =>
            First(x => x.ParseDeviceRecordingMetadata(id, devicePosition, deviceInfo, data, dataSize));
    }
}
