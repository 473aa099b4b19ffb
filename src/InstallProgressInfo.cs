namespace SmartUpdater;

/// <summary>
/// One progress report from an install or care run. A PercentComplete of -1 means the progress
/// of the current step is unknown.
/// </summary>
internal sealed class InstallProgressInfo
{
    public InstallProgressInfo(int totalItems, int completedItems, string currentAction, int percentComplete, string? stageKey)
    {
        TotalItems = totalItems;
        CompletedItems = completedItems;
        CurrentAction = currentAction ?? "";
        PercentComplete = percentComplete;
        StageKey = stageKey;
    }

    public int TotalItems { get; }
    public int CompletedItems { get; }
    public string CurrentAction { get; }
    public int PercentComplete { get; }
    public string? StageKey { get; }
}
