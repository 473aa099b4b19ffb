namespace SmartUpdater.Tests;

/// <summary>The rules a ProgressForm run rests on, through its own window.</summary>
public class ProgressPlanTests
{
    private static (string Message, bool Success, List<string> Log) Run(ProgressForm view, Action<ProgressForm>? whileRunning = null)
    {
        var log = new List<string>();
        (string, bool) completed = ("", false);
        // Handlers go on before Show, so no log line or completion raised early is missed.
        view.LogReceived += log.Add;
        view.OperationCompleted += (message, success) => completed = (message, success);
        view.Show();
        whileRunning?.Invoke(view);
        Sandbox.Wait(() => view.IsFinished, "the run");
        view.Close();
        return (completed.Item1, completed.Item2, log);
    }

    [Fact]
    public void WithoutAutoRepairAFailedWindowsUpdateIsNotRepairedOrRetried()
    {
        var box = new Sandbox("no-auto-repair").Enter();
        List<UpdateItem> failing = UpdateScanner.ScanAll(_ => { }).FindAll(item => item.Id == "9c0d4e5f-a1b2-4c3d-8e9f-7a6b5c4d3e2f");
        var (message, success, log) = Run(new ProgressForm(failing, true, false));

        Assert.False(success);
        Assert.Contains("Windows Update failed: 2025-05 Servicing Stack Update", message);
        Assert.Contains("Windows Update repair is recommended before retrying.", message);
        Assert.DoesNotContain(log, line => line.Contains("DISM"));
        // Row 2 is that update; its column 4 stays 0, where a successful retry after repair sets
        // it to 1.
        Assert.Equal("0", box.State("windows-updates.tsv")[2].Split('\t')[4]);
    }

    [Fact]
    public void CancelEndsTheRunAsCanceledBeforeTheNextStep()
    {
        var box = new Sandbox("cancel").Enter();
        List<UpdateItem> apps = UpdateScanner.ScanAll(_ => { }).FindAll(item => item.Kind == "App");
        var view = new ProgressForm(apps, false, false, CareOptions.Default(), true, true);
        // Cancel is requested right after Show, while the first step, DISM, is still running.
        var (message, success, log) = Run(view, running => running.CancelFromShell());

        Assert.False(success);
        Assert.True(view.WasCanceled);
        Assert.StartsWith("PC Care was canceled.", message);
        Assert.Contains("Cancel requested. Stopping DISM.exe...", log);
        // The first app keeps version 4.2.1 and no care report is written, so no later step
        // started.
        Assert.Equal("4.2.1", box.State("winget-packages.tsv")[0].Split('\t')[2]);
        Assert.Equal("", box.NewestLog("lorletor-care-2*.txt"));
    }

    [Fact]
    public void TheSummaryNamesWhatFailedWasSkippedAndTheRestart()
    {
        // The 2 is the count of selected updates, which appears as "2 selected update(s)
        // installed".
        string Summary(ProgressForm.PlanOutcome outcome, out bool success) => ProgressForm.Summarize(outcome, 2, out success, out _);

        // 2048 freed bytes are shown as 2.00 KB, and RebootRequired adds the restart sentence.
        string done = Summary(new ProgressForm.PlanOutcome { UpdatesRan = true, RebootRequired = true, Care = new MaintenanceSummary { BytesFreed = 2048, FilesDeleted = 1 } }, out bool ok);
        Assert.True(ok);
        Assert.Equal("All selected tasks finished. 2 selected update(s) installed. Lorletor Care freed 2.00 KB (1 file(s) deleted). Restart your PC to finish installing updates.", done);

        Assert.StartsWith("1 update(s) were skipped", Summary(new ProgressForm.PlanOutcome { UpdatesRan = true, UpdatesOk = false, SkippedUpdates = 1 }, out ok));
        Assert.False(ok);
        // DISM exit code 87 alone marks the run as failed, even though SFC returned 0.
        Assert.StartsWith("Windows repair: DISM failed with exit code 87; SFC completed.", Summary(new ProgressForm.PlanOutcome { Repair = new RepairResult { DismExitCode = 87, SfcExitCode = 0 } }, out ok));
        Assert.False(ok);
        Assert.StartsWith("Windows Update failed again after the repair: Install result: Failed.", Summary(new ProgressForm.PlanOutcome { UpdatesRan = true, UpdatesOk = false, WindowsUpdateFailed = true, WindowsUpdateFailureSummary = "Install result: Failed.", Retried = true, RepairReason = "x" }, out ok));
        Assert.False(ok);
    }
}
