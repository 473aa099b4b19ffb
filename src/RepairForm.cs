namespace SmartUpdater;

/// <summary>
/// The exit codes of one Windows Update repair; -1 means the step did not run.
/// </summary>
internal sealed class RepairResult
{
    public int DismExitCode = -1;
    public int SfcExitCode = -1;

    public bool Succeeded => DismExitCode == 0 && SfcExitCode == 0;

    public string Describe()
    {
        return "DISM " + StepText(DismExitCode) + "; SFC " + StepText(SfcExitCode) + ".";
    }

    private static string StepText(int exitCode)
    {
        return exitCode == 0 ? "completed" : exitCode < 0 ? "did not run" : "failed with exit code " + exitCode;
    }
}

/// <summary>
/// The --repair-windows-update window: DISM restores the component store, then SFC checks the
/// system files. The repair starts as soon as the window opens.
/// </summary>
internal sealed class RepairForm : WorkForm
{
    public RepairForm() : base("Repair Windows Update", "DISM restores the Windows component store, then SFC checks the system files.")
    {
        KeepLogIn("repair-");
        Load += (_, _) => StartWork(cancel =>
        {
            try
            {
                RepairResult result = RunRepair(Log, ShowProgress, cancel);
                PostToUi(() => ShowOutcome(result.Succeeded ? "Windows Update repair completed" : "Windows Update repair needs attention", result.Describe()));
            }
            catch (OperationCanceledException)
            {
                PostToUi(() =>
                {
                    WasCanceled = true;
                    ShowOutcome("Windows Update repair canceled", "The log shows the steps that finished before the cancel.");
                });
            }
        });
    }

    /// <summary>
    /// DISM, then SFC, through CommandRunner. SFC runs even when DISM failed, since it still
    /// checks the system files. A cancel ends the run with OperationCanceledException.
    /// </summary>
    internal static RepairResult RunRepair(Action<string> log, Action<InstallProgressInfo> progress, OperationCancel cancel)
    {
        RepairResult result = new RepairResult();
        result.DismExitCode = RunStep("DISM.exe", "/Online /Cleanup-Image /RestoreHealth", "Restoring the Windows component store (DISM)", 0, log, progress, cancel);
        result.SfcExitCode = RunStep("sfc.exe", "/scannow", "Checking Windows system files (SFC)", 1, log, progress, cancel);
        log("Windows Update repair: " + result.Describe());
        return result;
    }

    /// <summary>
    /// Each of the two steps is half of the overall progress.
    /// </summary>
    private static int RunStep(string fileName, string arguments, string action, int index, Action<string> log, Action<InstallProgressInfo> progress, OperationCancel cancel)
    {
        cancel.ThrowIfRequested();
        log(action + "...");
        progress(new InstallProgressInfo(2, index, action, index * 50, "repair"));
        int lastPercent = -1;
        CommandResult result = CommandRunner.Run(fileName, arguments, delegate(string line)
        {
            log(line);
            int percent = RepairUtil.ParsePercent(line);
            if (percent >= 0 && percent != lastPercent)
            {
                lastPercent = percent;
                progress(new InstallProgressInfo(2, index, action + " - " + percent + "%", index * 50 + percent / 2, "repair"));
            }
        }, delegate(TimeSpan elapsed)
        {
            log(action + " is still running. Elapsed: " + TimeFormatter.Format(elapsed) + ".");
        }, cancel);
        if (result.Canceled)
        {
            throw new OperationCanceledException();
        }

        log(fileName + " finished with exit code " + result.ExitCode + ".");
        progress(new InstallProgressInfo(2, index + 1, action + " finished.", (index + 1) * 50, "repair"));
        return result.ExitCode;
    }
}
