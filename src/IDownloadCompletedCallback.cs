using System.Runtime.InteropServices;

namespace SmartUpdater;

/// <summary>
/// COM callback for the download completion notification.
/// </summary>
[ComImport]
[Guid("77254866-9F5B-4C8E-B9E2-C77A8530D64B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDownloadCompletedCallback
{
    /// <summary>
    /// Called through COM with the job and its argument objects when a download finishes.
    /// </summary>
    void Invoke(
        [MarshalAs(UnmanagedType.Interface)] object downloadJob,
        [MarshalAs(UnmanagedType.Interface)] object callbackArgs);
}
