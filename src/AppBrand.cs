namespace SmartUpdater;

/// <summary>
/// Product identity for the end-user application.
/// Keep brand strings here rather than scattering display names/IDs through the codebase.
/// </summary>
internal static class AppBrand
{
    /// <summary>Name of Lorletor's PC Care Suite shown to users.</summary>
    public const string Name = "Lorletor's PC Care Suite";

    /// <summary>Short name for tight UI space and logging.</summary>
    public const string ShortName = "Lorletor";

    /// <summary>ProgramData folder name — stable across versions so upgrades keep state.</summary>
    public const string DataFolderName = "IxlaNo";
}
