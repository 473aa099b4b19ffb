/*
 * Shows a task window on top of WorkForm and runs the selected care tasks on its worker thread.
 * SetOptions keeps the labels and the Start button in step with the current options, and StartCare
 * passes a copy of them to LorletorCareRunner.Run along with the form's log, stage, progress and
 * cancel hooks. Every outcome is posted back to the UI thread. OnLogLine picks the report path out
 * of the log so that Totals can name it.
 */
namespace SmartUpdater;

/// <summary>
/// The --lorletor-care window: shows the selected tasks, runs them through LorletorCareRunner on
/// Start, and ends with the totals of the runner's report.
/// </summary>
internal sealed class LorletorCareForm : WorkForm
{
    private readonly Button startButton;
    private readonly Button chooseButton;
    private CareOptions options;
    private string reportPath = "";

    public LorletorCareForm(CareOptions options) : base("Lorletor Care", "Cleans only the tasks you selected and writes a report of what it did.")
    {
        KeepLogIn("lorletor-care-run-");
        startButton = AddAction("Start", Ui.StylePrimaryButton);
        startButton.Click += (_, _) => StartCare();
        chooseButton = AddAction("Choose tasks...", Ui.StyleWarmButton);
        chooseButton.Click += (_, _) => ChooseTasks();
        AcceptButton = startButton;
        // A null options argument falls back to the defaults, so the options field is set before
        // any task can start.
        SetOptions(options ?? CareOptions.Default());
    }

    private void SetOptions(CareOptions chosen)
    {
        options = chosen;
        StageLabel.Text = "Selected tasks: " + options.SummaryText();
        DetailLabel.Text = options.HasAnySelected() ? "Press Start to run them, or choose other tasks." : "Choose at least one task.";
        // Start stays disabled until at least one task is selected; StartCare checks this again.
        startButton.Enabled = options.HasAnySelected();
    }

    /// <summary>
    /// Opens "Choose Lorletor Care tasks" with the current options; its Start Care starts the run
    /// with the chosen ones.
    /// </summary>
    private void ChooseTasks()
    {
        using CareOptionsForm dialog = new CareOptionsForm(options);
        // If the dialog is cancelled, the current options are kept and nothing starts.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        SetOptions(dialog.Options);
        StartCare();
    }

    private void StartCare()
    {
        // This guard stops a second run when Start is pressed or a dialog is accepted while work
        // is running.
        if (IsRunning || !options.HasAnySelected()) return;
        startButton.Visible = false;
        chooseButton.Visible = false;
        // The worker reads this copy, not the options field that a later SetOptions could replace.
        CareOptions chosen = options.Clone();
        StartWork(cancel =>
        {
            try
            {
                MaintenanceSummary summary = LorletorCareRunner.Run(chosen, Log, ShowStage, ShowProgress, cancel);
                PostToUi(() =>
                {
                    // The report's path arrives with the log lines.
                    FlushLog();
                    // Totals runs as an argument before ShowOutcome does its own flush, so the
                    // explicit FlushLog above must come first or the report path would still be
                    // empty.
                    ShowOutcome("Lorletor Care completed", Totals(chosen, summary));
                });
            }
            catch (OperationCanceledException)
            {
                PostToUi(() =>
                {
                    // This is set before ShowOutcome so the window reports a cancel, not a
                    // failure.
                    WasCanceled = true;
                    ShowOutcome("Lorletor Care canceled", "Tasks that had finished keep their results.");
                });
            }
            catch (Exception ex)
            {
                PostToUi(() => ShowOutcome("Lorletor Care needs attention", ex.Message));
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread from FlushLog for each line. If no report line ever arrives,
    /// reportPath stays empty and the totals end with "Report: ".
    /// </summary>
    protected override void OnLogLine(string message)
    {
        // The runner names its report only in the log.
        if (message.StartsWith("Report saved: ", StringComparison.Ordinal)) reportPath = message.Substring("Report saved: ".Length);
    }

    private string Totals(CareOptions chosen, MaintenanceSummary summary)
    {
        // For example, if a restore point was requested but the summary says none was made, this
        // gives "not created".
        string restorePoint = !chosen.CreateRestorePoint ? "not requested" : summary.RestorePointCreated ? "created" : "not created";
        string recycleBin = !chosen.EmptyRecycleBin ? "not selected" : summary.RecycleBinEmptied ? "emptied" : "not emptied";
        return "Freed " + MaintenanceFormatter.FormatBytes(summary.BytesFreed) + ", " + summary.FilesDeleted + " file(s) deleted, " + summary.SkippedItems + " item(s) skipped."
            + Environment.NewLine + "Restore point: " + restorePoint + ". Recycle Bin: " + recycleBin + ". Adware review items: " + summary.AdwareReviewItems + "."
            + Environment.NewLine + "Report: " + reportPath;
    }
}
