/*
 * Carries a client's tunnel connections through the server. Handle answers a listing with the
 * tunnels and desktops the account may use, and starts an open that connects either to a
 * configured host over TCP or to the built-in desktop. It then registers a Connection under the
 * shared lock and pumps bytes both ways between the ForwardStream and the service stream. Data,
 * Ack and Close messages reach a registered stream only through the session that opened it. A
 * timer, the end of a session and Dispose each close connections through Connection.Close, which
 * runs once and removes the entry.
 */
using Microsoft.Extensions.Logging;
using belmetro.core.Common;
using belmetro.core.Server;
using belmetro.core.Utils;
using belmetro.server.Forwarding.CommunicationObjects;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using System.Diagnostics;
using System.Net.Sockets;

namespace belmetro.server.Forwarding;

/// <summary>
/// Forwards the connections opened through tunnels.
/// </summary>
public sealed class ForwardService : IDisposable
{
    /// <summary>The most connections one account may have open through tunnels at once.</summary>
    public const int MaxStreamsPerUser = 32;

    /// <summary>The most connections the server has open through tunnels at once.</summary>
    public const int MaxStreams = 512;

    private static readonly ILogger Log = CoreLog.For("Forwarding");

    /// <summary>
    /// Bounds only the TCP connect; opening the built-in desktop has no timeout here.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How often the open connections are checked against the settings, so that taking a
    /// capability or a service away closes what the account already has open rather than
    /// only refusing the next connection.
    /// </summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// These sources are called again for each listing, open and recheck rather than stored, so
    /// each one sees the current settings and accounts.
    /// </summary>
    private readonly Func<FileServerCoreConfiguration> _configuration;
    private readonly Func<string, IReadOnlyCollection<string>> _allowed;
    private readonly Func<string, TunnelKind, bool> _mayUseDesktop;
    private readonly Desktop.IBuiltInDesktop _builtIn;

    /// <summary>Checks the open connections against the settings every <see cref="RecheckInterval"/>.</summary>
    private readonly Timer _recheck;
    /// <summary>
    /// Keyed by stream id and guarded by _lock. Ids come from one counter shared by all sessions,
    /// so lookups also compare the session.
    /// </summary>
    private readonly Dictionary<uint, Connection> _connections = new();
    private readonly object _lock = new();
    /// <summary>
    /// Raised with Interlocked.Increment before use, so the first id handed out is 1.
    /// </summary>
    private uint _nextId;

    /// <summary>How the built-in desktop server is named in refusals and logs.</summary>
    private const string BuiltInHost = "the built-in desktop server";

    /// <summary>What a tunnel aimed at the local desktop server reports when the client is too old to carry it.</summary>
    public const string OldClientRefusal = "This client is too old for this server's desktop: update the BelmeTro client";

    /// <summary>Reads the settings and the accounts from disk unless given other sources.</summary>
    public ForwardService(
        Func<FileServerCoreConfiguration>? configuration = null,
        Func<string, IReadOnlyCollection<string>>? allowed = null,
        Func<string, TunnelKind, bool>? mayUseDesktop = null,
        Desktop.IBuiltInDesktop? builtInDesktop = null)
    {
        _builtIn = builtInDesktop ?? Desktop.DesktopSources.ForThisMachine();
        _configuration = configuration ?? FileServerCoreConfigurationController.LoadFileServerCoreConfiguration;
        // An unknown or disabled account gets an empty list, so it is offered no named tunnels and
        // may open none.
        _allowed = allowed
            ?? (user =>
            {
                var account = UserController.GetUser(user);
                return account is { IsEnabled: true } ? account.AllowedTunnels : [];
            });
        // Rdp needs CanUseRdp and Desktop needs CanUseVnc. Any other kind, or a missing or
        // disabled account, gets false.
        _mayUseDesktop = mayUseDesktop
            ?? ((user, kind) =>
            {
                var account = UserController.GetUser(user);
                return account is { IsEnabled: true } && kind switch
                {
                    TunnelKind.Rdp => account.CanUseRdp,
                    TunnelKind.Desktop => account.CanUseVnc,
                    _ => false,
                };
            });
        // First fires one interval after construction, then every interval, running Revalidate on
        // a thread-pool thread.
        _recheck = new Timer(_ => Revalidate(), null, RecheckInterval, RecheckInterval);
    }

