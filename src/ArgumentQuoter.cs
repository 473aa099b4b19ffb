/*
 * Makes one argument safe to place on a process command line under the usual Windows splitting
 * rules: quotes are added only when needed, and backslashes are doubled only where they precede a
 * quote.
 */
using System.Text;

namespace SmartUpdater;

internal static class ArgumentQuoter
{
    public static string Quote(string arg)
    {
        if (arg == null) return "\"\"";
        bool needsQuotes = arg.Length == 0 || arg.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0;
        if (!needsQuotes) return arg;

        StringBuilder sb = new StringBuilder();
        sb.Append('"');
        int backslashes = 0;
        for (int i = 0; i < arg.Length; i++)
        {
            char c = arg[i];
            if (c == '\\') { backslashes++; continue; }
            if (c == '"')
            {
                // A run of n backslashes before a quote becomes 2n+1, so two backslashes then a
                // quote become five backslashes and the quote.
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
                backslashes = 0;
                continue;
            }
            sb.Append('\\', backslashes);
            sb.Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped.
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
