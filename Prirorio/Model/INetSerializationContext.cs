using System;
using System.IO;
using Prirorio.Services;

namespace Prirorio.Model
{
	/// <summary>
	/// Maps device kinds and settings objects between the model and the cluster's wire form.
	/// Methods answer null (or -1) for what the context does not know.
	/// </summary>
	public interface INetSerializationContext
	{
		IDeviceMetadataComparer DeviceMetadataComparer { get; }
		ICaptureDevice CreateCaptureDevice(DeviceId id, MachineId machine, int groupId, int localId);
		DeviceParameters CreateCaptureDeviceParameters(Type type, DeviceParameterDefinition definition);
		DeviceParameterDefinition ProcessDeviceParameterDefinition(DeviceParameterDefinition definition);
		int GetNetDeviceType(Type type);
		Type GetDeviceType(int netDeviceType);
		object GetExportSettingsSerializationProxy(object settings);
		object GetProcessingSettingsSerializationProxy(object settings);
		object GetStreamParametersSerializationProxy(object parameters);
		/// <summary>
		/// Builds the notification for a received stream frame; headerBytes is the header that follows
		/// the device header. Null drops the frame.
		/// </summary>
		Events.DeviceDataFrame CreateStreamingFrameNotification(byte[] headerBytes, IStreamContainer frame, DeviceId deviceId, ulong streamId);
		DeviceRecordingMetadata ParseDeviceRecordingMetadata(DeviceId id, CaptureDevicePosition devicePosition, RecordedDeviceInfo deviceInfo, IntPtr data, int dataSize);
	}

	/// <summary>
	/// A reference-counted frame buffer.
	/// </summary>
	public interface IStreamContainer
	{
		/// <summary>
		/// A new stream over the data on each call.
		/// </summary>
		Stream GetStream();
		/// <summary>
		/// Takes one more reference; false once the buffer has been freed.
		/// </summary>
		bool TryAddReference();
		void Release();
	}

	/// <summary>
	/// What the cluster tells about one device of a recorded scene.
	/// </summary>
	public class RecordedDeviceInfo
	{
		public string Name { get; set; }
		public ulong FramesCount { get; set; }
		public ulong FirstFrameTs { get; set; }
		public ulong LastTimeTs { get; set; }
		public ulong TsResolution { get; set; }
		public long AbsoluteTimeDelta { get; set; }
		public bool Compressed { get; set; }
		public string MediaPath { get; set; }

		/// <summary>
		/// Fills the recording fields of the metadata of this device.
		/// </summary>
		public T CopyTo<T>(T metadata) where T : DeviceRecordingMetadata
		{
			metadata.FramesCount = (long)FramesCount;
			metadata.FirstFrameTime = (long)FirstFrameTs;
			metadata.LastFrameTime = (long)LastTimeTs;
			metadata.TsResolution = (long)TsResolution;
			metadata.AbsoluteTimeDelta = AbsoluteTimeDelta;
			metadata.Compressed = Compressed;
			metadata.MediaPath = MediaPath;
			return metadata;
		}
	}
}
