/*
 * Writes the app's current or peak memory use against the device limit to a log, and can force a
 * full garbage collection.
 */
using System;
using Microsoft.Phone.Info;

namespace Selrolia.WindowsPhone.Diagnostics
{
	public class MemoryDiagnostics
	{
		public static void LogCurrentMemoryUsage(ILog log)
		{
			log.Write(FormatMemoryUsage(DeviceStatus.ApplicationCurrentMemoryUsage, DeviceStatus.ApplicationMemoryUsageLimit));
		}

		public static void LogPeakMemoryUsage(ILog log)
		{
			log.Write("[peak] " + FormatMemoryUsage(DeviceStatus.ApplicationPeakMemoryUsage, DeviceStatus.ApplicationMemoryUsageLimit));
		}

		private static string FormatMemoryUsage(long value, long limit)
		{
			var remaining = limit - value;
			// The fraction is formatted with {2:P}, so 45 of 90 becomes 0.5 and prints as "50.00
			// %".
			var percent = (double)value / (double)limit;
			return string.Format("{0} of {1} ({2:P}) - {3} remaining", value, limit, percent, remaining);
		}

		public static void ForceGC()
		{
			// The second collection reclaims objects released by finalizers that the first pass
			// queued.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}
	}
}
