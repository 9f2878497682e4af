using System;
using Prirorio.Model;
using Prism.Events;

namespace Prirorio.Events
{
	/// <summary>
	/// A frame received from a device's stream. A Clear frame carries no data and tells the
	/// display to empty itself.
	/// </summary>
	public class DeviceDataFrame
	{
		public DeviceId DeviceId { get; set; }
		public ulong StreamId { get; set; }
		public IStreamContainer FrameData { get; set; }
		public bool Clear { get; set; }
		public DateTime ReceiveTs { get; set; }
		public DateTime StartProcessingTs { get; set; }
	}

	/// <summary>
	/// A camera frame: the JPEG image in FrameData plus the fields of its video frame header.
	/// </summary>
	public class CameraDataFrame : DeviceDataFrame
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public ulong TimeStamp { get; set; }
		public ulong FrameNumber { get; set; }
	}

	public class NewPreviewFrameEvent : PubSubEvent<DeviceDataFrame>
	{
	}

	/// <summary>
	/// The cluster changed device parameters on its own.
	/// </summary>
	public class DeviceSettingsUpdatedEventArgs : EventArgs
	{
		public DeviceParametersInfo[] Parameters { get; set; }
	}
}
