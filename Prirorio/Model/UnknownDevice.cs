namespace Prirorio.Model
{
	/// <summary>
	/// A device of a kind the client has no class for; the network layer derives one type per
	/// device kind from it.
	/// </summary>
	public class UnknownDevice : CaptureDevice<DeviceParameters>
	{
		public UnknownDevice(DeviceId id, string name, MachineId machineId) : base(id, machineId, 0)
		{
			Name = name;
		}
	}

	public class UnknownDeviceParameters : DeviceParameters
	{
		public UnknownDeviceParameters(DeviceParameterDefinition definition) : base(definition)
		{
		}
	}

	public class UnknownDeviceMetadata : DeviceMetadata
	{
		public UnknownDeviceMetadata(int groupId, DeviceId id) : base(groupId, id)
		{
		}
	}

	public class UnknownDeviceRecordingMetadata : DeviceRecordingMetadata
	{
		public UnknownDeviceRecordingMetadata(DeviceMetadata deviceMetadata) : base(deviceMetadata)
		{
		}
	}
}
