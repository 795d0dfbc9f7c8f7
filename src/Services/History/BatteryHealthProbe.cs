/*
 * Keeps a lock-guarded cache of a battery health percentage read from WMI on a background task.
 * RequestRefresh starts at most one query at a time, and no more often than Interval. Latest
 * returns the last result, and a failed or empty query sets it back to null.
 */
using System.Globalization;
using System.Management;
using System.Threading.Tasks;
using System;
namespace ZenbeTro.Services.History;
/// <summary>Async cache feeding the panel's Health line.
/// WMI when present, null when absent.</summary>
internal sealed class BatteryHealthProbe
{
	internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
	internal static readonly BatteryHealthProbe Shared = new();

	private readonly object gate = new();
	private double? latest;
	private DateTimeOffset? lastQuery;
	private bool inFlight;

	internal double? Latest
	{
		get { lock (gate) return latest; }
	}

	internal void RequestRefresh(DateTimeOffset now)
	{
		lock (gate)
		{
			// Throttle check. lastQuery is set when a query starts, so a slow or failing query
			// still counts: a call 9 minutes after the last start returns without querying.
			if (inFlight || (lastQuery is { } last && now - last < Interval))
			{
				return;
			}
			inFlight = true;
			lastQuery = now;
		}
		Task.Run(() =>
		{
			double? value = null;
			// Any exception from WMI leaves value null, so Latest becomes null rather than keeping
			// the previous reading.
			try { value = Query(); } catch (Exception) { }
			lock (gate)
			{
				latest = value;
				inFlight = false;
			}
		});
	}

	private static double? Query()
	{
		using var full = new ManagementObjectSearcher("root\\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity");
		using var design = new ManagementObjectSearcher("root\\WMI", "SELECT DesignedCapacity FROM BatteryStaticData");
		return BatteryHealth.Percent(
			FirstNumber(full, "FullChargedCapacity"),
			FirstNumber(design, "DesignedCapacity"));
	}

	private static double? FirstNumber(ManagementObjectSearcher searcher, string property)
	{
		using var results = searcher.Get();
		// Only the first row whose property converts to a number is used. Each row is disposed as
		// it is visited.
		foreach (ManagementObject row in results)
		{
			using (row)
			{
				if (row[property] is IConvertible value)
				{
					return Convert.ToDouble(value, CultureInfo.InvariantCulture);
				}
			}
		}
		return null;
	}
}
