using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace belmetro.server.Desktop.Linux;

// Locks this user's headless graphical sessions through systemd-logind: the sessions of this user on
// no seat whose type is Wayland or X11 and whose class is 'user'.
[SupportedOSPlatform("linux")]
public static class HeadlessSessions
{
    private const string Login = "org.freedesktop.login1";

    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint getuid();

    // Locks this user's headless sessions that are not already locked, trying again every 5 seconds
    // until all are locked (up to 12 tries). Returns how many sessions are locked.
    public static async Task<int> LockAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Up to 12 tries, 5 seconds apart, give sessions that are still starting about a minute to
        // show up locked.
        for (var attempt = 0; attempt < 12 && !cancellationToken.IsCancellationRequested; attempt++)
        {
            try
            {
                var (count, locked) = LockOnce();
                // No sessions at all, or all of them already locked, ends the retries; otherwise
                // the locks just requested are checked on the next try.
                if (count == 0 || locked == count)
                {
                    if (locked > 0) Console.Error.WriteLine($"Locked {locked} headless session(s).");
                    return locked;
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or DBusException or TimeoutException or InvalidCastException)
            {
                // A D-Bus or parse failure is not retried: it would fail the same way again.
                Console.Error.WriteLine("Cannot lock the headless session: " + ex.Message);
                return 0;
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
        Console.Error.WriteLine("The headless session did not lock.");
        return 0;
    }

    private static (int Sessions, int Locked) LockOnce()
    {
        using var bus = DBusConnection.System();
        var count = 0;
        var locked = 0;
        foreach (var (id, alreadyLocked) in Sessions(bus))
        {
            count++;
            // Sessions already locked are counted, not locked again; the Lock calls made here are
            // only confirmed by LockedHint on a later try.
            if (alreadyLocked) { locked++; continue; }
            bus.Call(Login, id, $"{Login}.Session", "Lock", "", System.Array.Empty<object>());
        }
        return (count, locked);
    }

    // Whether any of this user's headless sessions is still unlocked.
    public static bool AnyUnlocked()
    {
        using var bus = DBusConnection.System();
        foreach (var (_, locked) in Sessions(bus))
        {
            if (!locked) return true;
        }
        return false;
    }

    // This user's headless graphical sessions, as (Id, LockedHint) pairs.
    private static System.Collections.Generic.List<(string Id, bool Locked)> Sessions(DBusConnection bus)
    {
        var user = getuid();
        var sessions = (List<object>)bus.Call(Login, "/org/freedesktop/login1", $"{Login}.Manager", "ListSessions", "", System.Array.Empty<object>())[0];
        var result = new System.Collections.Generic.List<(string, bool)>();
        foreach (object[] row in sessions)
        {
            // Row fields are ListSessions' (id, uid, user, seat, path); an empty seat is what
            // makes a session headless.
            if ((uint)row[1] != user || (string)row[3] != "") continue; // another user's, or one on a seat
            var session = (string)row[4];
            var type = (string)bus.GetProperty(Login, session, $"{Login}.Session", "Type");
            var @class = (string)bus.GetProperty(Login, session, $"{Login}.Session", "Class");
            // Only graphical user sessions; greeter and other classes, and tty sessions, are left
            // alone.
            if (type != "wayland" && type != "x11" || @class != "user") continue;
            result.Add((session, (bool)bus.GetProperty(Login, session, $"{Login}.Session", "LockedHint")));
        }
        return result;
    }
}
