/*
 * Holds application-wide settings as settable properties with defaults, plus get-only lists that
 * callers fill in place. The extension pair in ConfigurationHelper reads and writes
 * CapturedFramesThreshold through MaxFramesThreshold. Text ending in '%' becomes a percentage
 * clamped to 0..100, and any other text becomes an absolute frame count. Set writes the number
 * back and appends '%' only for percentages, so a value read by Get and written by Set keeps its
 * meaning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirorio.Services;
using Prirorio.ViewModels;

namespace Prirorio.Model
{
	public class Configuration
	{
		/// <summary>
		/// Get-only, like PropertyEditors, Dependencies and IgnoredExportFormats: entries are added
		/// to this instance, and the property is never reassigned.
		/// </summary>
		public List<Type> Pages { get; } = new List<Type>();

		public IClusterCommunicatorFactory Cluster { get; set; }

		public bool DebugMode { get; set; }

		public int ServerLogLevel { get; set; }

		public System.TimeSpan UserIdleTimeout { get; set; } = System.TimeSpan.FromSeconds(30);

		public bool IsFullScreen { get; set; }

		public bool DisableFullScreen { get; set; }

		public bool TouchScreenMode { get; set; }

		public int ZebraThreshold { get; set; } = 50;

		public int ZebraThickness { get; set; } = 4;

		public bool EnableSettingsLock { get; set; } = true;

		public bool ShowPreviewPerfData { get; set; }

		public bool UseBufferingInPreview { get; set; } 

		public int PreviewBufferSize { get; set; } = 15;

		public float PreviewFps { get; set; } = 19f;

		public double PreviewMaxLowFillAdj { get; set; } = 0.1;

		public int PreviewBufferTargetSize { get; set; } = 5;

		public IDeviceSettingVmFactory DeviceSettingVmFactory { get; set; }

		public List<IPropertyEditorTemplateSelector> PropertyEditors { get; } = new List<IPropertyEditorTemplateSelector>();

		public List<Object> Dependencies { get; } = new List<Object>();

		public bool ShowPlaybackAfterRecording { get; set; }

		[CanOverride]
		public bool WarnFrameDiffInMM { get; set; }

		public System.TimeSpan SameRecordingNameTimeDelta { get; set; } = System.TimeSpan.FromDays(1);

		public bool TopViewCameraSelector { get; set; } = true;

		public bool StartPlaybackAfterRecording { get; set; } = true;

		public System.TimeSpan AutoSleepTimeout { get; set; } = System.TimeSpan.FromMinutes(30);

		public double CameraParmetersPanelSize { get; set; } = 502;

		public int CameraParametersUpdateTimeout { get; set; } = 250;

		public bool ShowDetachPreviewButton { get; set; }

		public System.TimeSpan SearchForLocalClusterTimeout { get; set; } = System.TimeSpan.FromMilliseconds(250);

		public DeviceOrderingRule DeviceOrderingRule { get; set; }

		public bool PreserveCameraSelectionInPlayback { get; set; }
		
		public bool ExportToDNG { get; set; }

		public List<MediaContainerFormat> IgnoredExportFormats { get; } = new List<MediaContainerFormat>();

		[CanOverride]
		public bool GenerateDropFrameReportOnExport { get; set; }

		/// <summary>
		/// Parsed by GetMaxFramesThreshold; the default "10%" reads as a 10 percent threshold.
		/// </summary>
		[CanOverride]
		public string CapturedFramesThreshold { get; set; } = "10%"; // A value between 0 and 100, or a value between 0[%] and [CapturedFramesCount], appended with '%' for a value between 0 and 100.

		[CanOverride]
		public uint DropFramesReportThreshold { get; set; } = 5;
		
		public bool SyncClientLogLevelWithServer { get; set; }

		public int RmtLongTimeout { get; set; } = 20000;

		public int RmtShortTimeout { get; set; } = 5000;

		public string RmtUrl { get; set; } = "";
		
		public bool AllowContextMenuMultiSelectInMediaManager { get; set; }

		public bool DefaultExpandedStateInMediaManager { get; set; } = true;
	}
	/// <summary>
	/// When IsPercents is true, Value is a percentage from 0 to 100; otherwise it is a plain frame
	/// count.
	/// </summary>
	public struct MaxFramesThreshold
	{
		public readonly ulong Value;
		public readonly bool IsPercents;
		public MaxFramesThreshold(ulong value, bool isPercents)
		{
			Value = value;

			IsPercents = isPercents;
		}
	}
	public static class ConfigurationHelper
	{
		/// <summary>
		/// Starts from the fallback (10, percent), so text that fails to parse yields 10 percent.
		/// Examples: "25%" gives (25, true), "150%" gives (100, true), "300" gives (300, false),
		/// and "abc", "-5%" or "" give (10, true).
		/// </summary>
		public static MaxFramesThreshold GetMaxFramesThreshold(this Configuration config)
		{
			var isPercents = true;
			ulong value = 10;
			if (config.CapturedFramesThreshold.LastOrDefault() == '%')
			{
				if (ulong.TryParse(config.CapturedFramesThreshold.Substring(0, config.CapturedFramesThreshold.Length - 1), out var v))
					value = Math.Min(Math.Max(ulong.MinValue, v), 100);
			}
			else
			{
				// A substring of the full length is the whole text, so a number without '%' is
				// read unchanged as a frame count.
				if (ulong.TryParse(config.CapturedFramesThreshold.Substring(0, config.CapturedFramesThreshold.Length), out var x))
				{
					isPercents = false;
					value = x;
				}
			}
			return new MaxFramesThreshold(value, isPercents);
		}

		public static void SetMaxFramesThreshold(this Configuration config, MaxFramesThreshold value)
		{
			// For example, (25, true) is written as "25%" and (300, false) as "300".
			var v = value.Value.ToString();
			if (value.IsPercents)
				v += "%";
			config.CapturedFramesThreshold = v;
		}
	}
}
