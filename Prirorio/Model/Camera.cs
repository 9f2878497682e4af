namespace Prirorio.Model
{
	public class Camera : CaptureDevice<CameraParameters>
	{
		public bool IsStreaming { get; set; }
		public bool ShowZebra { get; set; }
		public bool FocusAssist { get; set; }

		public Camera(DeviceId id, MachineId machineId, int groupId) : base(id, machineId, groupId)
		{
		}
	}

	/// <summary>
	/// A camera's parameters; the image size and frame rate are found by the semantic ids of their
	/// definitions.
	/// </summary>
	public class CameraParameters : DeviceParameters
	{
		public const int WidthSemanticId = 3;
		public const int HeightSemanticId = 4;
		public const int FrameRateSemanticId = 5;

		public int Width => GetValueBySemantic<int>(WidthSemanticId);
		public int Height => GetValueBySemantic<int>(HeightSemanticId);
		public double FrameRate => GetValueBySemantic<double>(FrameRateSemanticId);

		public CameraParameters(DeviceParameterDefinition definition) : base(definition)
		{
		}
	}

	public class CameraRecordingMetadata : DeviceRecordingMetadata
	{
		public CameraRecordingMetadata(DeviceMetadata deviceMetadata) : base(deviceMetadata)
		{
		}
	}

	public enum CustomCompressionType
	{
		Lossy
	}

	/// <summary>
	/// What a camera stream sends: the image window, its compression and the downscale factor.
	/// </summary>
	public struct CameraStreamParameters
	{
		public struct StreamWindow
		{
			public uint X;
			public uint Y;
			public uint Width;
			public uint Height;
		}

		public struct StreamCompression
		{
			public CustomCompressionType CompressionType;
			public uint ChromasPerLumaQuad;
			public uint ComponentSize;
			public uint Flags;
			public float fQuality;
		}

		public StreamWindow Window;
		public StreamCompression Compression;
		public uint DownScale;
	}
}
