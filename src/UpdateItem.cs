namespace SmartUpdater;

/// <summary>
/// One update offered by a scan: an app from winget, or a Windows or driver update from the
/// Windows Update Agent. Key matches a selection at install time; IgnoreKey names this exact
/// version for the ignore list.
/// </summary>
internal sealed class UpdateItem
{
    /// <summary>"App", "Windows" or "Driver".</summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string AvailableVersion { get; set; } = "";
    public string Source { get; set; } = "";
    public string Key { get; set; } = "";
    public string IgnoreKey { get; set; } = "";
    public bool Selected { get; set; }
}
