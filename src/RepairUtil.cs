/*
 * Pulls the first percentage out of a line of tool output, floored and limited to 0 to 100, or
 * returns -1 when none is found.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SmartUpdater;

internal static class RepairUtil
{
    private static readonly Lazy<Regex> PercentRegex = new(
        () => new Regex(@"([0-9]{1,3}(?:\.[0-9]+)?)\s*%", RegexOptions.Compiled));

    public static int ParsePercent(string? line)
    {
        if (line is null) return -1;
        Match match = PercentRegex.Value.Match(line);
        if (!match.Success) return -1;
        if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return -1;
        // For the line Progress 45.9 % the result is 45, and 150% gives 100.
        int rounded = (int)Math.Floor(value);
        if (rounded < 0) return 0;
        if (rounded > 100) return 100;
        return rounded;
    }
}
