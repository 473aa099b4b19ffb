/*
 * Formats a byte count in binary units up to TB: 1000 gives 1000 B, 1536 gives 1.50 KB, and scaled
 * values of 10 or more get one decimal.
 */
namespace SmartUpdater;

internal static class MaintenanceFormatter
{
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return bytes.ToString() + " B";

        double size = bytes / 1024.0;
        string[] units = new string[] { "KB", "MB", "GB", "TB" };
        int unit = 0;
        while (size >= 1024 && unit < units.Length - 1)
        {
            size = size / 1024.0;
            unit++;
        }
        return size.ToString(size >= 10 ? "0.0" : "0.00") + " " + units[unit];
    }
}
