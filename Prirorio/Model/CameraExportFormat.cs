namespace Prirorio.Model
{
    /// <summary>
    /// The file format that will be used to save the captured images.
    /// </summary>
    public enum CameraExportFormat
    {
        /// <summary>
        /// Lossless export format.
        /// </summary>
        Png = 0,

        /// <summary>
        /// Lossy export format.
        /// </summary>
        Jpeg = 1,

        /// <summary>
        /// Uncompressed export format, writes a raw Y′UV444 stream.
        /// </summary>
        Yuv444 = 2,

        /// <summary>
        /// Compressed video format.
        /// </summary>
        H264 = 3,

        /// <summary>
        /// Compressed video format.
        /// </summary>
        H265 = 4
    }
}
