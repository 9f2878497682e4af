/*
 * Telemetry of one machine, nested as a recording and then per-stream counters. Each stream entry
 * names its device and counts frames captured, frames dropped and transmission errors.
 */
namespace Prirorio.Model
{
	public class MachineTelemetry
	{
		public RecordingTelemetry Recording { get; set; }
	}

	public class RecordingTelemetry
	{
		public StreamTelemetry[] Streams { get; set; }
	}

	/// <summary>
	/// Counters of one device's stream during a recording.
	/// </summary>
	public class StreamTelemetry
	{
		public DeviceId Id { get; set; }
		public string Name { get; set; }
		public ICaptureDevice CaptureDevice { get; set; }
		public ulong CapturedFrames { get; set; }
		public ulong DroppedFrames { get; set; }
		public ulong TransmissionErrors { get; set; }
	}
}
