/*
 * Plain data holders that pair a device map's background bytes and geometry with an array of
 * capture device descriptions.
 */
using System;
using System.Windows;

namespace Prirorio.Model
{
	public class DeviceInfoPack
	{
		public DeviceMapInfo DeviceMapInfo;
		public CaptureDeviceInfo[] DeviceInfos;
	}

	public class DeviceMapInfo
	{
		public byte[] MapBg;

		public Rect BgRect { get; set; }

		public Size IconSize { get; set; }

		/// <summary>
		/// The larger icon side, so a 32x48 icon gives 48.
		/// </summary>
		public double ElementSize => Math.Max(IconSize.Width, IconSize.Height);

		public Size MapSize { get; set; }

		public float MapToScreenScale { get; set; }
	}
}
