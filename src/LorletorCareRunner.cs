/*
 * Runs a set of optional PC maintenance steps chosen by CareOptions and gathers their results in
 * one MaintenanceSummary. Run builds the step list in a fixed order and always adds the report
 * step last. It then executes the steps one by one, sending status text, log lines and percentage
 * progress before and after each. The steps share the same summary object, so the report written
 * at the end sees the totals from every earlier step. Folder cleanup goes through
 * MaintenanceCleaner, and OperationCancel is checked between steps and inside loops.
 */
using System.Text;

namespace SmartUpdater;

internal static class LorletorCareRunner
{
    /// <summary>
    /// Pairs the label used for status, log and progress with the action that performs the step.
    /// </summary>
    private sealed class CareStep
    {
        public readonly string Name;
        public readonly Action Run;

        public CareStep(string name, Action run)
        {
            Name = name;
            Run = run;
        }
    }

    /// <summary>
    /// A null options value falls back to CareOptions.Default(); the summary is filled in by the
    /// step delegates and returned after the last step.
    /// </summary>
    public static MaintenanceSummary Run(
        CareOptions options,
        Action<string> log,
        Action<string> status,
        Action<InstallProgressInfo> progress,
        OperationCancel cancel)
    {
        if (options == null) options = CareOptions.Default();
        MaintenanceSummary summary = new MaintenanceSummary();
        List<CareStep> steps = new List<CareStep>();

        if (options.CreateRestorePoint)
            steps.Add(new CareStep("Creating a restore point", delegate { TryCreateRestorePoint(summary, log, cancel); }));
        if (options.CleanUserTemp)
            steps.Add(new CareStep("Cleaning user temp files", delegate { CleanUserTemp(summary, log, cancel); }));
        if (options.CleanWindowsTemp)
            steps.Add(new CareStep("Cleaning Windows temp files", delegate { CleanWindowsTemp(summary, log, cancel); }));
        if (options.CleanBrowserCache)
            steps.Add(new CareStep("Cleaning browser caches", delegate { CleanBrowserCaches(summary, log, cancel); }));
        if (options.CleanBrowserCookies)
            steps.Add(new CareStep("Cleaning browser cookies", delegate { CleanBrowserCookies(summary, log, cancel); }));
        if (options.CleanWindowsReports)
            steps.Add(new CareStep("Cleaning Windows reports and dumps", delegate { CleanWindowsReports(summary, log, cancel); }));
        if (options.RunAdwareCheck)
            steps.Add(new CareStep("Reviewing adware and spyware signals", delegate { RunAdwareReview(summary, log, cancel); }));
        if (options.EmptyRecycleBin)
            steps.Add(new CareStep("Emptying the Recycle Bin", delegate { EmptyRecycleBin(summary, log, cancel); }));
        // Added unconditionally and last, so the report reads totals from all selected steps.
        steps.Add(new CareStep("Writing final report", delegate { WriteReport(options, summary, log, cancel); }));

        for (int i = 0; i < steps.Count; i++)
        {
            cancel.ThrowIfRequested();
            // Each step reports a start and a finish value. With three steps the sequence is 0,
            // 33, 33, 67, 67, 100, because round(2*100/3) is 67.
            int percent = (int)Math.Round(i * 100.0 / steps.Count);
            status(steps[i].Name + "...");
            progress(new InstallProgressInfo(steps.Count, i, steps[i].Name, percent, null));
            log(steps[i].Name + "...");
            steps[i].Run();
            int donePercent = (int)Math.Round((i + 1) * 100.0 / steps.Count);
            progress(new InstallProgressInfo(steps.Count, i + 1, "Completed: " + steps[i].Name, donePercent, null));
        }

        return summary;
    }

