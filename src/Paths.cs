/*
 * Gives the app's per-user data folder under LocalApplicationData and its logs subfolder, creating
 * each on every access. It also deletes single files, but only when they lie inside the data
 * folder and carry a required name prefix.
 */
namespace SmartUpdater;

internal static class Paths
{
    public static string DataDirectory
    {
        get
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBrand.DataFolderName);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Any failure, or a path outside the data folder or without the prefix, ends quietly with
    /// nothing deleted.
    /// </summary>
    public static void TryDeleteDataFile(string? path, string requiredFilePrefix)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return;
            string full = Path.GetFullPath(path);
            string data = Path.GetFullPath(DataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(full);
            if (string.IsNullOrEmpty(name)) return;
            // The trailing separator keeps a sibling such as IxlaNo2 from passing the prefix
            // check.
            if (!full.StartsWith(data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            // The prefix is checked against the file name only, case-insensitively.
            if (!name.StartsWith(requiredFilePrefix, StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(full)) File.Delete(full);
        }
        catch { }
    }

    public static string LogDirectory
    {
        get
        {
            string path = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
