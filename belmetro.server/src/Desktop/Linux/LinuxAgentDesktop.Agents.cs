using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace belmetro.server.Desktop.Linux;

// The half of LinuxAgentDesktop that talks with the agents: their handshake on the socket, a viewer's
// stream asked of the chosen one, following the screen as people log in and out, and logind's view of
// who is where.
public sealed partial class LinuxAgentDesktop
{
    private const string Login = "org.freedesktop.login1";

    /// <summary>A stream to the desktop of the agent chosen now, or null with why there is none.
    /// Right after an agent left (a logout, a switch of user) the wanted one gets a while to come.</summary>
    public Stream? Open(out string? why)
    {
        var agent = Chosen(out why);
        if (agent is null && DateTime.UtcNow - _lastLeft < SwitchGrace)
        {
            var deadline = DateTime.UtcNow + SwitchWait;
            while (agent is null && DateTime.UtcNow < deadline && !_stop.IsCancellationRequested)
            {
                Thread.Sleep(250);
                agent = Chosen(out why);
            }
        }
        if (agent is null) return null;

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var arrived = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock) _waiting[token] = (arrived, agent.Uid);
        try
        {
            lock (agent) DesktopAgentProtocol.WriteLineAsync(agent.Control, "OPEN " + token, _stop.Token).GetAwaiter().GetResult();
            // The agent dials back with the token, or says FAIL with its reason.
            if (!arrived.Task.Wait(StreamTimeout))
            {
                why = $"the desktop agent of {NameOf(agent.Uid)} did not answer";
                return null;
            }
            var stream = arrived.Task.Result;
            lock (_lock) agent.Viewers.Add(stream);
            why = null;
            return stream;
        }
        catch (AggregateException ex) when (ex.InnerException is IOException inner)
        {
            why = inner.Message;
            return null;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            why = $"the desktop agent of {NameOf(agent.Uid)} went away: {ex.Message}";
            return null;
        }
        finally
        {
            lock (_lock) _waiting.Remove(token);
        }
    }

    /// <summary>One connection to the socket: an agent's control connection, kept for as long as it
    /// lasts, or a stream it dialled back for a viewer.</summary>
    private async Task HandleAsync(Socket client)
    {
        var stream = new NetworkStream(client, ownsSocket: true);
        var kept = false;
        try
        {
            string? line;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                timeout.CancelAfter(StreamTimeout);
                line = await DesktopAgentProtocol.ReadLineAsync(stream, timeout.Token).ConfigureAwait(false);
            }
            var uid = PeerUid(client);
            var prefix = DesktopAgentProtocol.Hello + " ";
            if (line is null || !line.StartsWith(prefix, StringComparison.Ordinal) || uid is null)
            {
                Log.LogWarning("Desktop agent socket: a connection that is not a desktop agent of this version ({Line})", line);
                return;
            }

            var rest = line[prefix.Length..];
            if (rest.StartsWith("stream ", StringComparison.Ordinal))
            {
                var token = rest["stream ".Length..];
                TaskCompletionSource<Stream>? waiting = null;
                lock (_lock)
                    // Only the agent it was asked of may answer a token.
                    if (_waiting.TryGetValue(token, out var entry) && entry.Item2 == uid)
                    {
                        waiting = entry.Item1;
                        _waiting.Remove(token);
                    }
                if (waiting is null)
                {
                    await DesktopAgentProtocol.WriteLineAsync(stream, "NO", _stop.Token).ConfigureAwait(false);
                    return;
                }
                await DesktopAgentProtocol.WriteLineAsync(stream, "OK", _stop.Token).ConfigureAwait(false);
                kept = waiting.TrySetResult(stream);
                return;
            }
            if (!rest.StartsWith("control", StringComparison.Ordinal)) return;

            var agent = new Agent { Control = stream, Uid = uid.Value };
            kept = true;
            lock (agent)
            {
                DesktopAgentProtocol.WriteLineAsync(stream, "OK", _stop.Token).GetAwaiter().GetResult();
                // The automatic login this agent came up in is locked when the settings ask.
                if (_lockAtLogin()) DesktopAgentProtocol.WriteLineAsync(stream, "LOCK", _stop.Token).GetAwaiter().GetResult();
            }
            lock (_lock) _agents.Add(agent);
            Log.LogInformation("Desktop agent of {User} connected ({Machine})", NameOf(agent.Uid), rest.Length > 8 ? rest[8..] : "");
            try
            {
                while (await DesktopAgentProtocol.ReadLineAsync(stream, _stop.Token).ConfigureAwait(false) is { } said)
                {
                    // FAIL token reason: the agent cannot show its desktop to that viewer.
                    if (!said.StartsWith("FAIL ", StringComparison.Ordinal)) continue;
                    var parts = said.Split(' ', 3);
                    TaskCompletionSource<Stream>? failed = null;
                    lock (_lock)
                        if (parts.Length > 1 && _waiting.TryGetValue(parts[1], out var entry) && entry.Item2 == agent.Uid)
                            failed = entry.Item1;
                    failed?.TrySetException(new IOException(parts.Length > 2 ? parts[2] : "the desktop agent cannot show its desktop"));
                }
            }
            finally
            {
                lock (_lock)
                {
                    _agents.Remove(agent);
                    _lastLeft = DateTime.UtcNow;
                }
                Log.LogInformation("Desktop agent of {User} left", NameOf(agent.Uid));
                stream.Dispose();
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            if (!kept) stream.Dispose();
        }
    }

    /// <summary>Every two seconds: viewers watching an agent that is no longer the one at the screen
    /// are let go, and reconnect to the one that is.</summary>
    private void FollowTheScreen()
    {
        try
        {
            List<Agent> watched;
            lock (_lock)
            {
                foreach (var agent in _agents) agent.Viewers.RemoveAll(Closed);
                watched = _agents.Where(a => a.Viewers.Count > 0).ToList();
            }
            if (watched.Count == 0) return;
            // Nobody at the screen (a switch on its way) leaves what is shown as it is.
            if (Chosen(out _) is not { } chosen) return;
            foreach (var agent in watched)
            {
                if (ReferenceEquals(agent, chosen)) continue;
                List<Stream> viewers;
                lock (_lock)
                {
                    viewers = [.. agent.Viewers];
                    agent.Viewers.Clear();
                }
                Log.LogInformation("The screen now shows {User}'s desktop: {Count} viewer(s) of {Left} move over",
                    NameOf(chosen.Uid), viewers.Count, NameOf(agent.Uid));
                foreach (var viewer in viewers) viewer.Dispose();
            }
        }
        catch (Exception ex)
        {
            // A timer's callback has nowhere to throw to.
            Log.LogWarning(ex, "Following the screen failed");
        }
    }

    /// <summary>logind's graphical sessions by owner: at the screen (active on a seat), the login
    /// screen's (class greeter), or headless (no seat). Null when logind cannot be asked.</summary>
    public static IReadOnlyDictionary<uint, DesktopSessions>? LogindSessions()
    {
        try
        {
            using var bus = DBusConnection.System();
            var result = new Dictionary<uint, DesktopSessions>();
            foreach (object[] row in (List<object>)bus.Call(Login, "/org/freedesktop/login1", $"{Login}.Manager", "ListSessions", "")[0])
            {
                uint uid = (uint)row[1];
                string seat = (string)row[3], path = (string)row[4];
                var type = (string)bus.GetProperty(Login, path, $"{Login}.Session", "Type");
                if (type != "x11" && type != "wayland") continue;
                var greeter = (string)bus.GetProperty(Login, path, $"{Login}.Session", "Class") == "greeter";
                var active = (bool)bus.GetProperty(Login, path, $"{Login}.Session", "Active");
                var session = new DesktopSessions(seat.Length > 0 && active, greeter, seat.Length == 0);
                result[uid] = result.TryGetValue(uid, out var known)
                    ? new DesktopSessions(known.AtScreen || session.AtScreen, known.Greeter || session.Greeter, known.Headless || session.Headless)
                    : session;
            }
            return result;
        }
        catch (Exception ex) when (ex is DBusException or IOException or SocketException or TimeoutException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>Who is at the other end of a Unix socket, as the kernel says.</summary>
    private static uint? PeerUid(Socket socket)
    {
        var handle = (int)socket.SafeHandle.DangerousGetHandle();
        if (OperatingSystem.IsMacOS()) return getpeereid(handle, out var uid, out _) == 0 ? uid : null;
        // struct ucred: pid, uid, gid.
        var credentials = new int[3];
        var length = 12;
        return getsockopt(handle, 1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, credentials, ref length) == 0 ? (uint)credentials[1] : null;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int name, int[] value, ref int length);

    [DllImport("libc", SetLastError = true)]
    private static extern int getpeereid(int socket, out uint uid, out uint gid);
}
