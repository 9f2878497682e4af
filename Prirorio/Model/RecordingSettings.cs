/*
 * Enums that describe how recording and playback are set up. AcquisitionMode and Compression have
 * no named members, and PlaybackFlags are single bits meant to be combined.
 */
using System;

namespace Prirorio.Model
{
	public enum AcquisitionMode
	{
	}

	public enum Compression
	{
	}

	public enum CompressionType
	{
		Uncompressed,
		MJPEG,
		H264,
		H265
	}

	public enum CompressionQualityID
	{
		Low,
		Medium,
		_DefaultFast,
		High
	}

	public enum MediaContainerFormat
	{
		Png,
		Jpeg,
		Tiff,
		Mp4,
		Matroska
	}

	public enum RecordingMode
	{
		Normal,
		Burst
	}

	[Flags]
	public enum PlaybackFlags
	{
		StartAtEnd = 0x1,
		SingleFrame = 0x2,
		Cancel = 0x4,
		StickLeftBound = 0x8,
		StickRightBound = 0x10
	}
}
