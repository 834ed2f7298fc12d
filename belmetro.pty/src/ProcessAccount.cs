using System.Runtime.InteropServices;
using System.Security.Principal;

namespace belmetro.pty;

/// <summary>
/// What the current process is, in the terms the current operating system uses.
/// </summary>
/// <remarks>
/// The two answers are both "is this the all-powerful account", but on different axes: a Unix
/// account either is effective root or it is not, while Windows grades privilege as SYSTEM
/// (above everything), Administrator (elevated) or a lesser user.
/// </remarks>
public static class ProcessAccount
{
    /// <summary>
    /// This is the effective id, not the real one, so a setuid-root process counts as privileged.
    /// The account name below comes from the real id.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEUid();

    /// <summary>Whether the process holds the operating system's top account.</summary>
    public static bool IsPrivileged()
    {
        if (OperatingSystem.IsWindows())
        {
            using WindowsIdentity? identity = WindowsIdentity.GetCurrent();
            // Under UAC a filtered token is not in the Administrator role, so an unelevated admin
            // answers false.
            return identity.IsSystem
                || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        return GetEUid() == 0;
    }

    /// <summary>The account the process runs as, in the platform's own form.</summary>
    public static string Name
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                using WindowsIdentity? identity = WindowsIdentity.GetCurrent();
                return identity.Name;
            }

            // On Unix the passwd entry for the real uid comes first. Environment.UserName is used
            // only when that lookup yields no name.
            return SystemShellHost.Instance.Account().UserName ?? Environment.UserName;
        }
    }
}
