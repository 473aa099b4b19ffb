/*
 * Empties the Recycle Bin for all drives through the shell function SHEmptyRecycleBin, with the
 * confirmation, progress window and sound turned off, and returns its result code.
 */
using System.Runtime.InteropServices;

namespace SmartUpdater;

internal static class RecycleBinUtil
{
    private const int SHERB_NOCONFIRMATION = 0x00000001;
    private const int SHERB_NOPROGRESSUI = 0x00000002;
    private const int SHERB_NOSOUND = 0x00000004;

    [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, int dwFlags);

    public static int Empty()
    {
        try
        {
            // Flags prevent UI/sound and silently skip prompts when possible.
            int flags = SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND;
            return SHEmptyRecycleBin(IntPtr.Zero, null, flags);
        }
        catch
        {
            // Returns -1 when the call itself threw, for example if the shell function could not
            // be loaded.
            return -1;
        }
    }
}
