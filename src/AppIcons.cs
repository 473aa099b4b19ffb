/*
 * Supplies the application icon, loaded once from an embedded resource or the executable and
 * cached, handing each caller a fresh clone to own and dispose.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SmartUpdater;

internal static class AppIcons
{
    private static Icon? cached;

    public static Icon Get()
    {
        try
        {
            if (cached is null)
            {
                foreach (var name in typeof(AppIcons).Assembly.GetManifestResourceNames())
                {
                    if (!name.EndsWith("lorletor-app.ico", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using var stream = typeof(AppIcons).Assembly.GetManifestResourceStream(name);
                    // Cloning keeps the cached icon usable after the source icon and its stream
                    // are disposed.
                    using (var source = new Icon(stream!, new Size(32, 32)))
                    {
                        cached = (Icon)source.Clone();
                    }

                    break;
                }

                cached ??= Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }

            if (cached is not null)
            {
                return (Icon)cached.Clone();
            }
        }
        catch
        {
        }

        // On any exception, or with no icon found, callers get a copy of the stock application
        // icon.
        return (Icon)SystemIcons.Application.Clone();
    }
}
