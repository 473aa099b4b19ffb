using System.Runtime.InteropServices;

namespace SmartUpdater;

/// <summary>
/// COM callback for the download progress notification.
/// </summary>
[ComImport]
[Guid("8C3F1CDD-6173-4591-AEBD-A56A53CA77C1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDownloadProgressChangedCallback
{
    /// <summary>
    /// Called through COM with the job and its argument objects while a download runs.
    /// </summary>
    void Invoke(
        [MarshalAs(UnmanagedType.Interface)] object downloadJob,
        [MarshalAs(UnmanagedType.Interface)] object callbackArgs);
}
