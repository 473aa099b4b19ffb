/*
 * Returns a portrait image from an embedded resource, else a file beside the program, else the app
 * icon, caching whichever loads first.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace SmartUpdater;

/// <summary>
/// Loads the official Lorletor portrait embedded in the app.
/// </summary>
internal static class BrandImage
{
    /// <summary>
    /// Returned as-is to every caller, so callers must not dispose it.
    /// </summary>
    private static Image? cached;

    public static Image Get()
    {
        if (cached is not null)
        {
            return cached;
        }

        try
        {
            foreach (var name in typeof(Program).Assembly.GetManifestResourceNames())
            {
                if (!name.EndsWith("lorletor-portrait.png", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var stream = typeof(Program).Assembly.GetManifestResourceStream(name);
                if (stream is null)
                {
                    continue;
                }

                using var source = Image.FromStream(stream);
                // Copying into a new Bitmap lets the stream close, which an image made straight
                // from a stream needs kept open.
                cached = new Bitmap(source);
                return cached;
            }
        }
        catch { }

        try
        {
            // A failure in either earlier step falls through to this file under the base
            // directory's assets folder.
            var diskPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "lorletor-portrait.png");
            if (File.Exists(diskPath))
            {
                using var source = Image.FromFile(diskPath);
                cached = new Bitmap(source);
                return cached;
            }
        }
        catch { }

        using Icon icon = AppIcons.Get();
        cached = icon.ToBitmap();
        return cached;
    }
}
