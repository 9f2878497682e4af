/*
 * Timestamp arithmetic. Converts device ticks, counted from a device's first timestamp, to a
 * global scale of GlobalTsResolution units per second and back. Also finds a frame's index within
 * its second, and formats a timestamp as clock text whose sub-second precision follows the frame
 * rate.
 */
using System;

namespace Prirorio.Services
{
	public static class TsHelper
	{
		public const long GlobalTsResolution = 1000000;

		public static readonly double MaxMilliseconds = TimeSpan.MaxValue.TotalMilliseconds;

		public static long ToGlobalTs(long ts, long deviceFirstTs, long tsResolution)
		{
			// Example: ts 1500, first 1000, resolution 1000 gives 0.5 s, returned as 500000 global
			// units.
			var elapsedTicks = ts - deviceFirstTs;
			var elapsedSeconds = (double)elapsedTicks / tsResolution;
			return (long)(elapsedSeconds * GlobalTsResolution);
		}

		public static long ToDeviceSpecificTs(long globalTs, long deviceFirstTs, long deviceTsResolution)
		{
			// Example: global 500000 at device resolution 1000 gives 0.001 ticks per unit, so 500
			// ticks plus the first timestamp.
			var ticksPerGlobalTick = (double)deviceTsResolution / GlobalTsResolution;
			var elapsedTicks = (long)(globalTs * ticksPerGlobalTick);
			return elapsedTicks + deviceFirstTs;
		}

		public static long GetFrameNumber(long frameTs, double frameRate, long tsResolution)
		{
			// Guards against a zero frame rate or resolution, returning frame 0.
			if ((frameRate > 1e-8) && (tsResolution > 1e-8))
			{
				// Adding 0.5 rounds to the nearest frame; e.g. 2.5 s at 30 fps gives 75.5,
				// truncated to 75, and 75 % 30 = 15.
				var ts = (double)frameTs / tsResolution * frameRate + 0.5;
				return (long)ts % (long)frameRate;
			}

			return 0;
		}

		public static string FormatTimestamp(ulong frameTs, double frameRate, ulong tsResolution, ulong lenght, PlaybackPositionDisplayFormat format)
		{
			string formatted;
			double ms = ((double)frameTs / tsResolution) * 1000;
			// A zero resolution gives infinity or NaN, shown as the placeholder.
			if (double.IsInfinity(ms) || double.IsNaN(ms) || (ms < 0))
			{
				return "--:--:--";
			}

			string formatStr;
			// Hours are shown only when lenght exceeds 1000 * 70 * 50 = 3,500,000.
			if (lenght > 1000 * 70 * 50)
			{
				formatStr = @"hh\:mm\:ss";
			}
			else
			{
				formatStr = @"mm\:ss";
			}

			// Above 1000 fps a fourth digit is added for tenths of a millisecond; e.g. 1234.56 ms
			// gives "00:01.234" plus "5".
			if (frameRate > 1000)
			{
				double intMs = Math.Truncate(ms);
				formatted = TimeSpan.FromMilliseconds(intMs).ToString(formatStr + @"\.fff");
				long lastDigit = (long)Math.Truncate((ms - intMs) * 10);
				formatted += lastDigit.ToString("D");
			}
			else if (frameRate > 100)
			{
				formatted = TimeSpan.FromMilliseconds(ms).ToString(formatStr + @"\.fff");
			}
			else
			{
				// The ff specifier drops rather than rounds, so adding 5 ms rounds to the nearest
				// hundredth; e.g. 1236 ms becomes 1241 ms, shown as "00:01.24".
				formatted = TimeSpan.FromMilliseconds(ms + 5).ToString(formatStr + @"\.ff");
			}

			return formatted;
		}
	}
}
