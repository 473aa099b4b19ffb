using System.Text.Json;

namespace SmartUpdater.Tests;

/// <summary>
/// The dashboard in this process, driven through its own controls and handlers, against the
/// stand-ins.
/// </summary>
public class DashboardTests
{
    /// <summary>
    /// The wait needs both flags, so it ends only once a check has completed and no other check is
    /// running.
    /// </summary>
    private static MainForm OpenDashboard()
    {
        var shell = new MainForm();
        shell.Show();
        Sandbox.Wait(() => Sandbox.Field<bool>(shell, "scanComplete") && !Sandbox.Field<bool>(shell, "scanBusy"), "the update check");
        return shell;
    }

    /// <summary>
    /// Each grid row's Tag holds its UpdateItem, and the ids come back in display order, so any
    /// sequence assertion also checks the grid's row order.
    /// </summary>
    private static List<string> Rows(MainForm shell) =>
        Sandbox.Field<DataGridView>(shell, "grid").Rows.Cast<DataGridViewRow>().Select(row => ((UpdateItem)row.Tag).Id).ToList();

    private static DashboardActionCard Card(MainForm shell, string name) => Sandbox.Field<DashboardActionCard>(shell, name);

    /// <summary>
    /// Only scanBusy is awaited, because scanComplete is already true from the first check and
    /// would not show that this new check has finished.
    /// </summary>
    private static void CheckAgain(MainForm shell, Action start)
    {
        start();
        Sandbox.Wait(() => !Sandbox.Field<bool>(shell, "scanBusy"), "the update check");
    }

    [Fact]
    public void CheckForUpdatesFillsTheGridThatFiltersAndIgnoredVersionsNarrow()
    {
        var box = new Sandbox("dashboard-scan").Enter();
        using MainForm shell = OpenDashboard();
        // The five rows include the two app updates that the winget log line reports.
        Assert.Equal(5, Rows(shell).Count);
        Sandbox.Call(shell, "ShowPage", "History");
        Assert.Contains("winget found 2 app update(s).", Sandbox.Field<LorletorLogBox>(shell, "logBox").Text);

        Card(shell, "appsCard").Checked = false;
        Card(shell, "driversCard").Checked = false;
        // With the apps and drivers cards unticked, only these two Windows update ids are left, in
        // this order.
        Assert.Equal(new[] { "3f6a2c1e-8b4d-4e2a-9c7f-1d2e3a4b5c6d", "9c0d4e5f-a1b2-4c3d-8e9f-7a6b5c4d3e2f" }, Rows(shell));
        Card(shell, "appsCard").Checked = true;
        Card(shell, "driversCard").Checked = true;
        Assert.Equal(5, Rows(shell).Count);

        // Right-click "Ignore this version" hides it, also from the next check.
        Sandbox.SetField(shell, "contextMenuItem", Sandbox.Field<DataGridView>(shell, "grid").Rows.Cast<DataGridViewRow>().Select(row => (UpdateItem)row.Tag).Single(item => item.Id == "Contoso.Notes"));
        Sandbox.Call(shell, "IgnoreVersionMenuItemClick", null, EventArgs.Empty);
        Assert.DoesNotContain("Contoso.Notes", Rows(shell));
        // An ignored entry is stored as kind, id and available version joined by bars, so it only
        // hides that exact version.
        Assert.Equal(new[] { "App|Contoso.Notes|4.10.0" }, File.ReadAllLines(Path.Combine(box.AppData, "ignored-versions.txt")));
        CheckAgain(shell, () => Sandbox.Field<Button>(shell, "scanButton").PerformClick());
        Assert.Equal(4, Rows(shell).Count);

        // A newer version shows again, and "Show ignored versions again" brings back the old one.
        File.WriteAllLines(Path.Combine(box.StandIns, "winget-packages.tsv"), box.State("winget-packages.tsv").Select(row => row.Replace("4.2.1\t4.10.0", "4.2.1\t4.11.0")));
        CheckAgain(shell, () => Sandbox.Field<Button>(shell, "scanButton").PerformClick());
        Assert.Contains("Contoso.Notes", Rows(shell));
        File.WriteAllLines(Path.Combine(box.StandIns, "winget-packages.tsv"), box.State("winget-packages.tsv").Select(row => row.Replace("4.11.0", "4.10.0")));
        // The available version is first set back to 4.10.0, which the ignore entry would hide
        // again. The clear handler starts a new check, which is why CheckAgain waits for it, and
        // that check must show all five rows and delete the file.
        CheckAgain(shell, () => Sandbox.Call(shell, "ClearIgnoredVersionsMenuItemClick", null, EventArgs.Empty));
        Assert.Equal(5, Rows(shell).Count);
        Assert.False(File.Exists(Path.Combine(box.AppData, "ignored-versions.txt")));
    }

