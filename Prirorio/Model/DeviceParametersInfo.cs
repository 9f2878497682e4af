using System.Collections.Generic;

namespace Prirorio.Model
{
	/// <summary>
	/// The parameter values of one device as the cluster reports them.
	/// </summary>
	public class DeviceParametersInfo
	{
		public DeviceId DeviceId { get; }
		public DeviceParameters Parameters { get; }

		public DeviceParametersInfo(DeviceId deviceId, DeviceParameters parameters)
		{
			DeviceId = deviceId;
			Parameters = parameters;
		}
	}

	/// <summary>
	/// Parameter values to change on one device.
	/// </summary>
	public class DeviceParametersGroup
	{
		public ICaptureDevice Device { get; }
		public KeyValuePair<int, object>[] Parameters { get; }

		public DeviceParametersGroup(ICaptureDevice device, KeyValuePair<int, object>[] parameters)
		{
			Device = device;
			Parameters = parameters;
		}
	}
}
