/*
 * Builds a list of available app, Windows and driver updates and writes review reports for a
 * Windows PC. App updates come from running winget's upgrade listing through CommandRunner and
 * cutting its text table into UpdateItem values. Windows and driver updates come from a late-bound
 * Windows Update Agent search over COM, and UpdateScanner appends them after the apps. Chosen
 * updates pass between runs as files of tab-separated Base64 fields. IgnoreStore mirrors ignored
 * keys to a sorted text file that is rewritten on every change. AdwareReviewScanner only lists
 * startup files, task files, browser policy keys, extension folders and top-level data folders,
 * and polls an OperationCancel between steps.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net.Http;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace SmartUpdater
{
    /// <summary>
    /// COM-visible with no generated class interface, so COM clients reach it only through the
    /// callback interface it implements; Invoke ignores both arguments and returns at once.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsUpdateDownloadProgressChangedCallback : IDownloadProgressChangedCallback
    {
        public void Invoke(object downloadJob, object callbackArgs)
        {
        }
    }

    /// <summary>
    /// Same shape as the download progress callback: COM-visible, reached only through its
    /// interface, and Invoke does nothing with its arguments.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsUpdateDownloadCompletedCallback : IDownloadCompletedCallback
    {
        public void Invoke(object downloadJob, object callbackArgs)
        {
        }
    }

    /// <summary>
    /// Same shape as the other callbacks, for installation progress; Invoke ignores both arguments.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsUpdateInstallationProgressChangedCallback : IInstallationProgressChangedCallback
    {
        public void Invoke(object installationJob, object callbackArgs)
        {
        }
    }
    /// <summary>
    /// Same shape as the other callbacks, for installation completion; Invoke ignores both
    /// arguments.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsUpdateInstallationCompletedCallback : IInstallationCompletedCallback
    {
        public void Invoke(object installationJob, object callbackArgs)
        {
        }
    }
    /// <summary>
    /// Late-bound COM activation by ProgID through the Visual Basic runtime's CreateObject, used
    /// here for the Windows Update session object.
    /// </summary>
    internal static class Com
    {
        public static object Create(string progId)
        {
            // CreateObject is COM activation on Windows (under Mono it finds the class whose ProgId
            // fits); an unknown ProgID is turned into a descriptive exception here.
            object instance = null;
            // Every activation error is swallowed and seen below as a null instance, so callers
            // get one InvalidOperationException carrying the ProgID whatever the cause.
            try { instance = Microsoft.VisualBasic.Interaction.CreateObject(progId); } catch { }
            if (instance == null)
            {
                throw new InvalidOperationException("COM object is not available: " + progId);
            }

            return instance;
        }

        /// <summary>
        /// A probe that really creates an instance and then drops it; any exception, including an
        /// unregistered ProgID, gives false instead of propagating.
        /// </summary>
        public static bool IsAvailable(string progId)
        {
            try
            {
                return Microsoft.VisualBasic.Interaction.CreateObject(progId) != null;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Locate winget.exe even when the process PATH does not include the
    /// WindowsApps execution-alias directory.
    /// </summary>
    internal static class Winget
    {
        // Returns the resolved path; falls back to bare "winget.exe" so the
        // caller still gets a clear "not found" error if nothing matched.
        public static string FindWinget()
        {
            string resolved;
            if (TryFindWinget(out resolved))
            {
                return resolved;
            }

            return "winget.exe";
        }

        // True (and 'path' populated) when winget.exe is reachable; false (and
        // 'path' set to "" ) when not.
        public static bool TryFindWinget(out string path)
        {
            // Common per-user alias path.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The per-user WindowsApps alias is tried before PATH, so it wins when both hold a
            // winget.exe.
            if (!string.IsNullOrEmpty(localAppData))
            {
                string appInstaller = Path.Combine(localAppData, "Microsoft", "WindowsApps", "winget.exe");
                if (File.Exists(appInstaller))
                {
                    path = appInstaller;
                    return true;
                }
            }

            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                // Entries are tried in PATH order and the first folder holding winget.exe wins;
                // empty entries from doubled separators are skipped below.
                string[] entries = pathEnv.Split(Path.PathSeparator);
                for (int i = 0; i < entries.Length; i += 1)
                {
                    if (string.IsNullOrEmpty(entries[i]))
                    {
                        continue;
                    }

                    try
                    {
                        // Entries are trimmed first, and one that makes Path.Combine or
                        // File.Exists throw is skipped by the catch below instead of ending the
                        // search.
                        string candidate = Path.Combine(entries[i].Trim(), "winget.exe");
                        if (File.Exists(candidate))
                        {
                            path = candidate;
                            return true;
                        }
                    }
                    catch
                    {
                        // Skip malformed PATH entries silently.
                    }
                }
            }

            path = "";
            return false;
        }
    }

    /// <summary>
    /// Reads the table that "winget upgrade" prints. Rows are cut at the header's column starts,
    /// so values keep their inner spaces.
    /// </summary>
    internal static class WingetTableParser
    {
        /// <summary>
        /// Removes terminal escape sequences such as colour and cursor codes, so character offsets
        /// in each row match the header's visible columns.
        /// </summary>
        private static readonly Regex AnsiEscape = new Regex(@"\u001b\[[0-9;?]*[A-Za-z]");

        public static List<UpdateItem> Parse(List<string> rows)
        {
            List<UpdateItem> items = new List<UpdateItem>();
            // Column starts of the current table; -1 until a header has been seen, so progress
            // lines printed before the table are skipped.
            int idStart = -1, versionStart = -1, availableStart = -1, sourceStart = -1;
            for (int i = 0; i < rows.Count; i += 1)
            {
                // Null rows are treated as empty and end up skipped as blank.
                string line = AnsiEscape.Replace(rows[i] ?? "", "");
                // winget redraws its progress spinner with carriage returns; only the text after
                // the last one is on screen.
                int carriageReturn = line.LastIndexOf('\r');
                if (carriageReturn >= 0)
                {
                    line = line.Substring(carriageReturn + 1);
                }

                // Blank lines and the dashed rule under the header are dropped before any column
                // logic runs.
                if (line.Trim().Length == 0 || line.Trim().Trim('-').Length == 0)
                {
                    continue;
                }

                // Each header resets all four column starts, so a later table in the same output
                // is cut by its own widths.
                if (IsHeader(line))
                {
                    idStart = ColumnStart(line, "Id");
                    versionStart = ColumnStart(line, "Version");
                    availableStart = ColumnStart(line, "Available");
                    sourceStart = ColumnStart(line, "Source");
                    continue;
                }

                // A summary line such as "2 upgrades available." closes the table.
                if (idStart < 0 || Regex.IsMatch(line.Trim(), @"^\d+ (upgrades?|package\(s\)) "))
                {
                    // Clearing idStart makes every following row skipped until a new header
                    // appears, so summary or footer text is never read as a package.
                    idStart = -1;
                    continue;
                }

                // A row that ends at or before the Available column cannot hold an offered
                // version; with availableStart 60, a 45-character wrapped line is dropped.
                if (line.Length <= availableStart)
                {
                    continue;
                }

                // Each field spans from its column start to the next one: with header starts Id
                // 20, Version 40, Available 52 and Source 64, Name is characters 0 to 19 trimmed
                // and Id is 20 to 39.
                UpdateItem item = new UpdateItem();
                item.Kind = "App";
                item.Name = Cut(line, 0, idStart);
                item.Id = Cut(line, idStart, versionStart);
                item.CurrentVersion = Cut(line, versionStart, availableStart);
                // When no Source column was found, sourceStart is -1 and Cut runs the Available
                // field to the end of the line.
                item.AvailableVersion = Cut(line, availableStart, sourceStart);
                // Source is cut to the line's end; an empty Source, whether the column is missing
                // or blank, becomes winget.
                item.Source = sourceStart < 0 ? "" : Cut(line, sourceStart, -1);
                if (item.Source.Length == 0)
                {
                    item.Source = "winget";
                }
                // Rows whose cuts leave no Id or no offered version are discarded rather than
                // added with empty keys.
                if (item.Id.Length == 0 || item.AvailableVersion.Length == 0)
                {
                    continue;
                }

                // The ignore key carries the offered version, so ignoring it never hides a later
                // one.
                item.Key = "App|" + item.Id;
                // Key names the package whatever the version, while IgnoreKey adds the offered
                // one: for Id Foo.Bar offering 2.1 they are App|Foo.Bar and App|Foo.Bar|2.1.
                item.IgnoreKey = "App|" + item.Id + "|" + item.AvailableVersion;
                item.Selected = true;
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// A header starts with Name at column 0 and has Id, Version and Available each preceded by
        /// whitespace; Source is optional.
        /// </summary>
        private static bool IsHeader(string line)
        {
            return line.StartsWith("Name", StringComparison.Ordinal)
                && ColumnStart(line, "Id") > 0
                && ColumnStart(line, "Version") > 0
                && ColumnStart(line, "Available") > 0;
        }

        private static int ColumnStart(string header, string name)
        {
            // The lookbehind and lookahead make the word stand alone between whitespace, so Id
            // inside a longer word does not match; the first match gives the column start, or -1
            // when none.
            Match match = Regex.Match(header, @"(?<=\s)" + name + @"(?=\s|$)");
            return match.Success ? match.Index : -1;
        }

        /// <summary>
        /// The text from start up to end (or the line's end when end is -1), trimmed.
        /// </summary>
        private static string Cut(string line, int start, int end)
        {
            // A start past the line's end yields an empty field, which covers short rows whose
            // later columns are blank.
            if (start >= line.Length)
            {
                return "";
            }
            // Clamping stop to the line length lets the last column be shorter than the header
            // line, and Math.Max keeps the length from going negative.
            int stop = end < 0 || end > line.Length ? line.Length : end;
            return line.Substring(start, Math.Max(0, stop - start)).Trim();
        }
    }

    internal static class WingetScanner
    {
        /// <summary>
        /// A missing or failing winget is logged and gives no apps, so the rest of the check goes
        /// on.
        /// </summary>
        public static List<UpdateItem> Scan(Action<string> log)
        {
            string winget;
            if (!Winget.TryFindWinget(out winget))
            {
                log("winget was not found. App updates were not checked.");
                return new List<UpdateItem>();
            }

            log("Checking app updates with " + winget + "...");
            List<string> output = new List<string>();
            // Output and error lines arrive on pool threads, so the list is locked.
            CommandResult result = CommandRunner.Run(winget, "upgrade --accept-source-agreements --disable-interactivity", delegate(string line)
            {
                lock (output)
                {
                    output.Add(line);
                }
            }, null);
            // Output was only collected while the command ran, so on a non-zero exit it is echoed
            // to the log before the failure line.
            if (result.ExitCode != 0)
            {
                foreach (string line in output)
                {
                    log(line);
                }
                log("winget upgrade listing failed with exit code " + result.ExitCode.ToString() + ". App updates were not checked.");
                return new List<UpdateItem>();
            }

            // The parameterless WaitForExit at the end of CommandRunner.Run waits for redirected
            // output to drain, so the list is complete and no longer written when parsing starts.
            List<UpdateItem> items = WingetTableParser.Parse(output);
            log("winget found " + items.Count.ToString() + " app update(s).");
            return items;
        }
    }

    internal static class UpdateScanner
    {
        /// <summary>
        /// Apps from winget, then Windows and driver updates from the Windows Update Agent. An
        /// unavailable agent is logged, and the apps found are still returned.
        /// </summary>
        public static List<UpdateItem> ScanAll(Action<string> log)
        {
            // winget runs first, and its items stay in the list even if every Windows Update step
            // below throws.
            List<UpdateItem> items = WingetScanner.Scan(log);
            try
            {
                log("Checking Windows Update for Windows and driver updates...");
                // dynamic binds each COM member at run time, so a missing member or failed call
                // throws and is caught below.
                dynamic session = Com.Create("Microsoft.Update.Session");
                dynamic searcher = session.CreateUpdateSearcher();
                // The same criteria Installer repeats at install time.
                dynamic search = searcher.Search("IsInstalled=0 and IsHidden=0");
                // Any result code other than 2 is logged as an incomplete search, but whatever
                // updates the search returned are still listed.
                int resultCode = Convert.ToInt32(search.ResultCode);
                if (resultCode != 2)
                {
                    log("Windows Update could not fully complete the search: " + WindowsUpdateUtil.ResultCodeToText(resultCode) + ".");
                }

                dynamic updates = search.Updates;
                int windowsCount = 0;
                int driverCount = 0;
                // The update collection is zero-based and read item by item through Item(i).
                for (int i = 0; i < updates.Count; i++)
                {
                    dynamic update = updates.Item(i);
                    UpdateItem item = new UpdateItem();
                    // Kind sets the key prefix, and drivers and other updates are counted apart
                    // for the summary log line.
                    item.Kind = WindowsUpdateUtil.IsDriver(update) ? "Driver" : "Windows";
                    item.Name = Convert.ToString(update.Title);
                    item.Id = Convert.ToString(update.Identity.UpdateID);
                    item.CurrentVersion = "";
                    // CurrentVersion stays empty and the revision number fills AvailableVersion,
                    // so a new revision of the same UpdateID gets a new key.
                    item.AvailableVersion = Convert.ToString(update.Identity.RevisionNumber);
                    item.Source = "Windows Update";
                    // Installer.InstallWindowsUpdates rebuilds this key to match a selection.
                    item.Key = item.Kind + "|" + item.Id + "|" + item.AvailableVersion;
                    // Key and IgnoreKey are equal because the key already carries the revision: a
                    // driver with revision 201 gets Driver|<UpdateID>|201 for both.
                    item.IgnoreKey = item.Key;
                    item.Selected = true;
                    items.Add(item);
                    if (item.Kind == "Driver")
                    {
                        driverCount++;
                    }
                    else
                    {
                        windowsCount++;
                    }
                }

                log("Windows Update found " + windowsCount.ToString() + " Windows update(s) and " + driverCount.ToString() + " driver update(s).");
            }
            catch (Exception ex)
            {
                // Any failure from activation to enumeration lands here; items appended before the
                // failure stay in the returned list.
                log("Windows Update is unavailable: " + ex.Message);
            }

            return items;
        }
    }

    internal static class CompatibilityReporter
    {
        /// <summary>
        /// Logs one PC check line per probe: OS version and both architectures, administrator
        /// state, winget location, Windows Update COM availability and antivirus names.
        /// </summary>
        public static void Log(Action<string> log)
        {
            log("PC check: Windows " + Environment.OSVersion.Version.ToString()
                + ", OS architecture " + RuntimeInformation.OSArchitecture.ToString()
                + ", app architecture " + RuntimeInformation.ProcessArchitecture.ToString() + ".");
            log(Security.IsAdministrator()
                ? "PC check: Administrator permission is active."
                : "PC check: Administrator permission will be requested only for installs, repair, and selected cleanup tasks.");

            string wingetPath;
            if (Winget.TryFindWinget(out wingetPath))
            {
                log("PC check: winget found at " + wingetPath + ".");
            }
            else
            {
                log("PC check: winget was not found. App updates may be unavailable on this PC until App Installer/winget is installed.");
            }

            // This probe creates a session object only to test activation and then drops it.
            if (Com.IsAvailable("Microsoft.Update.Session"))
            {
                log("PC check: Windows Update service interface is available.");
            }
            else
            {
                log("PC check: Windows Update service interface is not available. Windows updates and drivers may be unavailable on this PC.");
            }

            // An empty list stands for both no registered products and a failed or timed-out
            // query, so the message cannot tell them apart.
            List<string> products = SecurityProductReporter.GetAntivirusProducts();
            if (products.Count == 0)
            {
                log("PC check: antivirus provider could not be detected through Windows Security Center.");
            }
            else
            {
                log("PC check: antivirus provider detected: " + string.Join(", ", products.ToArray()) + ".");
            }
        }
    }

    internal static class SecurityProductReporter
    {
        /// <summary>
        /// Asks PowerShell for the display names of antivirus products in the Security Center WMI
        /// namespace; any exception returns the names gathered so far, usually none.
        /// </summary>
        public static List<string> GetAntivirusProducts()
        {
            List<string> products = new List<string>();

            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "powershell.exe";
                // SilentlyContinue keeps query errors off the output, so only display names reach
                // stdout.
                info.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction SilentlyContinue | ForEach-Object { $_.displayName }\"";
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.CreateNoWindow = true;

                // Bound the SecurityCenter2 query so a hanging powershell
                // cannot block the caller indefinitely.
                using (Process process = Process.Start(info))
                {
                    // Process.Start can return null when no new process was started, which gives
                    // an empty list.
                    if (process == null)
                    {
                        return products;
                    }

                    // Both streams are read asynchronously before waiting, so a full pipe buffer
                    // cannot stall PowerShell while WaitForExit blocks.
                    Task<string> readStdout = process.StandardOutput.ReadToEndAsync();
                    Task<string> readStderr = process.StandardError.ReadToEndAsync();
                    // After 5000 ms the whole PowerShell process tree is killed and an empty list
                    // is returned; a kill on an already exited process is ignored.
                    if (!process.WaitForExit(5000))
                    {
                        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                        return products;
                    }

                    string output = readStdout.GetAwaiter().GetResult();
                    // stderr is awaited only so its read finishes; its text is discarded.
                    readStderr.GetAwaiter().GetResult();

                    // Output is split on either line ending, trimmed and blanks skipped before
                    // names are collected.
                    string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        string product = line.Trim();
                        if (product.Length == 0)
                        {
                            continue;
                        }

                        // Each name is kept once in first-seen order; Contains is case-sensitive,
                        // so names that differ only in case both stay.
                        if (!products.Contains(product))
                        {
                            products.Add(product);
                        }
                    }
                }
            }
            catch
            {
            }

            return products;
        }
    }

    /// <summary>
    /// Outcome of CommandRunner.Run: the child's exit code, 20 when it could not start, or 1223
    /// with Canceled set when stopped on request.
    /// </summary>
    internal sealed class CommandResult
    {
        public int ExitCode;
        public bool Canceled;
    }

    /// <summary>
    /// A one-way cancellation flag shared between the thread that requests it and worker code that
    /// polls it; once set it is never cleared.
    /// </summary>
    internal sealed class OperationCancel
    {
        /// <summary>
        /// volatile so a Request on one thread is seen by pollers on other threads without a lock.
        /// </summary>
        private volatile bool requested;

        public bool IsCancellationRequested
        {
            get { return requested; }
        }

        public void Request()
        {
            requested = true;
        }

        /// <summary>
        /// Scanners call this between steps, so a request surfaces as OperationCanceledException
        /// from the step that saw it.
        /// </summary>
        public void ThrowIfRequested()
        {
            if (requested)
            {
                throw new OperationCanceledException();
            }
        }
    }

    internal static class CommandRunner
    {
        /// <summary>
        /// Same as the full overload with no cancellation, so the loop only waits and sends
        /// heartbeats.
        /// </summary>
        public static CommandResult Run(string fileName, string arguments, Action<string> log, Action<TimeSpan> heartbeat)
        {
            return Run(fileName, arguments, log, heartbeat, null);
        }

        /// <summary>
        /// Runs a program hidden with redirected output, sends each non-blank stdout and stderr
        /// line to log as it arrives, and polls once a second for exit, cancellation and
        /// heartbeats.
        /// </summary>
        public static CommandResult Run(string fileName, string arguments, Action<string> log, Action<TimeSpan> heartbeat, OperationCancel cancel)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = fileName;
            info.Arguments = arguments;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;

            using (Process process = new Process())
            {
                process.StartInfo = info;
                // Output handlers run on pool threads and stdout and stderr lines can interleave,
                // so log may be called concurrently.
                process.OutputDataReceived += new DataReceivedEventHandler(delegate(object sender, DataReceivedEventArgs e)
                {
                    // Null Data marks the end of the stream, and blank or whitespace-only lines
                    // are not passed on.
                    if (e.Data != null && e.Data.Trim().Length > 0)
                    {
                        log(e.Data);
                    }
                });
                process.ErrorDataReceived += new DataReceivedEventHandler(delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null && e.Data.Trim().Length > 0)
                    {
                        log(e.Data);
                    }
                });

                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    log("Could not start " + fileName + ": " + ex.Message);
                    // A start failure is reported through log and exit code 20 instead of an
                    // exception.
                    return new CommandResult { ExitCode = 20 };
                }

                // Asynchronous line reading may begin only after Start, and must begin for the
                // handlers above to fire.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                Stopwatch timer = Stopwatch.StartNew();
                double nextHeartbeatSeconds = 30;
                // Each one-second timed wait gives a chance to check cancel and the heartbeat
                // before waiting again.
                while (!process.WaitForExit(1000))
                {
                    if (cancel != null && cancel.IsCancellationRequested)
                    {
                        log("Cancel requested. Stopping " + fileName + "...");
                        // Kill here stops only the started process, not its children; an exception
                        // from it, such as when the process has just exited, is ignored.
                        try { process.Kill(); } catch { }
                        return new CommandResult { ExitCode = 1223, Canceled = true };
                    }

                    // Heartbeats come about every 30 seconds of run time; with one-second polls
                    // they fire near 30 s, 60 s and 90 s, each at most about a second late.
                    if (heartbeat != null && timer.Elapsed.TotalSeconds >= nextHeartbeatSeconds)
                    {
                        heartbeat(timer.Elapsed);
                        nextHeartbeatSeconds += 30;
                    }
                }

                // The parameterless wait after the timed one also waits for both redirected
                // streams to reach their end, so every line has gone to log before the result is
                // built.
                process.WaitForExit();
                return new CommandResult { ExitCode = process.ExitCode };
            }
        }
    }

    /// <summary>
    /// A set of ignore keys compared without regard to case and mirrored to a UTF-8 text file with
    /// one key per line; the file is read once in the constructor and rewritten in full after each
    /// change.
    /// </summary>
    internal sealed class IgnoreStore
    {
        /// <summary>
        /// Only the keys matter; every value stored is true.
        /// </summary>
        private readonly Dictionary<string, bool> ignored = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly string path;

        public IgnoreStore() : this(Path.Combine(Paths.DataDirectory, "ignored-versions.txt"))
        {
        }

        public IgnoreStore(string storePath)
        {
            path = storePath;
            Load();
        }

        public int Count
        {
            get { return ignored.Count; }
        }

        public bool IsIgnored(string key)
        {
            // Null or empty keys are never reported as ignored.
            return !string.IsNullOrEmpty(key) && ignored.ContainsKey(key);
        }

        public void Add(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Adding a key already present still rewrites the file.
            ignored[key] = true;
            Save();
        }

        public void Clear()
        {
            ignored.Clear();
            Save();
        }

        private void Load()
        {
            // Creates the folder first, falling back to the data directory when the path has no
            // directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Paths.DataDirectory);
            if (!File.Exists(path))
            {
                return;
            }

            // Lines are trimmed and blanks skipped; lines that differ only in case collapse into
            // one entry.
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i += 1)
            {
                string line = lines[i].Trim();
                if (line.Length > 0)
                {
                    ignored[line] = true;
                }
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Paths.DataDirectory);
            // An empty set deletes the file instead of leaving an empty one, so Load on a later
            // run finds nothing.
            if (ignored.Count == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }

            List<string> lines = new List<string>(ignored.Keys);
            // Sorting gives the same file contents for the same set, whatever order the keys were
            // added in.
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Passes a list of updates through a file: each item is one line of eight tab-separated Base64
    /// fields, written in the order Read expects them.
    /// </summary>
    internal static class UpdateSelection
    {
        public static string Write(List<UpdateItem> items)
        {
            Directory.CreateDirectory(Paths.DataDirectory);
            // The file name carries a timestamp to the millisecond, so each call writes a new file
            // under the data directory.
            string path = Path.Combine(Paths.DataDirectory, "selection-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            List<string> lines = new List<string>();
            for (int i = 0; i < items.Count; i += 1)
            {
                UpdateItem item = items[i];
                // Base64 keeps tabs or line breaks inside values away from the separators, so each
                // written line splits back into exactly eight fields.
                lines.Add(
                    Encode(item.Kind) + "\t" +
                    Encode(item.Name) + "\t" +
                    Encode(item.Id) + "\t" +
                    Encode(item.CurrentVersion) + "\t" +
                    Encode(item.AvailableVersion) + "\t" +
                    Encode(item.Source) + "\t" +
                    Encode(item.Key) + "\t" +
                    Encode(item.IgnoreKey));
            }

            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Selected is not stored in the file; every item read back is marked selected.
        /// </summary>
        public static List<UpdateItem> Read(string path)
        {
            List<UpdateItem> items = new List<UpdateItem>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i += 1)
            {
                string[] parts = lines[i].Split('\t');
                // Lines with fewer than eight fields are skipped and extra fields are ignored; a
                // field that is not valid Base64 makes Decode throw out of Read.
                if (parts.Length < 8)
                {
                    continue;
                }

                UpdateItem item = new UpdateItem();
                item.Kind = Decode(parts[0]);
                item.Name = Decode(parts[1]);
                item.Id = Decode(parts[2]);
                item.CurrentVersion = Decode(parts[3]);
                item.AvailableVersion = Decode(parts[4]);
                item.Source = Decode(parts[5]);
                item.Key = Decode(parts[6]);
                item.IgnoreKey = Decode(parts[7]);
                item.Selected = true;
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Turns an empty path, a missing file or a file with no usable lines into exceptions, so
        /// an empty list is never returned.
        /// </summary>
        public static List<UpdateItem> ReadRequired(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new FileNotFoundException("The update selection file path is empty.");
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The update selection file could not be found.", path);
            }

            List<UpdateItem> items = Read(path);
            if (items.Count == 0)
            {
                throw new InvalidOperationException("The update selection file did not contain any selected updates.");
            }

            return items;
        }

        private static string Encode(string value)
        {
            // Null is written as an empty field, and Decode turns an empty field back into an
            // empty string, so null comes back as empty.
            if (value == null)
            {
                value = "";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(bytes);
        }

        private static string Decode(string value)
        {
            if (value == null || value.Length == 0)
            {
                return "";
            }

            byte[] bytes = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// One review finding; Risk holds labels such as Review, Needs review or Suspicious.
    /// </summary>
    internal sealed class AdwareReviewItem
    {
        public string Category;
        public string Risk;
        public string Name;
        public string Location;
        public string Note;
    }

    internal sealed class AdwareReviewReport
    {
        public readonly List<AdwareReviewItem> Items = new List<AdwareReviewItem>();

        /// <summary>
        /// Null arguments are replaced, Risk by Review and the rest by empty strings, so Write
        /// never prints null.
        /// </summary>
        public void Add(string category, string risk, string name, string location, string note)
        {
            AdwareReviewItem item = new AdwareReviewItem();
            item.Category = category ?? "";
            item.Risk = risk ?? "Review";
            item.Name = name ?? "";
            item.Location = location ?? "";
            item.Note = note ?? "";
            Items.Add(item);
        }

        /// <summary>
        /// Writes a plain-text report: a header with the creation time and item count, then one
        /// block per item ending in a blank line, with the Note line only when a note is set.
        /// </summary>
        public void Write(string path)
        {
            List<string> lines = new List<string>();
            lines.Add("Lorletor's PC Care Suite Adware and Spyware Review");
            lines.Add("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("Mode: review only. Nothing was deleted or disabled.");
            lines.Add("Items found: " + Items.Count.ToString());
            lines.Add("");

            for (int i = 0; i < Items.Count; i += 1)
            {
                AdwareReviewItem item = Items[i];
                lines.Add("[" + item.Risk + "] " + item.Category);
                lines.Add("Name: " + item.Name);
                lines.Add("Location: " + item.Location);
                if (!String.IsNullOrEmpty(item.Note))
                {
                    lines.Add("Note: " + item.Note);
                }
                lines.Add("");
            }

            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }
    }

    internal static class AdwareReviewScanner
    {
        /// <summary>
        /// Lower-case fragments matched anywhere in a name or path, ignoring case; a single hit
        /// marks the value suspicious.
        /// </summary>
        private static readonly string[] SuspiciousWords = new string[] {
            "adware",
            "coupon",
            "toolbar",
            "searchprotect",
            "conduit",
            "browserassistant",
            "webcompanion",
            "updaterhelper",
            "installcore",
            "driverbooster",
            "pcappstore",
            "mywebsearch",
            "sweetpacks",
            "asktoolbar"
        };

        /// <summary>
        /// Runs the five checks in a fixed order into one report; a cancel request throws
        /// OperationCanceledException out of this method, and the partial report is not returned.
        /// </summary>
        public static AdwareReviewReport Scan(OperationCancel cancel)
        {
            AdwareReviewReport report = new AdwareReviewReport();
            ScanStartupFolders(report, cancel);
            ScanScheduledTaskFiles(report, cancel);
            ScanBrowserPolicies(report, cancel);
            ScanBrowserExtensionFolders(report, cancel);
            ScanKnownLeftoverFolders(report, cancel);
            return report;
        }

        /// <summary>
        /// Both the per-user and the all-users Startup folders are listed; every .lnk and .exe
        /// there is reported, rated Suspicious or Review by its name.
        /// </summary>
        private static void ScanStartupFolders(AdwareReviewReport report, OperationCancel cancel)
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string[] folders = new string[] {
                Path.Combine(roaming, "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
                Path.Combine(common, "Microsoft", "Windows", "Start Menu", "Programs", "Startup")
            };

            for (int i = 0; i < folders.Length; i += 1)
            {
                cancel.ThrowIfRequested();
                AddSuspiciousFiles(report, "Startup item", folders[i], "*.lnk", "Starts automatically when Windows signs in.");
                AddSuspiciousFiles(report, "Startup item", folders[i], "*.exe", "Executable starts automatically when Windows signs in.");
            }
        }

        private static void ScanScheduledTaskFiles(AdwareReviewReport report, OperationCancel cancel)
        {
            // Scheduled tasks are kept as files under System32\Tasks; the whole tree is listed in
            // one call, so one unreadable subfolder skips all task files.
            string tasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
            if (!Directory.Exists(tasks))
            {
                return;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(tasks, "*", SearchOption.AllDirectories);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < files.Length; i += 1)
            {
                cancel.ThrowIfRequested();
                string name = Path.GetFileName(files[i]);
                // Unlike startup items, tasks are reported only on a match, and the full path is
                // checked too so a matching folder name flags every task inside it.
                if (LooksSuspicious(name) || LooksSuspicious(files[i]))
                {
                    report.Add("Scheduled task", "Needs review", name, files[i], "Task name/path matches common adware-style wording.");
                }
            }
        }

        private static void ScanBrowserPolicies(AdwareReviewReport report, OperationCancel cancel)
        {
            ScanPolicyKey(report, cancel, Registry.CurrentUser, @"Software\Policies\Google\Chrome", "Chrome policy");
            ScanPolicyKey(report, cancel, Registry.LocalMachine, @"Software\Policies\Google\Chrome", "Chrome policy");
            ScanPolicyKey(report, cancel, Registry.CurrentUser, @"Software\Policies\Microsoft\Edge", "Edge policy");
            ScanPolicyKey(report, cancel, Registry.LocalMachine, @"Software\Policies\Microsoft\Edge", "Edge policy");
            ScanPolicyKey(report, cancel, Registry.CurrentUser, @"Software\Policies\Mozilla\Firefox", "Firefox policy");
            ScanPolicyKey(report, cancel, Registry.LocalMachine, @"Software\Policies\Mozilla\Firefox", "Firefox policy");
        }

        /// <summary>
        /// A policy key is reported just for existing, whatever values it holds; errors opening it
        /// are ignored.
        /// </summary>
        private static void ScanPolicyKey(AdwareReviewReport report, OperationCancel cancel, RegistryKey hive, string subKey, string category)
        {
            cancel.ThrowIfRequested();
            try
            {
                using (RegistryKey key = hive.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        return;
                    }

                    report.Add(
                        category,
                        "Needs review",
                        subKey,
                        hive.Name + "\\" + subKey,
                        "Browser policies can be legitimate, but adware also uses them to lock search, homepage, or extensions.");
                }
            }
            catch
            {
            }
        }

        private static void ScanBrowserExtensionFolders(AdwareReviewReport report, OperationCancel cancel)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            ScanChromiumExtensions(report, cancel, Path.Combine(local, "Google", "Chrome", "User Data"), "Chrome extension");
            ScanChromiumExtensions(report, cancel, Path.Combine(local, "Microsoft", "Edge", "User Data"), "Edge extension");
            ScanChromiumExtensions(report, cancel, Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"), "Brave extension");
        }

        /// <summary>
        /// Only the Default and Profile N subfolders are treated as profiles; other folders in the
        /// user data directory are skipped.
        /// </summary>
        private static void ScanChromiumExtensions(AdwareReviewReport report, OperationCancel cancel, string userData, string category)
        {
            if (!Directory.Exists(userData))
            {
                return;
            }

            string[] profiles;
            try
            {
                profiles = Directory.GetDirectories(userData);
            }
            catch
            {
                return;
            }

            for (int p = 0; p < profiles.Length; p += 1)
            {
                cancel.ThrowIfRequested();
                string profileName = Path.GetFileName(profiles[p]);
                if (!profileName.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                    !profileName.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string extensions = Path.Combine(profiles[p], "Extensions");
                if (!Directory.Exists(extensions))
                {
                    continue;
                }

                string[] ids;
                try
                {
                    ids = Directory.GetDirectories(extensions);
                }
                catch
                {
                    continue;
                }

                // Every extension folder is reported as Review with no name check; its folder name
                // is used as the item name.
                for (int i = 0; i < ids.Length; i += 1)
                {
                    string id = Path.GetFileName(ids[i]);
                    report.Add(category, "Review", id, ids[i], "Installed browser extension folder. Review unknown IDs in the browser before removing anything.");
                }
            }
        }

        /// <summary>
        /// Only the first level of the local, roaming and all-users application data folders is
        /// checked, and only names that match a suspicious word are reported.
        /// </summary>
        private static void ScanKnownLeftoverFolders(AdwareReviewReport report, OperationCancel cancel)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string[] roots = new string[] { local, roaming, common };
            for (int r = 0; r < roots.Length; r += 1)
            {
                cancel.ThrowIfRequested();
                if (!Directory.Exists(roots[r]))
                {
                    continue;
                }

                string[] dirs;
                try
                {
                    dirs = Directory.GetDirectories(roots[r]);
                }
                catch
                {
                    continue;
                }

                for (int i = 0; i < dirs.Length; i += 1)
                {
                    string name = Path.GetFileName(dirs[i]);
                    if (LooksSuspicious(name))
                    {
                        report.Add("Adware-style leftover folder", "Suspicious", name, dirs[i], "Folder name matches common adware/PUP wording. Review before deleting.");
                    }
                }
            }
        }

        /// <summary>
        /// Lists files matching pattern at the top level of root only; a missing or unreadable
        /// folder adds nothing.
        /// </summary>
        private static void AddSuspiciousFiles(AdwareReviewReport report, string category, string root, string pattern, string note)
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(root, pattern);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < files.Length; i += 1)
            {
                string name = Path.GetFileName(files[i]);
                string risk = LooksSuspicious(name) ? "Suspicious" : "Review";
                report.Add(category, risk, name, files[i], note);
            }
        }

        /// <summary>
        /// Case-insensitive substring test against every word: WebCompanionUpdater matches
        /// webcompanion, while an empty or null value is never suspicious.
        /// </summary>
        private static bool LooksSuspicious(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int i = 0; i < SuspiciousWords.Length; i += 1)
            {
                if (value.IndexOf(SuspiciousWords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A mutable tally with public fields: bytes freed, counts of deleted and skipped items, the
    /// adware review count, and flags for the restore point and recycle bin steps.
    /// </summary>
    internal sealed class MaintenanceSummary
    {
        public long BytesFreed;
        public int FilesDeleted;
        public int DirectoriesDeleted;
        public int SkippedItems;
        public int AdwareReviewItems;
        public bool RestorePointAttempted;
        public bool RestorePointCreated;
        public bool RecycleBinEmptied;
    }
}