    [Fact]
    public void StartPcCareRunsTheTickedPlanInsideTheDashboard()
    {
        var box = new Sandbox("start-pc-care").Enter();
        string oldTemp = Sandbox.OldFile(box.Temp, "old.tmp", 3), newTemp = Sandbox.OldFile(box.Temp, "new.tmp", 0);
        using MainForm shell = OpenDashboard();
        // Only Contoso.Notes and one Windows update are ticked.
        foreach (DataGridViewRow row in Sandbox.Field<DataGridView>(shell, "grid").Rows)
            row.Cells["Update"].Value = ((UpdateItem)row.Tag).Id is "Contoso.Notes" or "3f6a2c1e-8b4d-4e2a-9c7f-1d2e3a4b5c6d";
        // Every option card except apps, windows and drivers is unticked, and then the user temp
        // cleanup is the only extra step turned back on.
        foreach (var option in Sandbox.Field<Dictionary<string, DashboardActionCard>>(shell, "options").Where(option => option.Key is not ("apps" or "windows" or "drivers"))) option.Value.Checked = false;
        Card(shell, "userTempCard").Checked = true;

        Sandbox.Field<Button>(shell, "allInOneButton").PerformClick();
        ProgressForm progress = Sandbox.Field<ProgressForm>(shell, "activeProgress");
        Sandbox.Wait(() => progress.IsFinished, "PC Care");

        Assert.Equal("PC Care completed", Sandbox.Field<Label>(shell, "pageTitle").Text);
        Assert.Contains("PC Care completed", File.ReadAllText(Path.Combine(box.AppData, "activity.json")));
        // The ticked app now shows 4.10.0 in that column, the version the grid offered, while the
        // other non-Fabrikam app stays at 1.9.
        Assert.Equal(new[] { "4.10.0", "1.9" }, box.State("winget-packages.tsv").Where(row => !row.Contains("Fabrikam")).Select(row => row.Split('\t')[2]));
        // Only the ticked Windows update has its Installed column set to 1, and the two unticked
        // ones stay at 0.
        Assert.Equal(new[] { "1", "0", "0" }, box.State("windows-updates.tsv").Select(row => row.Split('\t')[4]));
        // The temp cleanup must remove old.tmp but keep new.tmp.
        Assert.False(File.Exists(oldTemp));
        Assert.True(File.Exists(newTemp));

        // "Back to overview" closes the view and checks again.
        Sandbox.Field<Button>(progress, "CloseButton").PerformClick();
        Sandbox.Wait(() => Sandbox.Field<ProgressForm>(shell, "activeProgress") is null && !Sandbox.Field<bool>(shell, "scanBusy"), "the check after PC Care");
        // Three rows are left: the five from the first check minus the two updates that were
        // installed.
        Assert.Equal(3, Rows(shell).Count);
    }

    [Fact]
    public void PreferencesAndRecentActivitySurviveARestart()
    {
        var box = new Sandbox("preferences").Enter();
        using (MainForm first = OpenDashboard())
        {
            Card(first, "cookiesCard").Checked = true;
            Card(first, "driversCard").Checked = false;
            first.Close();
        }

        using MainForm second = OpenDashboard();
        Assert.True(Card(second, "cookiesCard").Checked);
        Assert.False(Card(second, "driversCard").Checked);
        // One "Update check completed" entry comes from each opening, so a count of two shows that
        // the activity list was saved and reloaded.
        Assert.Equal(2, Sandbox.Field<List<ActivityEntry>>(second, "activity").Count(entry => entry.Title == "Update check completed"));

        Sandbox.Call(second, "ShowPage", "Settings");
        Control settings = Sandbox.Field<Panel>(second, "pageContent").Controls[0];
        Assert.Equal("Update service is not configured for this build.", Sandbox.Field<Label>(second, "selfUpdateStatus").Text);
        Assert.False(settings.Controls.OfType<Button>().Single(button => button.Text == "Check Lorletor version").Enabled);
        settings.Controls.OfType<CheckBox>().Single(box => box.Text == "Automatically update Lorletor").Checked = false;
        // Restore safe defaults must turn cookies off and drivers back on, both in the cards and
        // in preferences.json. The auto-update box is unticked first, and self-update.json must
        // still record it as disabled afterwards.
        settings.Controls.OfType<Button>().Single(button => button.Text == "Restore safe defaults").PerformClick();

        Assert.False(Card(second, "cookiesCard").Checked);
        Assert.True(Card(second, "driversCard").Checked);
        var saved = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(Path.Combine(box.AppData, "preferences.json")))!;
        Assert.False(saved["cookies"]);
        Assert.True(saved["drivers"]);
        Assert.Contains("\"Enabled\":false", File.ReadAllText(Path.Combine(box.AppData, "self-update.json")));
    }

    [Fact]
    public void ResultPreviewShowsTheFailureLayout()
    {
        new Sandbox("preview").Enter();
        string title = "";
        // The timer checks the open shell every 300 ms. Once its PC Care view has finished, it
        // records the page title and closes the shell, which lets RunResultPreview return.
        var look = new System.Windows.Forms.Timer { Interval = 300 };
        look.Tick += (_, _) =>
        {
            MainForm? shell = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (shell is null || Sandbox.Field<ProgressForm>(shell, "activeProgress") is not { IsFinished: true }) return;
            look.Stop();
            title = Sandbox.Field<Label>(shell, "pageTitle").Text;
            shell.Close();
        };
        look.Start();
        Assert.Equal(0, MainForm.RunResultPreview());
        Assert.Equal("PC Care needs attention", title);
    }

    [Fact]
    public void UiTestChecksPastMonosLayoutStopPass()
    {
        new Sandbox("ui-checks").Enter();
        var passed = new List<string>();
        // Check asserts each condition and records its description, so the test can also confirm
        // that particular checks actually ran.
        void Check(bool condition, string description)
        {
            Assert.True(condition, description);
            passed.Add(description);
        }

        // The checks --ui-test runs after the shell's layout checks, which stop under Mono.
        Sandbox.Call(typeof(MainForm), "TestBrandAssets", (Action<bool, string>)Check);
        ProgressForm.TestProgressView(Check);
        Sandbox.Call(typeof(MainForm), "TestCompletionShell", (Action<bool, string>)Check);
        Sandbox.Call(typeof(MainForm), "TestUpdateOutcomes", (Action<bool, string>)Check);
        Assert.Contains("Window icon loads from the embedded Lorletor asset", passed);
        Assert.Contains("Shell reflects actual outcome: cancel", passed);
    }
}
