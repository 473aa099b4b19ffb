namespace SmartUpdater;

/// <summary>
/// Runs one plan: Windows repair first when asked, then the selected updates through Installer
/// (with one repair and retry of the Windows selections when Windows Update failed and auto-repair
/// is on), then the selected cleanup through LorletorCareRunner. It is its own window for
/// --install-selection, or hosted inside the dashboard.
/// </summary>
internal sealed class ProgressForm : WorkForm
{
    /// <summary>
    /// What a run did, gathered on the worker thread and summarized when it ends.
    /// </summary>
    internal sealed class PlanOutcome
    {
        public RepairResult? Repair;
        public bool UpdatesRan;
        public bool UpdatesOk = true;
        public bool AppFailed;
        public int SkippedUpdates;
        public bool WindowsUpdateFailed;
        public string WindowsUpdateFailureSummary = "";
        public bool Retried;
        public bool RebootRequired;
        public bool RestartRecommended;
        public string RepairReason = "";
        public MaintenanceSummary? Care;
        public string? Error;
        public bool Canceled;
    }

    private readonly List<UpdateItem> items;
    private readonly bool standalone;
    private readonly bool autoRepairOnFailure;
    private readonly CareOptions care;
    private readonly bool repairFirst;

    /// <summary>Every log line, as it is written.</summary>
    public event Action<string>? LogReceived;

    /// <summary>A plain-English summary, and whether everything succeeded.</summary>
    public event Action<string, bool>? OperationCompleted;

    /// <summary>
    /// The --install-selection window: those updates only, started when it opens.
    /// </summary>
    public ProgressForm(List<UpdateItem> items, bool standalone, bool autoRepairOnFailure)
        : this(items, standalone, autoRepairOnFailure, CareOptions.None(), false, true)
    {
    }

    /// <summary>
    /// With start false nothing runs; the preview and the UI checks build it so.
    /// </summary>
    public ProgressForm(List<UpdateItem> items, bool standalone, bool autoRepairOnFailure, CareOptions care, bool repairFirst, bool start)
        : base(standalone ? "Installing selected updates" : "PC Care", standalone ? "Lorletor installs the updates you chose. You can cancel at any time." : "Your selected tasks run here.")
    {
        this.items = items ?? new List<UpdateItem>();
        this.standalone = standalone;
        this.autoRepairOnFailure = autoRepairOnFailure;
        this.care = care ?? CareOptions.None();
        this.repairFirst = repairFirst;
        if (standalone)
        {
            KeepLogIn("install-");
        }
        else
        {
            // The dashboard shows its own heading above the hosted view.
            Hero.Visible = false;
            Root.RowStyles[0].Height = 0;
            CloseButton.Text = "Back to overview";
        }

        if (start)
        {
            Load += (_, _) => StartWork(RunPlan);
        }
    }

    /// <summary>
    /// The dashboard's close button asks the run to stop.
    /// </summary>
    public void CancelFromShell()
    {
        RequestCancel();
    }

    protected override void OnLogLine(string message)
    {
        LogReceived?.Invoke(message);
    }

    private void RunPlan(OperationCancel cancel)
    {
        PlanOutcome outcome = new PlanOutcome();
        try
        {
            Log("PC Care plan: " + (repairFirst ? "Windows repair, " : "") + items.Count + " update(s), cleanup: " + care.SummaryText() + ".");
            if (repairFirst)
            {
                outcome.Repair = RepairForm.RunRepair(Log, ShowProgress, cancel);
            }

            if (items.Count > 0)
            {
                Installer installer = new Installer(Log, ShowStage, ShowProgress, cancel);
                outcome.UpdatesRan = true;
                outcome.UpdatesOk = installer.Install(items);
                outcome.AppFailed = installer.AppFailed;
                outcome.SkippedUpdates = installer.SkippedUpdates;
                RecordWindowsResult(outcome, installer);
                if (installer.WindowsUpdateFailed && autoRepairOnFailure)
                {
                    Log("Windows Update failed. Repairing Windows Update, then trying the Windows selections once more.");
                    outcome.Repair = RepairForm.RunRepair(Log, ShowProgress, cancel);
                    outcome.Retried = true;
                    // App results of the first pass stand; the Windows result is the retry's.
                    // Selections that installed in the first pass are no longer offered, so the
                    // retry's skips are not counted again.
                    installer.Install(items.FindAll(item => item.Kind != "App"));
                    RecordWindowsResult(outcome, installer);
                    outcome.UpdatesOk = !outcome.AppFailed && outcome.SkippedUpdates == 0 && !installer.WindowsUpdateFailed;
                }
            }

            if (care.HasAnySelected())
            {
                outcome.Care = LorletorCareRunner.Run(care, Log, ShowStage, ShowProgress, cancel);
            }
        }
        catch (OperationCanceledException)
        {
            outcome.Canceled = true;
        }
        catch (Exception ex)
        {
            outcome.Error = ex.Message;
            Log("PC Care stopped: " + ex.Message);
        }

        PostToUi(() => Complete(outcome));
    }

    private static void RecordWindowsResult(PlanOutcome outcome, Installer installer)
    {
        outcome.WindowsUpdateFailed = installer.WindowsUpdateFailed;
        outcome.WindowsUpdateFailureSummary = installer.WindowsUpdateFailureSummary;
        outcome.RebootRequired |= installer.RebootRequired;
        outcome.RestartRecommended |= installer.RestartRecommended;
        if (installer.RepairRecommended) outcome.RepairReason = installer.RepairReason;
    }

