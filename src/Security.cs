/*
 * Checks whether the current Windows identity holds the built-in Administrators role; under UAC
 * this is true only when elevated.
 */
using System.Security.Principal;

namespace SmartUpdater;

internal static class Security
{
    public static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
