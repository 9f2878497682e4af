/*
 * Describes one export job and maps its optional choices onto the Model's compression and
 * container types. Every choice is nullable. When a choice is absent, the Get methods substitute a
 * default: high for quality and mp4_h264 for format.
 */
using System;
using Prirorio.Model;
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StartExportRequest : RmtRequestBase<RmtSimpleResponse<object>>, IMediaRequest
    {
        /// <summary>
        /// These lower-case names are mapped onto CompressionQualityID by GetCompressionQuality.
        /// </summary>
        public enum CompressionQuality
        {
            low,
            medium,
            high,
            max,
        }

        /// <summary>
        /// Each name pairs a container with a codec, and GetCompressionType and GetContainer each
        /// read one half; for example, mkv_h265 gives H265 in Matroska.
        /// </summary>
        public enum Format
        {
            png,
            jpeg,
            tiff,
            mp4_h264,
            mp4_h265,
            mkv_h264,
            mkv_h265,
        }


        [JsonProperty("scene_id")]
        public Guid SceneId { get; set; }
        [JsonProperty("recording_name")]
        public string RecordingName { get; set; }
        [JsonProperty("scene_name")]
        public string SceneName { get; set; }
        [JsonProperty("camera_name")]
        public string CameraName { get; set; }
        [JsonProperty("format")]
        public Format? ExportFormat{ get; set; }
        [JsonProperty("compression_quality")]
        public CompressionQuality? Quality { get; set; }
        [JsonProperty("export_path")]
        public string ExportPath { get; set; }
        /// <summary>
        /// Start, End and Flags are nullable, so an absent value stays distinct from zero.
        /// </summary>
        [JsonProperty("start")]
        public long? Start { get; set; }
        [JsonProperty("end")]
        public long? End { get; set; }
        [JsonProperty("flags")]
        public uint? Flags { get; set; }
        
        /// <summary>
        /// A missing Quality counts as high and maps to _DefaultFast, while max maps to High; low
        /// and medium keep their names.
        /// </summary>
        public CompressionQualityID GetCompressionQuality()
        {
            switch (Quality.GetValueOrDefault(CompressionQuality.high))
            {
                case CompressionQuality.low:
                    return CompressionQualityID.Low;
                case CompressionQuality.medium:
                    return CompressionQualityID.Medium;
                case CompressionQuality.high:
                    return CompressionQualityID._DefaultFast;
                case CompressionQuality.max:
                    return CompressionQualityID.High;
                // Only reached by a value outside the declared members, such as one cast from an
                // integer.
                default:
                    return CompressionQualityID._DefaultFast;
            }
        }

        public CompressionType GetCompressionType()
        {
            // png and tiff count as uncompressed and jpeg as MJPEG; both containers take the H264
            // or H265 codec named in their suffix.
            switch (ExportFormat.GetValueOrDefault(Format.mp4_h264))
            {
                case Format.png:
                case Format.tiff:
                    return CompressionType.Uncompressed;
                case Format.jpeg:
                    return CompressionType.MJPEG;
                case Format.mp4_h264:
                case Format.mkv_h264:
                    return CompressionType.H264;
                case Format.mp4_h265:
                case Format.mkv_h265:
                    return CompressionType.H265;
                default:
                    return CompressionType.H264;
            }
        }

        public MediaContainerFormat GetContainer()
        {
            // A missing format gives Mp4, which matches the H264 default of GetCompressionType.
            switch (ExportFormat.GetValueOrDefault(Format.mp4_h264))
            {
                case Format.tiff:
                    return MediaContainerFormat.Tiff;
                case Format.png:
                    return MediaContainerFormat.Png;
                case Format.jpeg:
                    return MediaContainerFormat.Jpeg;
                case Format.mp4_h264:
                case Format.mp4_h265:
                    return MediaContainerFormat.Mp4;
                case Format.mkv_h264:
                case Format.mkv_h265:
                    return MediaContainerFormat.Matroska;
                default:
                    return MediaContainerFormat.Mp4;
            }
        }
    }
}