    /// <summary>
    /// The one completion path, for a real run, the preview and the UI checks.
    /// </summary>
    private void Complete(PlanOutcome outcome)
    {
        WasCanceled = outcome.Canceled;
        string message = Summarize(outcome, items.Count, out bool success, out string details);
        string outcomeText = outcome.Canceled ? "canceled" : success ? "completed" : "needs attention";
        ShowOutcome((standalone ? "Update install " : "PC Care ") + outcomeText, details);
        OperationCompleted?.Invoke(message, success);
    }

    /// <summary>
    /// The plain-English summary of a run, whether everything succeeded, and the details shown
    /// in the view: what failed or was skipped, and the restart notice.
    /// </summary>
    internal static string Summarize(PlanOutcome outcome, int updateCount, out bool success, out string details)
    {
        List<string> problems = new List<string>();
        List<string> done = new List<string>();
        if (outcome.Repair is not null)
        {
            (outcome.Repair.Succeeded ? done : problems).Add("Windows repair: " + outcome.Repair.Describe());
        }
        if (outcome.AppFailed) problems.Add("Some app updates could not be installed.");
        if (outcome.SkippedUpdates > 0) problems.Add(outcome.SkippedUpdates + " update(s) were skipped because they no longer apply. Check for updates again.");
        if (outcome.WindowsUpdateFailed)
        {
            problems.Add("Windows Update failed" + (outcome.Retried ? " again after the repair" : "") + ": " + outcome.WindowsUpdateFailureSummary);
            if (outcome.RepairReason.Length > 0 && !outcome.Retried) problems.Add(outcome.RepairReason);
        }
        if (outcome.UpdatesRan && !outcome.UpdatesOk && problems.Count == 0) problems.Add("Some selected updates could not be installed.");
        if (outcome.UpdatesRan && outcome.UpdatesOk) done.Add(updateCount + " selected update(s) installed" + (outcome.Retried ? " after repairing Windows Update." : "."));
        if (outcome.Care is not null) done.Add("Lorletor Care freed " + MaintenanceFormatter.FormatBytes(outcome.Care.BytesFreed) + " (" + outcome.Care.FilesDeleted + " file(s) deleted).");
        if (outcome.Error is not null) problems.Add("PC Care stopped: " + outcome.Error);
        if (outcome.RebootRequired) done.Add("Restart your PC to finish installing updates.");
        else if (outcome.RestartRecommended) done.Add("A restart is recommended.");

        success = !outcome.Canceled && problems.Count == 0;
        details = string.Join(Environment.NewLine, problems.Concat(done));
        if (outcome.Canceled) return "PC Care was canceled. Steps that had finished keep their results." + (details.Length > 0 ? " " + details.Replace(Environment.NewLine, " ") : "");
        if (success) return "All selected tasks finished." + (done.Count > 0 ? " " + string.Join(" ", done) : "");
        return string.Join(" ", problems) + " Check the activity log for details.";
    }

    /// <summary>
    /// The finished-with-issues layout on sample text; nothing is run.
    /// </summary>
    public void ShowFailurePreview()
    {
        Log("Preview only: no updates, repair or cleanup were run.");
        Complete(SampleFailure());
    }

    private static PlanOutcome SampleFailure()
    {
        return new PlanOutcome
        {
            UpdatesRan = true,
            UpdatesOk = false,
            AppFailed = true,
            WindowsUpdateFailed = true,
            WindowsUpdateFailureSummary = "Example Windows Update failed during install with " + WindowsUpdateUtil.HResultToText(unchecked((int)0x80073712)),
            RestartRecommended = true,
            RepairReason = "Windows Update repair is recommended before retrying."
        };
    }

    /// <summary>
    /// Finishes through the same completion path as a real run and checks the view shows it.
    /// </summary>
    public void CompleteForTest(string result, Action<bool, string> check)
    {
        PlanOutcome outcome = result == "success" ? new PlanOutcome() : result == "cancel" ? new PlanOutcome { Canceled = true } : SampleFailure();
        Complete(outcome);
        string expected = result == "success" ? "completed" : result == "cancel" ? "canceled" : "needs attention";
        check(IsFinished && StageLabel.Text.EndsWith(expected, StringComparison.Ordinal) && CloseButton.Visible && !StopButton.Visible && WasCanceled == (result == "cancel"), "Progress view shows the outcome: " + result);
    }

    /// <summary>
    /// The UI check of the view itself: progress and stage text update, and the layout fits at the
    /// window's minimum size.
    /// </summary>
    public static void TestProgressView(Action<bool, string> check)
    {
        using ProgressForm view = new ProgressForm(new List<UpdateItem>(), true, false, CareOptions.None(), false, false);
        view.Show();
        view.Size = view.MinimumSize;
        Application.DoEvents();
        view.ShowProgress(new InstallProgressInfo(4, 1, "Installing app 2 of 4: Example App", 40, null));
        Application.DoEvents();
        check(view.StageLabel.Text == "Installing app 2 of 4: Example App" && view.PercentBar.Visible && view.PercentBar.Value == 40 && !view.BusyBar.Visible, "Progress view shows the stage and a known percentage");
        view.ShowProgress(new InstallProgressInfo(4, 2, "Downloading 1 Windows Update item(s).", -1, null));
        Application.DoEvents();
        check(view.BusyBar.Visible && view.BusyBar.Running && !view.PercentBar.Visible && view.DetailLabel.Text == "2 of 4 done", "Unknown progress shows the moving bar");
        Rectangle client = view.Root.ClientRectangle;
        check(view.Root.Controls.Cast<Control>().All(part => client.Contains(part.Bounds)) && view.LogBox.Height >= 60 && view.Actions.Controls.Cast<Control>().Where(button => button.Visible).All(button => view.Actions.ClientRectangle.Contains(button.Bounds)), "Progress view fits at its minimum size");
        view.Close();
    }
}
