using System.Runtime.InteropServices;

namespace SmartUpdater;

/// <summary>
/// COM callback for the installation progress notification.
/// </summary>
[ComImport]
[Guid("E01402D5-F8DA-43BA-A012-38894BD048F1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInstallationProgressChangedCallback
{
    /// <summary>
    /// Called through COM with the job and its argument objects while an installation runs.
    /// </summary>
    void Invoke(
        [MarshalAs(UnmanagedType.Interface)] object installationJob,
        [MarshalAs(UnmanagedType.Interface)] object callbackArgs);
}