    /// <summary>
    /// The attempt is recorded before the administrator check, so the report shows an attempt even
    /// when it was skipped. Success is judged only by the PowerShell exit code being zero.
    /// </summary>
    private static void TryCreateRestorePoint(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        summary.RestorePointAttempted = true;

        if (!Security.IsAdministrator())
        {
            log("Restore point skipped because Administrator permission is not active.");
            return;
        }

        string description = "Lorletor Care " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // ErrorActionPreference Stop ends the script when Checkpoint-Computer fails instead of
        // continuing. The description is single-quoted for PowerShell, and the whole script is
        // then quoted again by ArgumentQuoter because it contains spaces.
        string script = "$ErrorActionPreference='Stop'; Checkpoint-Computer -Description "
            + PowerShellQuote(description) + " -RestorePointType MODIFY_SETTINGS";

        CommandResult result = CommandRunner.Run(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command " + ArgumentQuoter.Quote(script),
            log,
            delegate(TimeSpan elapsed)
            {
                log("Restore point is still being created. Elapsed: " + TimeFormatter.Format(elapsed) + ".");
            },
            cancel);

        summary.RestorePointCreated = result.ExitCode == 0;

        if (summary.RestorePointCreated)
            log("Restore point created.");
        else
            log("Restore point was not created. Windows may have System Protection disabled or a recent restore point throttle active. Exit code: " + result.ExitCode.ToString() + ".");
    }

    /// <summary>
    /// The .NET temp path, TEMP, TMP and LocalApplicationData\Temp often name the same folder, and
    /// DistinctPaths collapses them so each is cleaned once. Files written within the last two
    /// hours are kept.
    /// </summary>
    private static void CleanUserTemp(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        DateTime cutoff = DateTime.Now.AddHours(-2);
        List<string> roots = new List<string>();
        AddIfNotEmpty(roots, Path.GetTempPath());
        AddIfNotEmpty(roots, Environment.GetEnvironmentVariable("TEMP"));
        AddIfNotEmpty(roots, Environment.GetEnvironmentVariable("TMP"));

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        AddIfNotEmpty(roots, Path.Combine(localAppData, "Temp"));

        CleanRoots(DistinctPaths(roots), cutoff, summary, log, cancel);
    }

    /// <summary>
    /// Only Windows\Temp is cleaned, and files written within the last day are kept.
    /// </summary>
    private static void CleanWindowsTemp(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        DateTime cutoff = DateTime.Now.AddDays(-1);
        CleanRoots(new List<string>
        {
            Path.Combine(windowsPath, "Temp")
        }, cutoff, summary, log, cancel);
    }

    /// <summary>
    /// A null cutoff means every file under each existing cache folder is deleted, whatever its
    /// age.
    /// </summary>
    private static void CleanBrowserCaches(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        CleanRoots(MaintenanceCleaner.FindBrowserCacheRoots(), null, summary, log, cancel);
    }

    /// <summary>
    /// The list holds only files that exist, so an empty list means no supported profile had a
    /// cookie file. With a null cutoff, every found file is deleted.
    /// </summary>
    private static void CleanBrowserCookies(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        List<string> files = MaintenanceCleaner.FindBrowserCookieFiles();
        if (files.Count == 0)
        {
            log("No browser cookie files were found.");
            return;
        }
        MaintenanceCleaner.CleanFiles(files, null, summary, log, cancel);
    }