    public int Count { get { lock (_lock) return _connections.Count; } }

    /// <summary>The account's tunnels among those the server offers.</summary>
    private List<TunnelDefinition>? TunnelsFor(FileServerCoreConfiguration configuration, string user)
    {
        // Matching ignores case and keeps the settings' order. For example, an account given
        // "files" gets a configured tunnel named "Files".
        var given = _allowed(user);
        return configuration.Tunnels.Where(t => given.Contains(t.Name, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Whether the server's own desktop of this kind is offered to this account.</summary>
    private bool DesktopOffered(FileServerCoreConfiguration configuration, string user, TunnelKind kind)
        => (kind == TunnelKind.Rdp ? configuration.RdpEnabled : kind == TunnelKind.Desktop && configuration.VncEnabled)
        && _mayUseDesktop(user, kind);

    /// <summary>Where a connection to the server's own desktop of this kind goes.</summary>
    private static TunnelDefinition DesktopTarget(FileServerCoreConfiguration configuration, TunnelKind kind)
        => kind == TunnelKind.Rdp
            ? new TunnelDefinition { Name = DesktopName(kind), Host = configuration.RdpTargetHost, Port = configuration.RdpTargetPort, Kind = kind }
            : new TunnelDefinition { Name = DesktopName(kind), Host = BuiltInHost, Port = 0, Kind = kind };

    /// <summary>
    /// Used as the tunnel name of desktop connections, so rechecks and logs can show them beside
    /// configured tunnels.
    /// </summary>
    private static string DesktopName(TunnelKind kind) => kind == TunnelKind.Rdp ? "(server desktop, RDP)" : "(server desktop)";

    public void Handle(Message msg, ServerSessionObject session, ServiceChannel channel)
    {
        // A command id outside these cases is ignored and gets no reply.
        switch ((ForwardCommands)msg.CommandId)
        {
            case ForwardCommands.List:
            {
                var request = Wire.Decode<ForwardListRequest>(msg);
                var configuration = _configuration();
                // Both desktop flags need the server setting and the account's right. The named
                // tunnels follow, without their host or port.
                var offer = new ForwardList
                {
                    Reference = request.Reference,
                    Rdp = DesktopOffered(configuration, session.Username, TunnelKind.Rdp),
                    Vnc = DesktopOffered(configuration, session.Username, TunnelKind.Desktop),
                };
                foreach (var t in TunnelsFor(configuration, session.Username))
                    offer.Tunnels.Add(new TunnelInfo { Name = t.Name, Kind = (int)t.Kind, Description = t.Description });
                // The reply carries the request's roundtrip id and Reference, so the client can
                // match it to its asking.
                channel.Send(Wire.Encode(offer), (uint)ForwardCommands.Listed, msg.ClientRoundtripId);
                break;
            }
            case ForwardCommands.Open:
                // Not awaited, so Handle returns while the connect is still pending. The result
                // reaches the client as Opened or Refused.
                _ = OpenAsync(Wire.Decode<ForwardOpen>(msg), msg.ClientRoundtripId, session, channel);
                break;
            case ForwardCommands.Data:
            {
                var d = Wire.Decode<ForwardData>(msg);
                // A stream that is unknown, or that belongs to another session, is passed over
                // silently. Missing data counts as an empty piece.
                Find(session, d.Stream)?.Stream.Received(d.Sequence, d.Data ?? []);
                break;
            }
            case ForwardCommands.Ack:
            {
                var a = Wire.Decode<ForwardAck>(msg);
                // Acknowledged keeps only the highest byte count, so a late or repeated Ack
                // changes nothing.
                Find(session, a.Stream)?.Stream.Acknowledged(a.Bytes);
                break;
            }
            case ForwardCommands.Close:
            {
                var c = Wire.Decode<ForwardClose>(msg);
                // A Close without a reason is recorded as closed by the client.
                Find(session, c.Stream)?.Stream.ClosedByOtherSide(c.Sequences, c.Reason ?? "closed by the client");
                break;
            }
        }
    }

    private Connection? Find(ServerSessionObject session, uint id)
    {
        // An id alone is not enough: a session cannot reach another session's stream by naming its
        // id.
        lock (_lock)
            return _connections.TryGetValue(id, out var c) && c.SessionId == session.SessionId ? c : null;
    }

    /// <summary>Connects the asked tunnel — or the server's own desktop server — to the asked service and carries the rest as the client asked.</summary>
    private async Task OpenAsync(ForwardOpen request, uint? roundtripId, ServerSessionObject session, ServiceChannel channel)
    {
        // The optional detail, such as an exception message, goes only to the log. The client sees
        // just the reason, together with its own Reference.
        void Refuse(string reason, string? logged = null)
        {
            // Any refusal is worth finding in the log when a client does not connect.
            Log.LogWarning("Tunnel {Tunnel} refused for {User} from {Address}: {Reason}",
                request.Tunnel, session.Username, session.RemoteAddress, logged == null ? reason : $"{reason} ({logged})");
            channel.Send(Wire.Encode(new ForwardRefused { Reference = request.Reference, Reason = reason }),
                (uint)ForwardCommands.Refused, roundtripId);
        }

        var configuration = _configuration();
        TunnelDefinition? tunnel;
        // The prefix test is ordinal and case-sensitive. Any other name is looked up among the
        // configured tunnels.
        var desktop = request.Tunnel.StartsWith(Desktop.DesktopSources.BuiltInTunnelPrefix, StringComparison.Ordinal);
        if (desktop)
        {
            // The server's own screen rather than another computer's: the prefix names which kind asked, and the settings say what the asked one offers.
            var kind = request.Tunnel[Desktop.DesktopSources.BuiltInTunnelPrefix.Length..] == TunnelKind.Rdp.ToString() ? TunnelKind.Rdp : TunnelKind.Desktop;
            // Only a suffix equal to TunnelKind.Rdp's name picks Rdp; any other suffix is treated
            // as Desktop. The open is refused unless that kind is offered now.
            tunnel = DesktopOffered(configuration, session.Username, kind) ? DesktopTarget(configuration, kind) : null;
            if (tunnel == null)
            {
                Refuse($"The server's remote desktop ({kind}) is not given to this account");
                return;
            }
        }
        else
        {
            var mayUse = TunnelsFor(configuration, session.Username);
            // The name is compared without case, and the first match wins if the settings repeat a
            // name.
            tunnel = mayUse?.FirstOrDefault(t => string.Equals(t.Name, request.Tunnel, StringComparison.OrdinalIgnoreCase));
            if (tunnel == null)
            {
                Refuse($"The tunnel {request.Tunnel} is not given to this account");
                return;
            }
        }

        // target is set only on the TCP path. owner is what closing disposes: the TcpClient, or
        // the built-in stream itself.
        TcpClient target;
        System.IO.Stream service;
        IDisposable owner;
        // An Rdp desktop is not built in. It connects over TCP to RdpTargetHost and RdpTargetPort
        // like a named tunnel.
        if (desktop && tunnel.Kind == TunnelKind.Desktop)
        {
            // The built-in desktop gives a stream to itself at once, or says why it cannot.
            string? why;
            System.IO.Stream? built;
            // Open may throw, or return null with why set. Both end as a refusal.
            try { built = _builtIn.Open(out why); }
            catch (Exception ex)
            {
                Refuse($"Could not reach {BuiltInHost}", ex.Message);
                return;
            }
            if (built == null)
            {
                Refuse($"Could not reach {BuiltInHost}: {why}");
                return;
            }
            // The same object is both the stream to pump and the thing to dispose on close.
            service = built;
            owner = built;
        }
        else
        {
            target = new TcpClient();
            owner = target;
            try
            {
                // When the 10 seconds pass, the cancelled connect surfaces as
                // OperationCanceledException, caught below.
                using var timeout = new CancellationTokenSource(ConnectTimeout);
                await target.ConnectAsync(tunnel.Host, tunnel.Port, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // No Connection owns the client yet, so it is disposed here before refusing.
                target.Dispose();
                Refuse($"Connecting to {tunnel.Host}:{tunnel.Port} did not answer in {ConnectTimeout.TotalSeconds:0} seconds");
                return;
            }
            catch (SocketException ex)
            {
                target.Dispose();
                Refuse($"Could not reach {tunnel.Host}:{tunnel.Port}", ex.Message);
                return;
            }
            // Other exceptions from the connect are not caught here. They end the unawaited task,
            // and no reply is sent.
            service = target.GetStream();
        }

        // Each frame this stream sends reuses the Open message's roundtrip id. The stream's own
        // pieces start at sequence 0.
        var stream = new ForwardStream(Interlocked.Increment(ref _nextId),
            d => channel.Send(Wire.Encode(d), (uint)ForwardCommands.Data, roundtripId),
            a => channel.Send(Wire.Encode(a), (uint)ForwardCommands.Ack, roundtripId),
            c => channel.Send(Wire.Encode(c), (uint)ForwardCommands.Close, roundtripId));
        var connection = new Connection(this, stream, service, owner, session, tunnel, desktop);
        // The limit is checked and the entry added under one lock, so two opens at once cannot
        // both slip past it. Example: a 33rd connection for one account, or a 513th overall, is
        // refused.
        lock (_lock)
        {
            var onUser = _connections.Values.Count(c => string.Equals(c.Username, session.Username, StringComparison.OrdinalIgnoreCase));
            if (_connections.Count >= MaxStreams || onUser >= MaxStreamsPerUser)
            {
                // The service is released because the connection was never registered and nothing
                // else would dispose it.
                owner.Dispose();
                Refuse("The server has no room left for another connection through a tunnel");
                return;
            }
            _connections[stream.Id] = connection;
        }

        bool reported;
        // The client's open carries its piece zero as the preamble. Received returns false if that
        // piece is over Piece bytes or the stream was already closed here.
        lock (_lock) reported = stream.Received(0, request.Preamble ?? []);
        if (!reported)
        {
            // Only the registration is removed here. The client gets no Opened.
            Ended(connection);
            return;
        }
        // From here, the stream ending from either side closes the connection. A rejected preamble
        // above runs before this handler exists.
        stream.Ended += _ => connection.Close(stream.CloseReason ?? "the service closed the connection");
        // Opened is sent only once the connection is registered and the preamble accepted. It
        // gives the client the stream id for later Data, Ack and Close.
        channel.Send(Wire.Encode(new ForwardOpened { Stream = stream.Id, Reference = request.Reference }),
            (uint)ForwardCommands.Opened, roundtripId);
        // Desktop targets are logged without a port, since the built-in one has port 0.
        Log.LogInformation("Tunnel {Tunnel} to {Address} connected for {User} from {Remote}",
            tunnel.Name, desktop ? tunnel.Host : $"{tunnel.Host}:{tunnel.Port}", session.Username, session.RemoteAddress);
        connection.Start();
    }

    /// <summary>Closes a session's connections when the session ends.</summary>
    public void SessionEnded(string sessionId)
    {
        // The list is taken under the lock and closed outside it. Close sends, disposes, then
        // takes the lock again through Ended.
        List<Connection> ended;
        lock (_lock)
            ended = _connections.Values.Where(c => c.SessionId == sessionId).ToList();
        foreach (var c in ended)
            c.Close("the session ended");
    }

    /// <summary>Closes the connections that no longer may be open, checked against the settings just read from disk so a saved edit takes effect at once.</summary>
    public void Revalidate()
    {
        List<Connection> open;
        lock (_lock)
            open = [.. _connections.Values];
        // With nothing open, the settings are not read at all.
        if (open.Count == 0)
            return;
        FileServerCoreConfiguration configuration;
        // If the settings cannot be read, every connection stays open until a later tick reads
        // them.
        try { configuration = _configuration(); }
        catch (Exception ex) { Log.LogWarning(ex, "Tunnels: the settings could not be read to check the open connections"); return; }
        foreach (var connection in open)
        {
            // A desktop connection closes when its kind is no longer offered, or when its target
            // moved. Only the Rdp target can change, for example RdpTargetPort going from 3389 to
            // 3390.
            if (connection.Desktop)
            {
                var target = DesktopTarget(configuration, connection.Tunnel.Kind);
                if (!DesktopOffered(configuration, connection.Username, connection.Tunnel.Kind))
                    connection.Close("the server's remote desktop is no longer offered to this account");
                else if (!string.Equals(target.Host, connection.Tunnel.Host, StringComparison.OrdinalIgnoreCase) || target.Port != connection.Tunnel.Port)
                    connection.Close("the server's remote desktop settings changed");
            }
            else if (!(TunnelsFor(configuration, connection.Username) ?? []).Any(t => string.Equals(t.Name, connection.Tunnel.Name, StringComparison.OrdinalIgnoreCase)))
                connection.Close("the tunnel is no longer given to this account");
        }
    }

    public void Dispose()
    {
        // The timer stops first, so no recheck starts while connections are being closed.
        _recheck.Dispose();
        (_builtIn as IDisposable)?.Dispose();
        List<Connection> open;
        lock (_lock)
            open = [.. _connections.Values];
        foreach (var c in open)
            c.Close("the server is stopping");
    }

    /// <summary>
    /// Called by Connection.Close and by a rejected preamble; removing an id that is already gone
    /// does nothing.
    /// </summary>
    private void Ended(Connection connection)
    {
        lock (_lock)
            _connections.Remove(connection.Stream.Id);
    }

    /// <summary>One connection from a client through a tunnel to the service it reaches.</summary>
    private sealed class Connection
    {
        /// <summary>
        /// _owner is disposed on close, which also ends a pump blocked on the service. _age times
        /// the connection for the closing log, and _ended turns 1 on the first Close.
        /// </summary>
        private readonly ForwardService _service;
        private readonly System.IO.Stream _target;
        private readonly IDisposable _owner;
        private readonly System.Diagnostics.Stopwatch _age = System.Diagnostics.Stopwatch.StartNew();
        private int _ended;

        /// <summary>
        /// The session's id and name are copied, so later checks need only this object.
        /// </summary>
        public Connection(ForwardService service, ForwardStream stream, System.IO.Stream target, IDisposable owner,
            ServerSessionObject session, TunnelDefinition tunnel, bool desktop)
        {
            Desktop = desktop;
            _service = service;
            Stream = stream;
            _target = target;
            _owner = owner;
            SessionId = session.SessionId;
            Username = session.Username;
            Tunnel = tunnel;
        }

        public ForwardStream Stream { get; }
        public string SessionId { get; }
        public string Username { get; }
        public TunnelDefinition Tunnel { get; }
        public bool Desktop { get; }

        /// <summary>Carries the bytes both ways; the first direction to end closes the connection.</summary>
        public void Start()
        {
            // up copies what the service sends into the stream toward the client, and down copies
            // the client's bytes to the service.
            var up = Pump(_target, Stream);
            var down = Pump(Stream, _target);
            // Whichever pump finishes first triggers Finish. The other then stops on the disposed
            // owner or the closed stream.
            _ = Task.WhenAny(up, down).ContinueWith(_ => Finish(), TaskScheduler.Default);
        }

        private static async Task Pump(System.IO.Stream from, System.IO.Stream to)
        {
            // Sized to one message's worth, Piece bytes.
            var buffer = new byte[ForwardStream.Piece];
            // The listed exceptions are what a closed socket or stream throws, and they end the
            // pump like a zero read. Any other exception faults the task, which WhenAny still
            // counts as finished.
            try
            {
                int read;
                while ((read = await from.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                    await to.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or OperationCanceledException) { }
        }

        /// <summary>
        /// Prefers the reason the stream recorded, such as the client's close or a rejected piece.
        /// </summary>
        private void Finish() => Close(Stream.CloseReason ?? "the service closed the connection");

        public void Close(string reason)
        {
            // Close can be reached from a pump ending, the Ended event, a recheck, a session end
            // or Dispose. Only the first caller gets past here.
            if (Interlocked.Exchange(ref _ended, 1) != 0)
                return;
            // Stream.Close tells the client unless the stream was already closed, then raises
            // Ended. That calls back into this method, which returns at the flag above.
            Stream.Close(reason);
            _owner.Dispose();
            _service.Ended(this);
            // Duration prints as hh:mm:ss, so 75 seconds shows as 00:01:15. The bytes read from
            // the stream went to the service, and the bytes written to it came back.
            Log.LogInformation("Tunnel connection {Id} of {User} ({Tunnel}) closed after {Duration}: {Reason}; {Up} bytes to the service, {Down} back",
                Stream.Id, Username, Tunnel.Name, _age.Elapsed.ToString(@"hh\:mm\:ss"), reason, Stream.BytesReceived, Stream.BytesSent);
        }
    }
}
