/*
 * Runs Lorletor Care in process inside a sandbox and checks its results. It plants dated files in
 * the temp, browser-profile and trash folders, then opens the care window with five tasks on. It
 * changes the task choice through the options dialog, then checks which files went, the restore
 * point, the written report and the totals label. A timer answers the dialog, because the test can
 * only reach the dialog after the choose button has opened it.
 */
namespace SmartUpdater.Tests;

public class LorletorCareTests
{
    [Fact]
    public void CareRunsTheTasksChosenInTheDialogAndReportsTheirTotals()
    {
        var box = new Sandbox("care").Enter();
        // The 3-day-old temp file must go and the fresh one must stay, so user temp cleanup goes
        // by file age.
        string oldTemp = Sandbox.OldFile(box.Temp, "old.tmp", 3), newTemp = Sandbox.OldFile(box.Temp, "new.tmp", 0);
        // This folder lies outside the sandbox, so a fresh GUID keeps the file name unique between
        // runs.
        string oldWindowsTemp = Sandbox.OldFile(Path.Combine(Environment.CurrentDirectory, "Temp"), "care-" + Guid.NewGuid().ToString("N") + ".tmp", 2);
        string profile = Path.Combine(box.Data, "Google", "Chrome", "User Data", "Default");
        string cache = Sandbox.OldFile(Path.Combine(profile, "Cache"), "data_1", 0), cookies = Sandbox.OldFile(Path.Combine(profile, "Network"), "Cookies", 0);
        string trashed = Sandbox.OldFile(Path.Combine(box.Data, "Trash", "files"), "thrown-away.txt", 0);
        using var care = new LorletorCareForm(new CareOptions { CreateRestorePoint = true, CleanUserTemp = true, CleanWindowsTemp = true, CleanBrowserCache = true, EmptyRecycleBin = true });
        care.Show();

        // "Choose tasks..." opens the dialog on the current tasks; its Start Care runs the chosen ones.
        bool[] offered = [];
        var answer = new System.Windows.Forms.Timer { Interval = 200 };
        answer.Tick += (_, _) =>
        {
            // Ticks until the dialog is open, then stops at once so the answer is given only one
            // time.
            CareOptionsForm? dialog = Application.OpenForms.OfType<CareOptionsForm>().FirstOrDefault();
            if (dialog is null) return;
            answer.Stop();
            // Records what the dialog offered: restore point on, as passed to the form, and
            // cookies off, since the options never named them.
            offered = [Sandbox.Field<ToggleSwitch>(dialog, "restoreToggle").Checked, Sandbox.Field<ToggleSwitch>(dialog, "browserCookiesToggle").Checked];
            Sandbox.Field<ToggleSwitch>(dialog, "browserCookiesToggle").Checked = true;
            Sandbox.Field<Button>(dialog, "startButton").PerformClick();
        };
        answer.Start();
        Sandbox.Field<Button>(care, "chooseButton").PerformClick();
        Sandbox.Wait(() => care.IsFinished, "Lorletor Care");

        Assert.Equal(new[] { true, false }, offered);
        Assert.Equal(new[] { false, false, false, false, false }, new[] { oldTemp, oldWindowsTemp, cache, cookies, trashed }.Select(File.Exists));
        Assert.True(File.Exists(newTemp));
        Assert.StartsWith("Lorletor Care ", Assert.Single(box.State("restore-points.txt")));
        string report = Directory.GetFiles(box.Logs, "lorletor-care-2*.txt").Single();
        string[] lines = File.ReadAllLines(report);
        Assert.Contains("Selected tasks: restore point, user temp, Windows temp, browser cache, browser cookies, Recycle Bin", lines);
        // Four files of 2048 bytes are counted (old user temp, old Windows temp, cache, cookies),
        // giving 8192 bytes, shown as 8.00 KB below. The trashed file leaves with the Recycle Bin
        // and is not in this count.
        Assert.Contains("Files deleted: 4", lines);
        Assert.Contains("Restore point created: True", lines);
        Assert.Contains("Recycle Bin cleanup requested: True", lines);
        string totals = Sandbox.Field<Label>(care, "DetailLabel").Text;
        Assert.Contains("Freed 8.00 KB, 4 file(s) deleted", totals);
        Assert.Contains("Restore point: created. Recycle Bin: emptied.", totals);
        Assert.EndsWith("Report: " + report, totals);
    }
}
