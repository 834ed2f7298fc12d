using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace belmetro.server.Desktop.Linux;

// Locks the session GDM opened for this user by automatic login, found through systemd-logind by its
// service ('gdm-autologin') and by having begun recently.
[SupportedOSPlatform("linux")]
public static class AutomaticLogin
{
    // How long after its start a 'gdm-autologin' session still counts as the automatic login to lock.
    public static readonly TimeSpan Recent = TimeSpan.FromMinutes(3);

    // Whether a session of this service, begun then, is the automatic login to lock now.
    public static bool ToLock(string service, DateTimeOffset begun, DateTimeOffset now)
        => service == "gdm-autologin" && now - begun < Recent && now >= begun - TimeSpan.FromMinutes(1);

    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();

    private const string Login = "org.freedesktop.login1";

    // Locks the automatic login session, trying again every 2 seconds (up to 12 tries) until it is
    // locked. 'false' when there is no such session or it cannot be locked; 'true' once it is locked.
    public static async Task<bool> LockAsync(System.Threading.CancellationToken cancellationToken)
    {
        // 12 tries, 2 seconds apart, give the automatic login about 24 seconds to report itself
        // locked.
        for (var attempt = 0; attempt < 12 && !cancellationToken.IsCancellationRequested; attempt++)
        {
            try
            {
                var result = LockOnce();
                // null means no matching session was found, and trying again would find none
                // either.
                if (result is null) return false; // not automatic login, for good
                if ((bool)result) { Console.Error.WriteLine("Locked this automatic login, as desktop-lock-at-login asks."); return true; }
            }
            catch (Exception ex) when (ex is IOException or SocketException or DBusException or TimeoutException or InvalidCastException)
            {
                Console.Error.WriteLine("Cannot lock this automatic login: " + ex.Message);
                return false;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
        Console.Error.WriteLine("This automatic login did not lock.");
        return false;
    }

    // null if this user has no automatic login session to lock; true if it is already locked; false
    // if a lock was just asked for, to be confirmed on the next try.
    private static bool? LockOnce()
    {
        using var bus = DBusConnection.System();
        var user = getuid();
        bool? result = null;
        var sessions = (List<object>)bus.Call(Login, "/org/freedesktop/login1", $"{Login}.Manager", "ListSessions", "", System.Array.Empty<object>())[0];
        foreach (object[] row in sessions)
        {
            if ((uint)row[1] != user) continue;
            var session = (string)row[4];
            var service = (string)bus.GetProperty(Login, session, $"{Login}.Session", "Service");
            // logind's Timestamp is in microseconds; dividing by 1000 gives milliseconds, for
            // example 1_700_000_000_000_000 gives 1_700_000_000_000.
            var began = DateTimeOffset.FromUnixTimeMilliseconds((long)((ulong)bus.GetProperty(Login, session, $"{Login}.Session", "Timestamp") / 1000UL));
            if (!ToLock(service, began, DateTimeOffset.UtcNow)) continue;
            // One locked match is enough to count the automatic login as locked.
            if ((bool)bus.GetProperty(Login, session, $"{Login}.Session", "LockedHint")) return true;
            bus.Call(Login, session, $"{Login}.Session", "Lock", "", System.Array.Empty<object>());
            result = false; // asked to lock; not yet seen locked
        }
        return result;
    }
}
