using System.Runtime.InteropServices;

namespace SmartUpdater;

/// <summary>
/// COM callback for the installation completion notification.
/// </summary>
[ComImport]
[Guid("45F4F6F3-D602-4F98-9A8A-3EFA152AD2D3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInstallationCompletedCallback
{
    /// <summary>
    /// Called through COM with the job and its argument objects when an installation finishes.
    /// </summary>
    void Invoke(
        [MarshalAs(UnmanagedType.Interface)] object installationJob,
        [MarshalAs(UnmanagedType.Interface)] object callbackArgs);
}
