namespace Prirorio.Model
{
	public interface IDeviceMetadata
	{
		DeviceId Id { get; }
		int GroupId { get; }
		CaptureDevicePosition Position { get; }
		string Name { get; }
	}

	public interface ICaptureDevice : IDeviceMetadata
	{
		MachineId MachineId { get; }
		DeviceModelInfo ModelInfo { get; set; }
		DeviceParameters Parameters { get; set; }
		/// <summary>
		/// Whether the device takes part in recording and preview.
		/// </summary>
		bool IsActive { get; set; }
		/// <summary>
		/// Whether the device cannot be reached now.
		/// </summary>
		bool IsOffline { get; set; }
	}

	/// <summary>
	/// A capture device on one machine whose parameters are of the given kind.
	/// </summary>
	public abstract class CaptureDevice<TParameters> : DeviceMetadata, ICaptureDevice where TParameters : DeviceParameters
	{
		public MachineId MachineId { get; }
		public DeviceModelInfo ModelInfo { get; set; }
		public TParameters Parameters { get; set; }
		public bool IsActive { get; set; }
		public bool IsOffline { get; set; }

		DeviceParameters ICaptureDevice.Parameters
		{
			get => Parameters;
			set => Parameters = (TParameters)value;
		}

		protected CaptureDevice(DeviceId id, MachineId machineId, int groupId) : base(groupId, id)
		{
			MachineId = machineId;
		}
	}
}
