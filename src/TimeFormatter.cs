/*
 * Formats elapsed time as minutes and seconds, adding hours from one hour up: 75 seconds gives 1m
 * 15s, and 3725 seconds gives 1h 02m 05s.
 */
namespace SmartUpdater;

internal static class TimeFormatter
{
    public static string Format(TimeSpan elapsed)
    {
        if (elapsed.TotalHours >= 1) return string.Format("{0:0}h {1:00}m {2:00}s", Math.Floor(elapsed.TotalHours), elapsed.Minutes, elapsed.Seconds);
        return string.Format("{0:0}m {1:00}s", Math.Floor(elapsed.TotalMinutes), elapsed.Seconds);
    }
}
