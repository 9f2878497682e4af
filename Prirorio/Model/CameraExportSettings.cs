namespace Prirorio.Model
{
	/// <summary>
	/// How an export writes the frames of the cameras: the container, its compression and the
	/// compression quality.
	/// </summary>
	public class CameraExportSettings
	{
		public MediaContainerFormat Container { get; set; }
		public CompressionType Compression { get; set; }
		public CompressionQualityID Quality { get; set; }
	}
}