    /// <summary>
    /// Covers error-report and crash-dump folders under both per-user and machine-wide application
    /// data, keeping files written in the last seven days.
    /// </summary>
    private static void CleanWindowsReports(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        List<string> roots = new List<string>();
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        AddIfNotEmpty(roots, Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"));
        AddIfNotEmpty(roots, Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"));
        AddIfNotEmpty(roots, Path.Combine(localAppData, "CrashDumps"));
        AddIfNotEmpty(roots, Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"));
        AddIfNotEmpty(roots, Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"));

        CleanRoots(DistinctPaths(roots), DateTime.Now.AddDays(-7), summary, log, cancel);
    }

    /// <summary>
    /// Only a return of zero counts as success. Any other value, including -1 when the call threw,
    /// is logged as a code.
    /// </summary>
    private static void EmptyRecycleBin(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        cancel.ThrowIfRequested();
        int result = RecycleBinUtil.Empty();
        summary.RecycleBinEmptied = result == 0;
        log(summary.RecycleBinEmptied
            ? "Recycle Bin cleanup requested successfully."
            : "Recycle Bin cleanup returned code " + result.ToString() + ".");
    }

    /// <summary>
    /// Removes nothing here. It stores the item count in the summary, logs each item, and saves the
    /// full report to a timestamped file in the log folder.
    /// </summary>
    private static void RunAdwareReview(MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        AdwareReviewReport report = AdwareReviewScanner.Scan(cancel);
        summary.AdwareReviewItems = report.Items.Count;
        log("Adware review found " + report.Items.Count.ToString() + " item(s) to review. Nothing was deleted.");
        for (int i = 0; i < report.Items.Count; i++)
        {
            cancel.ThrowIfRequested();
            AdwareReviewItem item = report.Items[i];
            log("Review [" + item.Risk + "] " + item.Category + ": " + item.Name + " - " + item.Location);
        }

        Directory.CreateDirectory(Paths.LogDirectory);
        string reviewPath = Path.Combine(Paths.LogDirectory, "adware-review-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        report.Write(reviewPath);
        log("Adware review report saved: " + reviewPath);
    }

    private static void WriteReport(CareOptions options, MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        cancel.ThrowIfRequested();
        Directory.CreateDirectory(Paths.LogDirectory);
        string reportPath = Path.Combine(Paths.LogDirectory, "lorletor-care-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        List<string> lines = new List<string>();
        lines.Add("Lorletor's PC Care Suite Lorletor Care Report");
        lines.Add("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        lines.Add("Selected tasks: " + options.SummaryText());
        // Raw and formatted sizes appear side by side, for example 1536 (1.50 KB).
        lines.Add("Bytes freed: " + summary.BytesFreed.ToString() + " (" + MaintenanceFormatter.FormatBytes(summary.BytesFreed) + ")");
        lines.Add("Files deleted: " + summary.FilesDeleted.ToString());
        lines.Add("Empty folders removed: " + summary.DirectoriesDeleted.ToString());
        lines.Add("Skipped locked/protected items: " + summary.SkippedItems.ToString());
        lines.Add("Adware review items: " + summary.AdwareReviewItems.ToString());
        lines.Add("Restore point attempted: " + summary.RestorePointAttempted.ToString());
        lines.Add("Restore point created: " + summary.RestorePointCreated.ToString());
        lines.Add("Recycle Bin cleanup requested: " + summary.RecycleBinEmptied.ToString());
        File.WriteAllLines(reportPath, lines.ToArray(), Encoding.UTF8);
        log("Report saved: " + reportPath);
        log("Freed " + MaintenanceFormatter.FormatBytes(summary.BytesFreed) + ".");
    }

    /// <summary>
    /// A null cutoff means no age filter. Missing and protected roots are handled inside
    /// CleanDirectoryContents.
    /// </summary>
    private static void CleanRoots(List<string> roots, DateTime? cutoff, MaintenanceSummary summary, Action<string> log, OperationCancel cancel)
    {
        for (int i = 0; i < roots.Count; i++)
        {
            cancel.ThrowIfRequested();
            MaintenanceCleaner.CleanDirectoryContents(roots[i], cutoff, summary, log, cancel);
        }
    }

    /// <summary>
    /// Drops null and empty values, such as an unset environment variable.
    /// </summary>
    private static void AddIfNotEmpty(List<string> items, string path)
    {
        if (!String.IsNullOrEmpty(path)) items.Add(path);
    }

    /// <summary>
    /// Keeps the first occurrence of each path in its normalized form, in the original order. Paths
    /// that cannot be normalized are dropped.
    /// </summary>
    private static List<string> DistinctPaths(List<string> paths)
    {
        Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        List<string> result = new List<string>();
        for (int i = 0; i < paths.Count; i++)
        {
            string full = MaintenanceCleaner.NormalizePath(paths[i]);
            if (full.Length == 0) continue;
            // The temp path ends in a separator and TEMP does not; both name one folder.
            string key = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (seen.ContainsKey(key)) continue;
            seen[key] = true;
            result.Add(full);
        }
        return result;
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal by doubling embedded apostrophes: it's becomes
    /// 'it''s'. Null becomes ''.
    /// </summary>
    private static string PowerShellQuote(string value)
    {
        if (value == null) value = "";
        return "'" + value.Replace("'", "''") + "'";
    }
}
