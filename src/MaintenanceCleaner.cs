/*
 * Finds and deletes cleanup targets on disk. It locates browser cache folders and cookie files,
 * empties folder trees and deletes listed files. Bytes freed, files and folders deleted, and
 * skipped items are added to a shared MaintenanceSummary. Paths are normalized to full paths
 * first, and a fixed set of drive, system and profile folders is refused as a cleanup target.
 * Recursion does not enter reparse points, and a failure on one item is counted as skipped instead
 * of stopping the run, while the root folder passed in is emptied but kept.
 */
namespace SmartUpdater;

internal static class MaintenanceCleaner
{
    /// <summary>
    /// Returns the trimmed full path. Null, empty, or any path GetFullPath rejects gives the empty
    /// string, which callers treat as skip.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (String.IsNullOrEmpty(path)) return "";
        try { return Path.GetFullPath(path.Trim()); }
        catch { return ""; }
    }

    /// <summary>
    /// True for a drive root or an exact match with one of the listed system or profile folders,
    /// and also for any path that cannot be normalized. Only exact matches count, so a subfolder
    /// such as LocalApplicationData\Temp is allowed.
    /// </summary>
    public static bool IsProtectedCleanupRoot(string path)
    {
        string full = NormalizePath(path);
        if (full.Length == 0) return true;

        string root = Path.GetPathRoot(full);
        // For C:\ the path root is C:\ itself, so a drive root matches here.
        if (PathsEqual(full, root)) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) return true;
        if (PathsEqual(full, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32"))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))) return true;
        if (PathsEqual(full, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))) return true;
        return false;
    }

    /// <summary>
    /// Builds candidate cache folders for Chrome, Edge and Brave profiles and for every Firefox
    /// profile folder. Only normalized, existing, non-duplicate folders are returned. An unreadable
    /// Firefox Profiles folder is ignored.
    /// </summary>
    public static List<string> FindBrowserCacheRoots()
    {
        List<string> roots = new List<string>();
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        AddChromiumProfileCaches(roots, Path.Combine(localAppData, "Google", "Chrome", "User Data"));
        AddChromiumProfileCaches(roots, Path.Combine(localAppData, "Microsoft", "Edge", "User Data"));
        AddChromiumProfileCaches(roots, Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"));

        string firefoxProfilesRoot = Path.Combine(appData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefoxProfilesRoot))
        {
            try
            {
                string[] profiles = Directory.GetDirectories(firefoxProfilesRoot);
                for (int i = 0; i < profiles.Length; i++)
                {
                    // Unlike the Chromium profiles, every subfolder of the Firefox Profiles folder
                    // is treated as a profile, with no name filter.
                    roots.Add(Path.Combine(profiles[i], "cache2"));
                    roots.Add(Path.Combine(profiles[i], "startupCache"));
                }
            }
            catch { }
        }

        return DeduplicateExisting(roots);
    }

    /// <summary>
    /// Uses the same profile discovery as the cache search but collects cookie databases with their
    /// journal, WAL and shared-memory companions. Only files that exist survive the final filter.
    /// </summary>
    public static List<string> FindBrowserCookieFiles()
    {
        List<string> files = new List<string>();
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        AddChromiumProfileCookies(files, Path.Combine(localAppData, "Google", "Chrome", "User Data"));
        AddChromiumProfileCookies(files, Path.Combine(localAppData, "Microsoft", "Edge", "User Data"));
        AddChromiumProfileCookies(files, Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"));

        string firefoxProfilesRoot = Path.Combine(appData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefoxProfilesRoot))
        {
            try
            {
                string[] profiles = Directory.GetDirectories(firefoxProfilesRoot);
                for (int i = 0; i < profiles.Length; i++)
                {
                    files.Add(Path.Combine(profiles[i], "cookies.sqlite"));
                    files.Add(Path.Combine(profiles[i], "cookies.sqlite-wal"));
                    files.Add(Path.Combine(profiles[i], "cookies.sqlite-shm"));
                }
            }
            catch { }
        }

        return DeduplicateExistingFiles(files);
    }

    /// <summary>
    /// A missing root, or one that cannot be normalized, is ignored without counting. A protected
    /// root adds one skipped item and is left untouched. Otherwise the tree is cleaned with isRoot
    /// true, so the root folder itself remains.
    /// </summary>
    public static void CleanDirectoryContents(
        string rootPath,
        DateTime? cutoff,
        MaintenanceSummary summary,
        Action<string> log,
        OperationCancel cancel)
    {
        string full = NormalizePath(rootPath);
        if (full.Length == 0 || !Directory.Exists(full)) return;
        if (IsProtectedCleanupRoot(full))
        {
            summary.SkippedItems++;
            log("Skipped protected cleanup root: " + full);
            return;
        }

        string cutoffText = cutoff.HasValue ? " (older than " + cutoff.Value.ToString("yyyy-MM-dd HH:mm") + ")" : "";
        log("Cleaning " + full + cutoffText + ".");
        CleanDirectory(new DirectoryInfo(full), cutoff, summary, log, cancel, true);
    }

    /// <summary>
    /// Each existing file is handled once, with duplicates compared case-insensitively. A file
    /// whose parent folder is a protected root counts as skipped. The Deleting line is logged
    /// before TryDeleteFile applies its reparse and age checks.
    /// </summary>
    public static void CleanFiles(List<string> filePaths, DateTime? cutoff, MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < filePaths.Count; i++)
        {
            cancel.ThrowIfRequested();
            string full = NormalizePath(filePaths[i]);
            if (full.Length == 0 || seen.ContainsKey(full)) continue;
            if (!File.Exists(full)) continue;
            seen[full] = true;

            FileInfo info = new FileInfo(full);
            string parent = info.DirectoryName;
            if (String.IsNullOrEmpty(parent) || IsProtectedCleanupRoot(parent))
            {
                summary.SkippedItems++;
                log("Skipped protected cleanup file: " + full);
                continue;
            }

            log("Deleting " + full + ".");
            TryDeleteFile(info, cutoff, summary);
        }
    }

    /// <summary>
    /// Works depth-first: the files in this folder, then each subfolder recursively, then removal
    /// of this folder unless it is the root. A reparse point is counted as skipped and never
    /// entered. If listing files or subfolders fails, one skipped item is counted and the rest of
    /// that folder is left.
    /// </summary>
    private static void CleanDirectory(
        DirectoryInfo directory,
        DateTime? cutoff,
        MaintenanceSummary summary,
        Action<string> log,
        OperationCancel cancel,
        bool isRoot)
    {
        cancel.ThrowIfRequested();
        if (IsReparsePoint(directory))
        {
            summary.SkippedItems++;
            return;
        }

        FileInfo[] files;
        try { files = directory.GetFiles(); }
        catch { summary.SkippedItems++; return; }

        for (int i = 0; i < files.Length; i++)
        {
            cancel.ThrowIfRequested();
            TryDeleteFile(files[i], cutoff, summary);
        }

        DirectoryInfo[] subdirectories;
        try { subdirectories = directory.GetDirectories(); }
        catch { summary.SkippedItems++; return; }

        for (int i = 0; i < subdirectories.Length; i++)
            CleanDirectory(subdirectories[i], cutoff, summary, log, cancel, false);

        // A non-recursive delete succeeds only if everything inside was removed, so a folder still
        // holding kept or locked files stays.
        if (!isRoot) TryDeleteDirectory(directory, summary);
    }

    /// <summary>
    /// Files newer than the cutoff are kept without counting as skipped. Any failure, such as a
    /// locked or denied file, adds one skipped item. Attributes are reset to Normal so read-only
    /// files can be deleted, and the size is read before deletion.
    /// </summary>
    private static void TryDeleteFile(FileInfo file, DateTime? cutoff, MaintenanceSummary summary)
    {
        try
        {
            if (IsReparsePoint(file))
            {
                summary.SkippedItems++;
                return;
            }

            // With a cutoff two hours ago, a file written one hour ago has a later LastWriteTime
            // and is kept.
            if (cutoff.HasValue && file.LastWriteTime > cutoff.Value) return;

            long length = file.Exists ? file.Length : 0L;
            file.Attributes = FileAttributes.Normal;
            file.Delete();
            summary.BytesFreed += length;
            summary.FilesDeleted++;
        }
        catch
        {
            summary.SkippedItems++;
        }
    }

    /// <summary>
    /// Failures, including a folder left non-empty, are not counted as skipped.
    /// </summary>
    private static void TryDeleteDirectory(DirectoryInfo directory, MaintenanceSummary summary)
    {
        try
        {
            if (IsReparsePoint(directory))
            {
                summary.SkippedItems++;
                return;
            }

            directory.Attributes = FileAttributes.Normal;
            directory.Delete(false);
            summary.DirectoriesDeleted++;
        }
        catch { }
    }

    /// <summary>
    /// Returns true when the attributes cannot be read, so unreadable items are treated like links
    /// and left alone.
    /// </summary>
    private static bool IsReparsePoint(FileSystemInfo item)
    {
        try { return (item.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint; }
        catch { return true; }
    }

    /// <summary>
    /// Only folders named Default or Guest Profile, or starting with "Profile ", count as profiles.
    /// Five cache subfolders are added per profile whether or not they exist, and
    /// FindBrowserCacheRoots filters them later.
    /// </summary>
    private static void AddChromiumProfileCaches(List<string> roots, string userData)
    {
        if (!Directory.Exists(userData)) return;
        string[] profiles;
        try { profiles = Directory.GetDirectories(userData); }
        catch { return; }

        for (int i = 0; i < profiles.Length; i++)
        {
            string name = Path.GetFileName(profiles[i]);
            if (!name.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase)) continue;

            roots.Add(Path.Combine(profiles[i], "Cache"));
            roots.Add(Path.Combine(profiles[i], "Code Cache"));
            roots.Add(Path.Combine(profiles[i], "GPUCache"));
            roots.Add(Path.Combine(profiles[i], "DawnCache"));
            roots.Add(Path.Combine(profiles[i], "Service Worker", "CacheStorage"));
        }
    }

    /// <summary>
    /// Adds both the Network\Cookies and the profile-level Cookies locations, each with its journal
    /// file. Paths that do not exist are dropped by DeduplicateExistingFiles.
    /// </summary>
    private static void AddChromiumProfileCookies(List<string> files, string userData)
    {
        if (!Directory.Exists(userData)) return;
        string[] profiles;
        try { profiles = Directory.GetDirectories(userData); }
        catch { return; }

        for (int i = 0; i < profiles.Length; i++)
        {
            string name = Path.GetFileName(profiles[i]);
            if (!name.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase)) continue;

            files.Add(Path.Combine(profiles[i], "Network", "Cookies"));
            files.Add(Path.Combine(profiles[i], "Network", "Cookies-journal"));
            files.Add(Path.Combine(profiles[i], "Cookies"));
            files.Add(Path.Combine(profiles[i], "Cookies-journal"));
        }
    }

    /// <summary>
    /// Keeps normalized paths that exist as folders; the first occurrence wins, compared
    /// case-insensitively. Trailing separators are not trimmed before comparing.
    /// </summary>
    private static List<string> DeduplicateExisting(List<string> paths)
    {
        Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        List<string> result = new List<string>();
        for (int i = 0; i < paths.Count; i++)
        {
            string full = NormalizePath(paths[i]);
            if (full.Length == 0 || seen.ContainsKey(full)) continue;
            if (!Directory.Exists(full)) continue;
            seen[full] = true;
            result.Add(full);
        }
        return result;
    }

    /// <summary>
    /// Same filtering as DeduplicateExisting, but each path must be an existing file.
    /// </summary>
    private static List<string> DeduplicateExistingFiles(List<string> paths)
    {
        Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        List<string> result = new List<string>();
        for (int i = 0; i < paths.Count; i++)
        {
            string full = NormalizePath(paths[i]);
            if (full.Length == 0 || seen.ContainsKey(full)) continue;
            if (!File.Exists(full)) continue;
            seen[full] = true;
            result.Add(full);
        }
        return result;
    }

    /// <summary>
    /// Compares normalized paths case-insensitively with trailing separators removed. If either
    /// side is null or empty, such as a special folder with no path on this system, the result is
    /// never a match.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        if (String.IsNullOrEmpty(left) || String.IsNullOrEmpty(right)) return false;
        return String.Equals(
            NormalizePath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            NormalizePath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
}
