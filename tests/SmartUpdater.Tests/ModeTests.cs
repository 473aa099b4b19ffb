using System.Text.RegularExpressions;

namespace SmartUpdater.Tests;

/// <summary>
/// The program's modes, started the README way (start.sh) in their own sandbox, against the
/// stand-ins.
/// </summary>
public class ModeTests
{
    /// <summary>
    /// Reads one whole log file from the sandbox's log folder, and throws if the mode did not write
    /// it.
    /// </summary>
    private static string Log(Sandbox box, string name) => File.ReadAllText(Path.Combine(box.Logs, name));

    /// <summary>What the dashboard offers, written as the selection file Start PC Care hands over.</summary>
    private static string Selection(Sandbox box, Predicate<UpdateItem> pick)
    {
        // Entering first makes both the scan and the written file use this sandbox's folders.
        box.Enter();
        return UpdateSelection.Write(UpdateScanner.ScanAll(_ => { }).FindAll(pick));
    }

    private static void AssertInOrder(string text, params string[] parts)
    {
        // Each search starts after the end of the previous match. For the text "a b c", the parts
        // "a", "c" pass, while "c", "a" fail on "a".
        int at = 0;
        foreach (string part in parts)
        {
            int found = text.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, "Missing, or out of order: " + part);
            at = found + part.Length;
        }
    }

    [Fact]
    public void DashboardChecksForUpdatesWhenItOpens()
    {
        var box = new Sandbox("dashboard");
        string activity = Path.Combine(box.AppData, "activity.json");
        // RunUntil kills the window once the activity file mentions an update check, so the
        // asserts read what was written by then.
        box.RunUntil(() => File.Exists(activity) && File.ReadAllText(activity).Contains("Update check"), "the first update check");
        Assert.Contains("Update check completed", File.ReadAllText(activity));
        // Five updates: the two app upgrades seen in the scan test, plus two Windows updates and
        // one driver update.
        Assert.Contains("5 updates found", File.ReadAllText(activity));
        Assert.Contains("Windows Update found 2 Windows update(s) and 1 driver update(s).", box.NewestLog("dashboard-*.log"));
    }

    [Fact]
    public void ScanTestModesWriteWhatTheStandInsOffer()
    {
        var box = new Sandbox("scan-tests");
        Assert.Equal(0, box.Run("--scan-apps-test"));
        Assert.Equal(0, box.Run("--scan-all-test"));
        string apps = Log(box, "smart-updater-scan-apps-test.txt");
        string all = Log(box, "smart-updater-scan-all-test.txt");
        // COUNT=2 apps out of COUNT=5 overall; the other three are the Windows and driver updates.
        Assert.Contains("COUNT=2", apps);
        Assert.Contains("App\tContoso Notes\tContoso.Notes\t4.2.1\t4.10.0", apps);
        Assert.DoesNotContain("Fabrikam", apps);
        Assert.Contains("COUNT=5", all);
        Assert.Contains("Driver\tContoso Semiconductor - Net - 12.4.0.7\tb7e19d42-55a0-4c3b-8f61-0a9d8e7c6b5a\t\t1", all);
    }

    [Fact]
    public void InstallSelectionRepairsAFailedWindowsUpdateAndRetriesOnce()
    {
        var box = new Sandbox("install-selection");
        // Picks the Contoso Notes app and every Windows and driver update, so the failing Windows
        // update is part of the run.
        string selection = Selection(box, item => item.Id == "Contoso.Notes" || item.Kind != "App");
        // The regex accepts any final outcome, so a failed run also ends the wait. The asserts
        // below then show what went wrong instead of a timeout.
        box.RunUntil(() => Regex.IsMatch(box.NewestLog("install-*.log"), "Update install (completed|needs attention|canceled)"), "the install outcome", "--install-selection", selection, "--auto-repair");

        string log = box.NewestLog("install-*.log");
        // The failed Windows update must be followed by DISM, then SFC, then a successful retry,
        // in that order.
        AssertInOrder(log, "Installed Contoso Notes.", "-> Failed, HRESULT 0x80073712", "Restoring the Windows component store (DISM)", "Checking Windows system files (SFC)", "Install result: Succeeded", "Update install completed");
        // Column 4 of every Windows update row turns 1, including the update that failed first.
        Assert.All(box.State("windows-updates.tsv"), row => Assert.Equal("1", row.Split('\t')[4]));
        Assert.Contains("Contoso Notes\tContoso.Notes\t4.10.0\t4.10.0\twinget", box.State("winget-packages.tsv"));
        Assert.False(File.Exists(selection), "The handed-over selection is deleted once read.");
    }

    [Fact]
    public void RepairWindowsUpdateRunsDismThenSfc()
    {
        var box = new Sandbox("repair");
        box.RunUntil(() => box.NewestLog("repair-*.log").Contains("Windows Update repair completed"), "the repair outcome", "--repair-windows-update");
        AssertInOrder(box.NewestLog("repair-*.log"), "Restoring the Windows component store (DISM)", "100.0%", "DISM.exe finished with exit code 0.", "Verification 100% complete.", "sfc.exe finished with exit code 0.", "DISM completed; SFC completed.");
        Assert.True(File.Exists(Path.Combine(box.StandIns, "component-store-repaired")));
    }

    [Fact]
    public void OneClickRunsTheHandedOverPlanInTheDashboard()
    {
        var box = new Sandbox("one-click");
        string selection = Selection(box, item => item.Kind == "App");
        string care = CareOptionsStore.Write(new CareOptions { CreateRestorePoint = true, CleanUserTemp = true });
        string oldTemp = Sandbox.OldFile(box.Temp, "old.tmp", 3), newTemp = Sandbox.OldFile(box.Temp, "new.tmp", 0);
        string activity = Path.Combine(box.AppData, "activity.json");
        // --repair-first puts DISM and SFC ahead of the installs, which the order check below
        // confirms.
        box.RunUntil(() => File.Exists(activity) && Regex.IsMatch(File.ReadAllText(activity), "PC Care (completed|needs attention|canceled)"), "the PC Care outcome", "--one-click", "--selection", selection, "--care-options", care, "--repair-first");

        Assert.Contains("PC Care completed", File.ReadAllText(activity));
        // The expected order is repair, then app installs, then the care tasks, then the saved
        // report.
        AssertInOrder(box.NewestLog("dashboard-*.log"), "Restoring the Windows component store (DISM)", "sfc.exe finished", "Installed Contoso Notes.", "Installed Northwind Sync Client.", "Creating a restore point", "Cleaning user temp files", "Report saved: ");
        // Contoso and Northwind move to their available versions, while Fabrikam, absent from the
        // selection, stays at 2.0.3.
        Assert.Equal(new[] { "Contoso Notes\tContoso.Notes\t4.10.0\t4.10.0\twinget", "Fabrikam Photo Viewer\tFabrikam.PhotoViewer\t2.0.3\t2.0.3\twinget", "Northwind Sync Client\tNorthwind.SyncClient\t1.12.2\t1.12.2\tmsstore" }, box.State("winget-packages.tsv"));
        Assert.StartsWith("Lorletor Care ", Assert.Single(box.State("restore-points.txt")));
        Assert.False(File.Exists(oldTemp));
        // Only the 3-day-old temp file is cleaned; the fresh one is kept.
        Assert.True(File.Exists(newTemp));
    }

    [Fact]
    public void HandedOverFilesThatSelectNothingAreRefused()
    {
        var box = new Sandbox("refused").Enter();
        string empty = Path.Combine(Paths.DataDirectory, "selection-empty.txt");
        File.WriteAllText(empty, "");
        // Care options with no task on, written the way the care mode reads them.
        string none = CareOptionsStore.Write(CareOptions.None());

        // Each shows its error and exits once it is answered: 2 for no file, 1 for a file that
        // selects nothing, which then stays where it was.
        Assert.Equal(2, box.RunAnswering("--install-selection"));
        Assert.Equal(1, box.RunAnswering("--install-selection", empty));
        Assert.Equal(1, box.RunAnswering("--lorletor-care", "--care-options", none));
        Assert.True(File.Exists(empty) && File.Exists(none));
        // An empty string means no install log exists, so neither refused run got as far as
        // installing.
        Assert.Equal("", box.NewestLog("install-*.log"));
    }

    [Fact]
    public void SelfTestPasses()
    {
        var box = new Sandbox("self-test");
        Assert.Equal(0, box.Run("--self-test"));
        string[] lines = File.ReadAllLines(Path.Combine(box.Logs, "smart-updater-self-test.txt"));
        Assert.Contains("Windows Update callback binding self-test passed.", lines);
        Assert.Equal("PASS", lines.Last());
    }

    [Fact]
    public void UiTestRunsUntilMonosScrollBarLayout()
    {
        var box = new Sandbox("ui-test");
        // The exit code is kept before the log is read, because the mode exits with 1 when a check
        // fails.
        int exitCode = box.Run("--ui-test");
        string[] lines = File.ReadAllLines(Path.Combine(box.Logs, "shell-ui-tests.txt"));
        Assert.StartsWith("Runtime DPI: 96;", lines[0]);
        Assert.Contains("PASS: Start plan contains only selected update rows", lines);
        // Mono's ClientSize keeps the width under a visible vertical scroll bar, so the task rows
        // reach under it and the first check of that fails there; the checks after it ran in
        // DashboardTests.UiTestChecksPastMonosLayoutStopPass.
        Assert.Equal(1, exitCode);
        // Exactly one check may fail, and it must be the scroll-bar one.
        Assert.StartsWith("FAIL: System.InvalidOperationException: Task list never needs horizontal scrolling", lines.Single(line => line.StartsWith("FAIL:")));
    }

    [Fact]
    public void SelfUpdateHelperModesRefuseOutsideTheirSetup()
    {
        var box = new Sandbox("self-update-helpers");
        // Running as root counts as elevated, which the helper refuses before anything else.
        Assert.Equal(1, box.Run("--apply-self-update", "app.exe", "1", "0"));
        Assert.EndsWith("Self-updates cannot run elevated.", File.ReadAllText(Path.Combine(box.Logs, "self-update.log")).Trim());
        Assert.Equal(9, box.Run("--self-update-roundtrip-fixture", "release.json", "app.exe"));
    }

    [Fact]
    public void SelfUpdateTestStopsAtMonosMissingEcdsa()
    {
        var box = new Sandbox("self-update-test");
        Assert.Equal(1, box.Run("--self-update-test"));
        string[] lines = File.ReadAllLines(Path.Combine(box.Logs, "self-update-tests.txt"));
        // The first line is the failure, and the next holds the ECDsa.Create frame that threw it.
        Assert.Equal("FAIL: System.NotImplementedException: The method or operation is not implemented.", lines[0]);
        Assert.Contains("System.Security.Cryptography.ECDsa.Create", lines[1]);
    }
}
