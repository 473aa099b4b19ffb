/*
 * Holds three small helpers. AtomicJson serializes a value to a temporary file beside the target,
 * then moves it over the target. TempEstimate walks a folder tree and adds up the sizes of files
 * last written more than two hours ago, stopping when its time budget runs out.
 * SelfUpdatePreference carries a single flag. None of them share state.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SmartUpdater;

// Serialize through a same-directory temp file. A reader always sees either the old
// or new file, never a partial write.
internal static class AtomicJson
{
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The "N" GUID suffix keeps concurrent writers off the same temp name. Keeping the temp
        // file in the target's folder lets the move stay a rename on the same volume.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(value));
            // Passing true makes the move replace an existing target. If serialization or the move
            // throws, the finally block deletes the leftover temp file; after a successful move
            // the temp path is gone, so nothing is deleted.
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}

// Counts old temp/cache files within a time budget and never follows a reparse point.
internal sealed class TempEstimate
{
    /// <summary>
    /// Bytes is the total size of the files counted. When Partial is set, Bytes is only a lower
    /// bound.
    /// </summary>
    public long Bytes;
    public bool Partial;

    public static TempEstimate Measure(string root, TimeSpan budget)
    {
        var result = new TempEstimate();
        var timer = Stopwatch.StartNew();
        // An explicit stack gives a depth-first walk without recursion, so deep trees cannot
        // overflow the call stack.
        var pending = new Stack<string>();
        pending.Push(root);
        // This is a local-time cutoff. At 14:00, a file last written at 11:30 counts and one
        // written at 12:30 does not.
        DateTime oldestAllowed = DateTime.Now.AddHours(-2);
        while (pending.Count > 0)
        {
            // The budget is checked per folder here and per entry below, so one huge folder cannot
            // overrun it. The inner break only leaves the foreach, and this check then ends the
            // walk.
            if (timer.Elapsed > budget) { result.Partial = true; break; }
            string folder = pending.Pop();
            try
            {
                var info = new DirectoryInfo(folder);
                // This also skips the root itself if it is a reparse point.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                foreach (var item in info.EnumerateFileSystemInfos())
                {
                    if (timer.Elapsed > budget) { result.Partial = true; break; }
                    if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (item is DirectoryInfo child) pending.Push(child.FullName);
                    else if (item is FileInfo file && file.LastWriteTime < oldestAllowed)
                        result.Bytes += file.Length;
                }
            }
            catch (IOException) { result.Partial = true; }
            catch (UnauthorizedAccessException) { result.Partial = true; }
        }
        return result;
    }
}

internal sealed class SelfUpdatePreference
{
    /// <summary>
    /// The initializer makes true the default whenever the property is absent from deserialized
    /// JSON.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
