/*
 * Base records for a device and for one recording made by it. DeviceMetadata fixes Id at
 * construction and marks its identity fields with ParametersUpdateIgnore. DeviceRecordingMetadata
 * keeps a reference to one DeviceMetadata, alongside frame timing, count and storage fields. Both
 * constructors are protected, so only derived classes create instances.
 */
namespace Prirorio.Model
{
	public abstract class DeviceMetadata : IDeviceMetadata
	{
		[ParametersUpdateIgnore]
		public DeviceId Id { get; }
		[ParametersUpdateIgnore]
		public int GroupId { get; set; }
		[ParametersUpdateIgnore]
		public CaptureDevicePosition Position { get; set; }
		[ParametersUpdateIgnore]
		public string Name { get; set; }

		protected DeviceMetadata(int groupId, DeviceId id)
		{
			Id = id;
			GroupId = groupId;
		}
	}

	public class DeviceRecordingMetadata
	{
		public DeviceMetadata Device { get; }
		public long FirstFrameTime { get; set; }
		public long LastFrameTime { get; set; }
		public long TsResolution { get; set; }
		public long AbsoluteTimeDelta { get; set; }
		public long FramesCount { get; set; }
		public bool Compressed { get; set; }
		public string MediaPath { get; set; }
		public string DataFileExt { get; set; }

		protected DeviceRecordingMetadata(DeviceMetadata deviceMetadata)
		{
			Device = deviceMetadata;
		}
	}
}
