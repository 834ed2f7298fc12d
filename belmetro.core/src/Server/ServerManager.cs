using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using belmetro.core.Common;
using belmetro.core.CommunicationObjects;
using belmetro.core.Utils;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Server
{
    /// <summary>
    /// Owns the listeners, the connections still in the handshake (orphans) and the live sessions.
    /// An orphan becomes a session connection only after a login or a join proof succeeds.
    /// </summary>
    public class ServerManager : IDisposable
    {
        private static readonly ILogger Log = CoreLog.For("ServerManager");

        public delegate void OrphanConnectionAddedDelegate(string connectionId);

        public delegate void OrphanConnectionRemovedDelegate(string connectionId);

        public delegate void SessionAddedDelegate(string sessionId, string sessionName);

        public delegate void SessionChangedDelegate(string sessionId);

        public delegate void SessionRemovedDelegate(string sessionId);

        public delegate bool ValidateSessionDelegate(string sessionId, string username, string password);

        public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Process-wide, shared by every manager: at least two password checks run at once, or one
        /// per processor on larger machines. An eight-core host allows eight.
        /// </summary>
        private static readonly SemaphoreSlim PasswordChecks = new SemaphoreSlim(Math.Max(2, Environment.ProcessorCount));
        private static readonly TimeSpan PasswordCheckWait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A connection that has sent nothing gets 3 seconds, and one that has spoken gets the
        /// 10-second HandshakeTimeout.
        /// </summary>
        public static readonly TimeSpan SilentTimeout = TimeSpan.FromSeconds(3);
        private readonly System.Threading.Timer _cleanupOrphanConnectionsTimer;
        private readonly System.Threading.Timer _cleanupSessionsTimer;
        public const int MaxOrphanConnections = 512;
        public const int MaxOrphanConnectionsPerAddress = 32;
        /// <summary>
        /// Applies only while the connection is an orphan. AddSession and AddConnectionToSession
        /// raise it to 10 MB once the connection belongs to a session.
        /// </summary>
        public const uint MaxHandshakeFrameSize = 64 * 1_024;
        public const long MaxHandshakeDecompressed = 256 * 1_024;
        /// <summary>
        /// Handshake frames are framed and extracted with no message key. Session traffic uses the
        /// session's Password instead.
        /// </summary>
        private const string NoMessageKey = null;
        private bool _disposed = false;
        private ServerIdentity _identity;
        private RsaCrypto.RsaKeys _serverRsa;
        public bool StreamPayloadsInPlace { get; set; } = false;
        private int _maxConnectionsPerSession = Globals.MaxConnectionsPerSession;
        /// <summary>
        /// Anything outside 1..10 falls back to 10, so setting 0 or 50 both give 10.
        /// </summary>
        public int MaxConnectionsPerSession { get { return _maxConnectionsPerSession; } set { _maxConnectionsPerSession = ((value <= 0) || (value > Globals.MaxConnectionsPerSession)) ? Globals.MaxConnectionsPerSession : value; } }

        private readonly List<PortListener> _listeners = new List<PortListener>();
        public bool IsAdminServerManager { get; }
        public Dictionary<string, ServerSessionObject> Sessions
        {
            get
            {
                lock (_sessionLock)
                    return _sessions.ToDictionary(entry => entry.Key, entry => entry.Value);
            }
        }
        private readonly object _sessionLock = new object();
        private readonly Dictionary<string, ServerSessionObject> _sessions = new Dictionary<string, ServerSessionObject>();
        private readonly ConcurrentDictionary<string, OrphanConnection> _orphanConnections = new ConcurrentDictionary<string, OrphanConnection>();
        public int OrphanConnectionCount => _orphanConnections.Count;
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan IdleCheckInterval { get; set; } = TimeSpan.FromSeconds(20);
        public LoginThrottle LoginThrottle { get; } = new LoginThrottle();
        private readonly BandwidthCounter _bandwidthCounter = new BandwidthCounter();
        public double AvgTotalDownloadBandwidth => _bandwidthCounter.GetAverageSpeed("Download Total");
        public double AvgTotalUploadBandwidth => _bandwidthCounter.GetAverageSpeed("Upload Total");

        public double Height { get; set; }
        private int _blockSize = 16;
        private readonly Dictionary<ushort, IServerService> _services = new Dictionary<ushort, IServerService>();
        private object rsaLock = new object();

        public ServerManager(bool isAdminManager)
        {
            IsAdminServerManager = isAdminManager;
            _bandwidthCounter.CreateCalculator("Upload Total");
            _bandwidthCounter.CreateCalculator("Download Total");
            _cleanupOrphanConnectionsTimer = new System.Threading.Timer(_cleanupOrphanConnectionsTimer_Elapsed, null, 2000, Timeout.Infinite);
            _cleanupSessionsTimer = new System.Threading.Timer(_cleanupSessionsTimer_Elapsed, null, 1000, Timeout.Infinite);
        }
        private void _cleanupSessionsTimer_Elapsed(object state)
        {
            // The timer is one-shot and is stopped on entry, so a slow sweep can never overlap the
            // next one. The finally block rearms it.
            _cleanupSessionsTimer.TryChange(Timeout.Infinite, Timeout.Infinite);

            try
            {
                List<ServerSessionObject> sessions;
                lock (_sessionLock)
                {
                    // The snapshot is taken under the lock and cleaned outside it.
                    // CleanupConnections can raise ConnectionRemoved, and
                    // Session_ConnectionRemoved takes _sessionLock again.
                    sessions = _sessions.Values.ToList();
                }
                foreach (var session in sessions)
                    session.CleanupConnections(IdleTimeout);
            }
            catch (Exception ex)
            {
                Log.LogError("Session cleanup: " + ex.Message);
            }
            finally
            {
                // Rearming is skipped once disposed. A tick that is already running may still
                // reach this point after Dispose has returned.
                if (!_disposed)
                    _cleanupSessionsTimer.TryChange((int)IdleCheckInterval.TotalMilliseconds, Timeout.Infinite);
            }
        }

        private void _cleanupOrphanConnectionsTimer_Elapsed(object state)
        {
            _cleanupOrphanConnectionsTimer.TryChange(Timeout.Infinite, Timeout.Infinite);

            try
            {
                // The sweep compares ArrivalTime, not ActivityTime, so a handshake that keeps
                // sending messages still cannot live past HandshakeTimeout.
                var now = DateTime.Now;
                // Enumerating a ConcurrentDictionary while CloseOrphan removes entries from it is
                // allowed and does not throw.
                foreach (var connection in _orphanConnections)
                {
                    var limit = connection.Value.HasSpoken ? HandshakeTimeout : SilentTimeout;
                    if (now - connection.Value.ArrivalTime <= limit)
                        continue;
                    CloseOrphan(connection.Key, connection.Value, !connection.Value.HasSpoken ? "Said nothing" : "Handshake not finished in time");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Orphan cleanup: " + ex.Message);
            }
            finally
            {
                if (!_disposed)
                    _cleanupOrphanConnectionsTimer.TryChange(1000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Registers a service that sessions may be granted.
        /// </summary>
        public void RegisterService(IServerService service)
        {
            // ServiceId 0 is reserved for the session's own control traffic.
            if (service.ServiceId == 0)
                throw new ArgumentException("Service 0 is the session's own control traffic.", nameof(service));
            // The range must start at 1 or higher and have Min <= Max. Min 0 or Min 3 with Max 2
            // are both rejected.
            if (service.MinVersion == 0 || service.MinVersion > service.MaxVersion)
                throw new ArgumentException($"Service {service.ServiceId} has no valid version range.", nameof(service));

            lock (_services)
                _services.Add(service.ServiceId, service);
        }

        /// <summary>
        /// What the client may speak: the intersection of what it asked for and what this build
        /// has. Anything else is left out in silence, which the client reads as "not there".
        /// </summary>
        private List<ServiceGrant> Grant(List<ServiceOffer> offers)
        {
            var grants = new List<ServiceGrant>();
            lock (_services)
            {
                foreach (var offer in offers)
                {
                    // The ServiceId arrives from the client wider than ushort. Values above 65535
                    // are skipped before the cast so they cannot wrap onto a registered id.
                    if (offer.ServiceId > ushort.MaxValue || !_services.TryGetValue((ushort)offer.ServiceId, out var service))
                        continue;
                    if (grants.Exists(g => g.ServiceId == offer.ServiceId))
                        continue; // claimed twice: the first wins.

                    // The version granted is the highest both sides support. Client 2..5 against
                    // server 1..3 grants 3, and client 4..5 against server 1..3 is skipped because
                    // lowest 4 is greater than version 3.
                    var version = Math.Min(offer.MaxVersion, service.MaxVersion);
                    var lowest = Math.Max(offer.MinVersion, service.MinVersion);
                    if (offer.MinVersion > offer.MaxVersion || lowest > version)
                        continue;

                    grants.Add(new ServiceGrant { ServiceId = offer.ServiceId, Version = version });
                }
            }
            return grants;
        }

        /// <summary>
        /// Every message a session sends arrives here, service-checked, and is handed to the
        /// service it was granted for.
        /// </summary>
        public void OnIncomingMessage(Message msg, ServerSessionObject session)
        {
            IServerService service = null;
            // Two gates must both pass: the session was granted this service at handshake, and it
            // is still registered. grantedVersion goes to the handler so it speaks the version
            // that was agreed.
            if (session.Services.TryGetValue(msg.ServiceId, out var grantedVersion))
                lock (_services)
                    _services.TryGetValue(msg.ServiceId, out service);

            if (service == null)
            {
                Log.LogWarning($"Session {session.SessionId} sent command {msg.CommandId} for service {msg.ServiceId}, which it was not granted; dropped.");
                return;
            }
            // Until the user's account has a password of its own, no service message is handled.
            if (session.MustChangePassword)
            {
                Log.LogWarning($"Session {session.SessionId} sent command {msg.CommandId} for service {msg.ServiceId} before changing its password; dropped.");
                return;
            }
            service.Handle(msg, session, session.Channel(msg.ServiceId), grantedVersion);
        }

        public event SessionAddedDelegate SessionAdded;

        public void OnSessionAdded(string sessionId, string sessionName)
        {
            SessionAdded?.Invoke(sessionId, sessionName);
        }

        public event SessionRemovedDelegate SessionRemoved;

        public void OnSessionRemoved(string sessionId)
        {
            SessionRemoved?.Invoke(sessionId);
        }

        public event SessionChangedDelegate SessionChanged;

        public void OnSessionChanged(string sessionId)
        {
            // Handler exceptions are logged here because these events fire from socket and timer
            // callbacks, where an exception would not be caught.
            try { SessionChanged?.Invoke(sessionId); }
            catch (Exception ex) { Log.LogError(ex, "An event handler failed"); }
        }

        public event OrphanConnectionAddedDelegate OrphanConnectionAdded;

        public void OnOrphanConnectionAdded(string connectionId)
        {
            try { OrphanConnectionAdded?.Invoke(connectionId); }
            catch (Exception ex) { Log.LogError(ex, "An event handler failed"); }
        }

        public event OrphanConnectionRemovedDelegate OrphanConnectionRemoved;

        public void OnOrphanConnectionRemoved(string connectionId)
        {
            try { OrphanConnectionRemoved?.Invoke(connectionId); }
            catch (Exception ex) { Log.LogError(ex, "An event handler failed"); }
        }

        public event ValidateSessionDelegate ValidateSession;

        public bool OnValidateSession(string sessionId, string username, string password)
        {
            // With no handler attached, every login fails.
            return ValidateSession != null && ValidateSession(sessionId, username, password);
        }

        // The login decision is made outside core and wired in here. Unset, ValidateSession decides.
        public Func<string, string, string, LoginVerdict> CheckLogin { get; set; }

        /// <summary>
        /// Wires in changing a user's own password. The <see cref="LoginThrottle"/> is still
        /// entered around the verification.
        /// </summary>
        public Func<ServerSessionObject, string, string, PasswordChange> ChangePassword { get; set; }

        public event Action<ServerSessionObject> PasswordChanged;

        internal PasswordChange HandleChangePassword(ServerSessionObject session, string currentPassword, string newPassword)
        {
            if (ChangePassword == null)
                return PasswordChange.Refused("This server does not let users change their password");

            // The same door as logging in, and a failure here counts the same way one there does:
            // whoever can reach this form could otherwise go on guessing "current password" here.
            if (!LoginThrottle.TryBegin(session.RemoteAddress, session.Username, out var tooManyFailures))
                return PasswordChange.Refused(tooManyFailures ? "Too many failed logins; try again later" : "The server is busy; try again shortly");

            // The throttle slot is already held at this point. Abandon releases it without
            // counting a failure, because no check was made.
            if (!PasswordChecks.Wait(PasswordCheckWait))
            {
                LoginThrottle.Abandon(session.RemoteAddress, session.Username);
                return PasswordChange.Refused("The server is busy; try again shortly");
            }

            // The default is "wrong", so if ChangePassword throws, Finish still records a failure
            // before the exception leaves.
            var result = PasswordChange.WrongCurrentPassword;
            try { result = ChangePassword(session, currentPassword, newPassword); }
            finally
            {
                PasswordChecks.Release();
                // Only a wrong current password counts as a failed login. A refusal for any other
                // reason, such as a weak new password, counts as success.
                LoginThrottle.Finish(session.RemoteAddress, session.Username, !result.CurrentPasswordWrong);
            }

            if (result.CurrentPasswordWrong)
                Log.LogWarning($"Server - password change for '{LogText.Safe(session.Username, LogText.DefaultMaxLength)}' from {session.RemoteAddress}: current password wrong");

            if (result.Changed)
            {
                // The user has chosen a password of their own now.
                session.MustChangePassword = false;
                Log.LogInformation($"Server - '{LogText.Safe(session.Username, LogText.DefaultMaxLength)}' changed their password (session {session.SessionId})");
                try { PasswordChanged?.Invoke(session); }
                catch (Exception ex) { Log.LogError(ex, "An event handler failed"); }
            }
            return result;
        }

        /// <summary>
        /// A password may leak; the system must be able to get rid of what it leaked into.
        /// The sockets closing is the point - an open tunnel is authenticated for ever.
        /// </summary>
        public int EndSessions(string username, string exceptSessionId, string reason)
        {
            List<ServerSessionObject> ended;
            lock (_sessionLock)
                ended = _sessions.Values
                    .Where(s => string.Equals(s.Username, username, StringComparison.OrdinalIgnoreCase) && s.SessionId != exceptSessionId)
                    .ToList();

            foreach (var session in ended)
                session.End(reason);
            return ended.Count;
        }

        private LoginVerdict JudgeLogin(string sessionId, string username, string password)
        {
            if (CheckLogin == null)
            {
                // The manager uses ValidateSession; keep the old meaning for anyone embedding core.
                return OnValidateSession(sessionId, username, password) ? LoginVerdict.Accepted : LoginVerdict.WrongCredentials;
            }
            return CheckLogin(sessionId, username, password);
        }
        /// <summary>
        /// This server's identity. Set it from configuration; left alone, it is loaded from the
        /// system's settings directory, created there on first start. If that fails, an identity
        /// for this run only is used and a warning is logged.
        /// </summary>
        public ServerIdentity Identity
        {
            get
            {
                // The lazy load is not locked, so two threads arriving at once could each load an
                // identity, and the last write wins.
                if (_identity != null)
                    return _identity;
                try
                {
                    _identity = ServerIdentity.LoadOrCreate(null);
                }
                catch (Exception e)
                {
                    // Not silent this time: a server whose fingerprint changes on every restart is
                    // one nobody can trust, and the operator is the one who has to fix the directory.
                    Log.LogWarning($"Server identity could not be loaded ({e.Message}); using one for this run only. Clients that have connected before will refuse this server.");
                    _identity = ServerIdentity.Ephemeral();
                }
                return _identity;
            }
            set { _identity = value; }
        }

        /// <summary>
        /// Listens on <paramref name="port"/>, and when 0 on any number the system picks.
        /// Returns the port listened on.
        /// </summary>
        public int ListenToPort(int port)
        {
            Log.LogInformation("Server identity fingerprint: " + Identity.Fingerprint);
            var listener = new PortListener();
            listener.IncomingConnection += Listener_incomingConnection;
            listener.Start(port);
            _listeners.Add(listener);
            return listener.Port;
        }

        /// <summary>
        /// Closes whatever ListenToPort opened.
        /// </summary>
        public void StopListening()
        {
            for (var i = 0; i < _listeners.Count; i++)
            {
                _listeners[i].IncomingConnection -= Listener_incomingConnection;
                _listeners[i].Stop();
            }
            _listeners.Clear();
        }

        /// <summary>
        /// Two limits against the same weapon, because one alone does not close it: the table is
        /// full of silent handshakes from one address, or full of silent handshakes. Neither may
        /// refuse a real client while the evictor has anything to take instead.
        /// </summary>
        private void Listener_incomingConnection(Socket connectedSocket)
        {
            // An IPv4 client seen through a dual-stack socket is folded back to IPv4 so that it
            // counts in the same group as a plain IPv4 connection.
            var remote = (connectedSocket.RemoteEndPoint as IPEndPoint)?.Address;
            if (remote != null && remote.IsIPv4MappedToIPv6)
                remote = remote.MapToIPv4();
            var group = AddressGroup.Of(remote);

            // The per-group limit is checked first. Eviction here takes only a silent connection
            // from the same group, so one flooding group cannot push out another group's
            // connections.
            if (CountFromGroup(group) >= MaxOrphanConnectionsPerAddress && !EvictSilent(group))
            {
                Log.LogWarning($"Server - refused a connection from {remote}: {MaxOrphanConnectionsPerAddress} handshakes in progress from {group}.");
                try { connectedSocket.Close(); } catch (Exception) { }
                return;
            }
            // The count and eviction are not atomic with the TryAdd below, so concurrent accepts
            // can go past MaxOrphanConnections by a few.
            if (_orphanConnections.Count >= MaxOrphanConnections && !EvictSilent(null))
            {
                Log.LogWarning($"Server - refused a connection from {remote}: {_orphanConnections.Count} handshakes in progress, none of them silent.");
                try { connectedSocket.Close(); } catch (Exception) { }
                return;
            }

            var connection = new MessageSocket(_blockSize, "Server")
            {
                // A handshake frame is ~1 KB. The per-session 10 MB figure is far too large to
                // allocate on every connection an attacker opens.
                MaxFrameDataSize = MaxHandshakeFrameSize,
                ReadChunkSize = 64 * 1_024,
                StreamPayloadsInPlace = StreamPayloadsInPlace,
            };
            // The connection is registered before StartReading, so no message can arrive for an id
            // that is not yet in _orphanConnections.
            connection.Connect(connectedSocket, false);
            var orphanConnection = new OrphanConnection
            {
                ActivityTime = DateTime.Now,
                Connection = connection,
                RemoteAddress = remote,
                AddressGroup = group
            };

            connection.Disconnected += Connection_disconnect;
            connection.IncomingMessage += Connection_incomingMessage;
            // If the id is already present, the handlers are detached before Dispose so that a
            // disconnect raised by disposing does not remove the entry already stored under that
            // id.
            if (!_orphanConnections.TryAdd(connection.Id, orphanConnection))
            {
                connection.Disconnected -= Connection_disconnect;
                connection.IncomingMessage -= Connection_incomingMessage;
                connection.Dispose();
                return;
            }
            OnOrphanConnectionAdded(connection.Id);
            // Disposed under us: the sweep may already pass, so the entry would outlive the server.
            if (_disposed)
            {
                CloseOrphan(connection.Id, orphanConnection, "The server is stopping");
                return;
            }
            connection.StartReading();
        }

        private int CountFromGroup(string group)
        {
            var count = 0;
            foreach (var orphan in _orphanConnections.Values)
                if (orphan.AddressGroup == group)
                    count++;
            return count;
        }

        /// <summary>
        /// Closes one connection that has said nothing - the oldest such, restricted to one
        /// address group when one is given.
        ///
        /// A connection that HAS spoken is never evicted for that reason: someone is mid-handshake
        /// and the timeout deals with those. A flood of silent ones is what this targets, and
        /// taking the oldest silent one makes room for the newest - a real client - rather than
        /// keeping whatever happened to connect first.
        /// </summary>
        private bool EvictSilent(string group)
        {
            KeyValuePair<string, OrphanConnection>? oldest = null;
            foreach (var item in _orphanConnections)
            {
                if (item.Value.HasSpoken)
                    continue;
                if (group != null && item.Value.AddressGroup != group)
                    continue;
                // Ties keep the first one found. A silent connection that has already been removed
                // can be matched again, and CloseOrphan's TryRemove then does nothing.
                if (oldest == null || item.Value.ArrivalTime < oldest.Value.Value.ArrivalTime)
                    oldest = item;
            }
            if (oldest == null)
                return false;
            CloseOrphan(oldest.Value.Key, oldest.Value.Value, "Evicted: said nothing, and the handshake table was full");
            return true;
        }

        private void Connection_incomingMessage(string id, Message msg, int headerSize, uint dataSize, int paddingSize)
        {
            if (!_orphanConnections.TryGetValue(id, out var orphan))
                return;
            // Set before the lock, so the cleanup sweep moves this connection to the longer
            // timeout even while an earlier message is still being handled.
            orphan.HasSpoken = true;

            // Locking on the orphan serialises its messages with each other. Handlers read and
            // write its flags (HandshakeStarted, CredentialsTried, JoinChallenge) without any
            // other lock.
            lock (orphan)
            {
                // A handshake that finished under this message is no orphan any more.
                if (!_orphanConnections.ContainsKey(id))
                    return;
                try
                {
                    HandleOrphanMessage(id, orphan, msg);
                }
                catch (Exception e)
                {
                    // The socket calls this with nothing around it: one throw is an unhandled
                    // exception inside a TCP read callback, and nothing in the codebase catches it.
                    Log.LogWarning($"Server - handshake message refused on {id}: {e.Message}");
                    orphan.Connection.Disconnect("Malformed handshake message");
                }
            }
        }

        // a malformed message mid-switch must drop the connection, not the process: one throw
        // here is an unhandled exception inside a TCP read callback, and nothing catches it.
        private void HandleOrphanMessage(string id, OrphanConnection orphan, Message msg)
        {
            // Every handshake message must be a system message sent with no message key. A
            // session-keyed encrypted message has no key to open it here.
            if (!msg.IsSystemMessage)
            {
                orphan.Connection.Disconnect("Message not of expected type");
                return;
            }
            if (msg.IsEncrypted)
            {
                orphan.Connection.Disconnect("Encrypted handshake message");
                return;
            }
            // Decompression is capped at 256 KB so that a small compressed frame cannot expand
            // into an unbounded allocation.
            msg = MessageHelper.ExtractMessage(msg, NoMessageKey, MaxHandshakeDecompressed);

            // Command ids not listed here are ignored without reply, and the connection stays
            // until the sweep times it out.
            switch ((SystemMessages)msg.CommandId)
            {
                case SystemMessages.InitConnection:
                    InitConnection(id, orphan, msg);
                    break;
                case SystemMessages.AuthenticateCredentials:
                    if (!msg.ArrivedThroughTunnel)
                    {
                        // Asked for outside the tunnel these would cross the network in plaintext.
                        orphan.Connection.Disconnect("Credentials sent outside the tunnel");
                        return;
                    }
                    AuthenticateCredentials(id, orphan, msg);
                    break;
                case SystemMessages.JoinSession:
                    if (!msg.ArrivedThroughTunnel)
                    {
                        orphan.Connection.Disconnect("Join sent outside the tunnel");
                        return;
                    }
                    JoinSession(id, orphan, msg);
                    break;
            }
        }

        private void AuthenticateCredentials(string id, OrphanConnection orphan, Message msg)
        {
            // one guess per handshake; without this the host's candidate list is the only limit
            if (orphan.CredentialsTried)
            {
                orphan.Connection.Disconnect("Credentials sent twice");
                return;
            }
            orphan.CredentialsTried = true;
            orphan.ActivityTime = DateTime.Now;

            // A login is accepted only after a non-join TunnelInit. A join connection has a
            // JoinChallenge and no SessionId. A connection with no TunnelInit has no SessionId
            // either.
            if (orphan.SessionId == null || orphan.JoinChallenge != null || !orphan.HandshakeStarted)
            {
                orphan.Connection.Disconnect("Credentials on a connection that did not ask to log in");
                return;
            }

            var authObject = Wire.Decode<CredentialsAuthenticationObject>(msg);
            // A missing body is treated as an empty username and still goes through the throttle,
            // so it counts as a guess like any other.
            var username = authObject?.UserName ?? string.Empty;

            var allowed = LoginThrottle.TryBegin(orphan.RemoteAddress, username, out var tooManyFailures);
            var throttled = !allowed && tooManyFailures;
            var busy = !allowed && !tooManyFailures;

            var accepted = false;
            string refusal = null;
            if (allowed)
            {
                // Only a few verifications at a time, for the whole process. Each costs tenths of a
                // second: the process's processing time is what an attacker buys with packets they
                // send for free. Anything that cannot get a place soon is turned away rather than
                // left to queue behind the attack for ever; the client is told so.
                if (!PasswordChecks.Wait(PasswordCheckWait))
                {
                    busy = true;
                    LoginThrottle.Abandon(orphan.RemoteAddress, username);
                }
                else
                {
                    var credentialsGood = false;
                    try
                    {
                        var verdict = JudgeLogin(orphan.SessionId, username, authObject?.Password ?? string.Empty);
                        credentialsGood = verdict.CredentialsGood;
                        refusal = verdict.Refusal;
                        accepted = verdict.IsAccepted;
                        // MustChangePassword applies only to an accepted login. A rejected login
                        // never carries the flag into the response.
                        orphan.MustChangePassword = accepted && verdict.MustChangePassword;
                    }
                    finally
                    {
                        PasswordChecks.Release();
                        LoginThrottle.Finish(orphan.RemoteAddress, username, credentialsGood);
                    }
                }
            }

            // A refusal from the login decision is shown as-is. Otherwise busy comes before
            // throttled, and throttled comes before the generic wrong-credentials text.
            var message = accepted ? "Success" : refusal ?? (busy ? "The server is busy; try again shortly" : throttled ? "Too many failed logins; try again later" : "Username or password is wrong");
            if (!accepted)
                Log.LogWarning($"Server - login {(refusal != null ? "refused (" + refusal + ")" : busy ? "turned away, busy" : throttled ? "throttled" : "failed")} for '{LogText.Safe(username, LogText.DefaultMaxLength)}' from {orphan.RemoteAddress}");

            // The client keys its own input to this, generated here for the same reason the other
            // two keys are: the client must not be the party that picks what protects it from the
            // client. Only on acceptance, so a failed login learns nothing.
            var innerCryptoKey = accepted ? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) : string.Empty;

            // Sent as soon as the verdict is known, not after the throttle window: a client that has
            // to wait out the penalty before learning "wrong password" looks broken, and is usually
            // retried, which is how it gets locked out for real.
            var responseBytes = Wire.Encode(new AuthenticationResponse { InnerCryptoKey = innerCryptoKey, IsAuthenticated = accepted, Status = message, MaxConnections = MaxConnectionsPerSession, MustChangePassword = orphan.MustChangePassword });

            // Framed without the session key, which does not exist until AddSession runs. It still
            // rides the tunnel ciphers armed in InitConnection.
            using (IFramedMessageCreator framedMessageCreator = new FramedMessageCreator(responseBytes, (uint)SystemMessages.AuthenticationResponse, null, null, false, true, true, false, false, false, NoMessageKey, _blockSize))
            {
                orphan.Connection.Send(framedMessageCreator.GetFirstFramedMessage(int.MaxValue), false);
            }

            if (!accepted)
            {
                var connection = orphan.Connection;
                // The 1-second delay lets the refusal leave before the socket closes. Meanwhile
                // the entry stays an orphan, and CredentialsTried blocks a second guess.
                _ = Task.Delay(1_000).ContinueWith(_ => connection.Disconnect("Login failed"));
                return;
            }

            // On success the orphan entry is removed inside AddSession. The ContainsKey check in
            // Connection_incomingMessage then turns away any message queued behind this one.
            AddSession(id, orphan, innerCryptoKey, username);
        }

        private void InitConnection(string connectionId, OrphanConnection orphan, Message msg)
        {
            // Keys, ciphers and identity are generated anew per TunnelInit; two would rekey and
            // resign the live tunnel, while the client verifies each response in arrival order.
            if (orphan.HandshakeStarted)
            {
                orphan.Connection.Disconnect("Handshake repeated");
                return;
            }
            orphan.HandshakeStarted = true;
            orphan.ActivityTime = DateTime.Now;

            var msgObject = Wire.Decode<TunnelInitObject>(msg);
            var protocol = ProtocolVersion.Choose(msgObject.ProtocolMin, msgObject.ProtocolMax);
            if (protocol == null)
            {
                var reason = ProtocolVersion.Describe(msgObject.ProtocolMin, msgObject.ProtocolMax, "client");
                Log.LogInformation($"Server - {reason} Connection {connectionId} refused.");
                SendVersionRejectedAndClose(orphan, reason);
                return;
            }
            // A missing or short nonce is refused here rather than failing later inside the read
            // callback.
            if (msgObject.ClientNonce == null || msgObject.ClientNonce.Length != TunnelInitObject.ClientNonceLength)
            {
                orphan.Connection.Disconnect("Handshake without a client nonce");
                return;
            }
            if (!string.IsNullOrEmpty(msgObject.SessionId))
            {
                // A tunnel init may not name a session; a client that does is too old to join sessions.
                orphan.Connection.Disconnect("Session named before the tunnel; this client is too old to join sessions");
                return;
            }

            var joining = msgObject.Join;
            // Joiners skip credentials and prove knowledge of the session secret in JoinSession
            // instead. Fresh logins get a new GUID as their session id.
            var needAuthentication = !joining;
            byte[] proofChallenge = null;

            if (joining)
            {
                // The secret is not known yet: it lives behind the name we were not given, so
                // the key derivation cannot wait for the join.
                proofChallenge = SessionJoinProof.NewChallenge();
                orphan.JoinChallenge = proofChallenge;
                orphan.SessionId = null;
                // The join response carries an empty SessionId. That string, not null, is what
                // HandshakeTranscript signs for a join.
                msgObject.SessionId = string.Empty;
            }
            else
            {
                msgObject.SessionId = Guid.NewGuid().ToString();
                orphan.SessionId = msgObject.SessionId;
            }

            // One pair created eagerly on the accept path is an allocation an unauthenticated TCP
            // connect can force; the pair is created on first TunnelInit and shared from then on.
            lock (rsaLock)
            {
                // One RSA pair is generated on the first TunnelInit, shared by every connection,
                // and kept for the life of the manager.
                if (_serverRsa == null)
                    _serverRsa = RsaCrypto.GenerateRsaKeys(2048);
            }
            orphan.RsaKeys = _serverRsa;
            orphan.ClientPublicRsaKey = msgObject.PublicRsaKey;

            // Ciphers only for the response. The receive cipher must decrypt the still-plaintext
            // TunnelInit frame - installed ahead of time it garbles the key the client sends here.
            // Until this response the tunnel stays unarmed and every frame passes through unchanged.
            const int keySizeBits = 256;
            const int cipherSizeBits = 128;
            const int cipherSizeBytes = cipherSizeBits / 8;
            // _blockSize is shared by the whole manager and rewritten on every handshake. It is
            // always 16 here, the block size that later framing and sessions use.
            _blockSize = cipherSizeBytes;
            // The names are from the client's side: receiveKey is what the server installs for
            // receiving and the client uses for sending. The exact pairing follows
            // SetTunnelCiphers.
            var receiveKey = new byte[keySizeBits / 8];
            var receiveNonce = new byte[cipherSizeBits / 8];
            var sendKey = new byte[keySizeBits / 8];
            var sendNonce = new byte[cipherSizeBits / 8];
            using (var provider = RandomNumberGenerator.Create())
            {
                provider.GetBytes(receiveKey);
                provider.GetBytes(receiveNonce);
                provider.GetBytes(sendKey);
                provider.GetBytes(sendNonce);
            }

            var response = new TunnelResponseObject
            {
                TunnelClientSendKey = sendKey,
                TunnelClientSendNonce = sendNonce,
                TunnelClientReceiveKey = receiveKey,
                TunnelClientReceiveNonce = receiveNonce,
                PublicKey = orphan.RsaKeys.PublicKey,
                SessionId = msgObject.SessionId,
                NeedAuthentication = needAuthentication,
                JoinChallenge = proofChallenge,
                // Granted before the response goes out: a session's services are fixed for its
                // life, and the client reads the same list to know what it may speak.
                Services = Grant(msgObject.Services),
            };
            // The grant is stored on the orphan as a ServiceId-to-version map and copied into the
            // session by AddSession, so the session speaks exactly what the client was told.
            orphan.Services = response.Services.ToDictionary(g => (ushort)g.ServiceId, g => g.Version);
            response.Protocol = protocol.Value;
            response.ServerIdentityKey = Identity.PublicKey;
            // Signed with the long-term identity over the client's request and this response, so
            // the client can check both the key material and the service grant against the
            // fingerprint it knows.
            response.ServerSignature = Identity.Sign(HandshakeTranscript.Build(msgObject, response));
            // The response travels encrypted to the client's RSA key; the tunnel ciphers are armed
            // only once it has been sent.
            var signed = Wire.Encode(response);
            // The response is RSA-encrypted to the client's key. The 2048 size given here has to
            // match the key the client sent.
            using (IFramedMessageCreator framedMessageCreator = new FramedMessageCreator(RsaCrypto.EncryptData(signed, 2048, orphan.ClientPublicRsaKey, RSAEncryptionPadding.OaepSHA512), (uint)SystemMessages.ConfirmConnection, null, null, false, true, true, false, false, false, NoMessageKey, _blockSize))
            {
                orphan.Connection.Send(framedMessageCreator.GetFirstFramedMessage(int.MaxValue), false);
                // Ciphers are armed only after Send, so this response leaves unencrypted by the
                // tunnel and every later frame in either direction is encrypted.
                orphan.Connection.SetTunnelCiphers(receiveKey, receiveNonce, sendKey, sendNonce);
            }
        }

        /// <summary>
        /// The second of the two messages a joining client sends, and the point where the
        /// session has been chosen at last. The proof must show that the asker knows the
        /// session's secret, and must have been made over the challenge this connection was sent.
        /// </summary>
        private void JoinSession(string connectionId, OrphanConnection orphan, Message msg)
        {
            orphan.ActivityTime = DateTime.Now;

            // One attempt per handshake: the challenge is spent whatever the outcome, as in
            // AuthenticateCredentials, and for the same reason.
            var challenge = orphan.JoinChallenge;
            // The challenge is cleared before anything can fail, so a second JoinSession on this
            // connection sees null and is refused.
            orphan.JoinChallenge = null;

            JoinSessionObject joinObject = null;
            // A body that cannot be decoded leaves joinObject null and ends in the same refusal as
            // a wrong proof.
            try { joinObject = Wire.Decode<JoinSessionObject>(msg); } catch (Exception) { }

            var sessionId = joinObject?.SessionId;

            ServerSessionObject session = null;
            if (sessionId != null)
                lock (_sessionLock)
                    _sessions.TryGetValue(sessionId, out session);

            // The proof binds the secret, this connection's challenge and the requested session
            // id. A proof for a different session or from another connection fails.
            var ok = challenge != null && session != null && sessionId != null
                && SessionJoinProof.Verify(session.Password, challenge, sessionId, joinObject.Proof);

            if (!ok)
            {
                // One answer whether the name was unknown or the proof was wrong - telling the
                // two apart would hand over the part of the question that is being guessed at.
                SendLostSessionAndClose(orphan, "Join refused");
                return;
            }

            orphan.SessionId = sessionId;
            AddConnectionToSession(connectionId, orphan);
        }

        /// <summary>
        /// Refuses a client whose protocol range does not overlap ours; this server speaks
        /// version 1 only. Unencrypted, as is SendLostSessionAndClose.
        /// </summary>
        private void SendVersionRejectedAndClose(OrphanConnection orphan, string reason)
        {
            var connection = orphan.Connection;
            // The advertised range is fixed at 1..1. It must move together with the range
            // ProtocolVersion.Choose accepts.
            var bytes = Wire.Encode(new VersionRejectedObject { ServerProtocolMin = ProtocolVersion.OldestMajor, ServerProtocolMax = ProtocolVersion.Major, Reason = reason });
            using (IFramedMessageCreator framedMessageCreator = new FramedMessageCreator(bytes, (uint)SystemMessages.VersionRejected, null, null, false, true, false, false, false, false, NoMessageKey, _blockSize))
            {
                connection.Send(framedMessageCreator.GetFirstFramedMessage(int.MaxValue), false);
            }
            // Let it leave before the socket goes; disconnecting straight away can cut off the
            // very message explaining the disconnection.
            _ = Task.Delay(2_000).ContinueWith(_ => connection.Disconnect("Protocol version not supported"));
        }

        /// <summary>
        /// Tells a connection that was never joined that its session is not there, then closes it.
        /// </summary>
        private void SendLostSessionAndClose(OrphanConnection orphan, string reason)
        {
            var connection = orphan.Connection;
            using (IFramedMessageCreator framedMessageCreator = new FramedMessageCreator(null, (uint)SystemMessages.LostSession, null, null, false, true, false, false, false, false, NoMessageKey, _blockSize))
            {
                connection.Send(framedMessageCreator.GetFirstFramedMessage(int.MaxValue), false);
            }
            // Let it leave before the socket goes; disconnecting straight away can cut off the
            // very message explaining the disconnection.
            _ = Task.Delay(2_000).ContinueWith(_ => connection.Disconnect(reason));
        }

        private void AddSession(string id, OrphanConnection orphan, string innerCryptoKey, string sessionName)
        {
            // Only a credentials login sets SessionId before this point. A join never calls
            // AddSession.
            var sessionId = orphan.SessionId ?? throw new InvalidOperationException("Connection " + id + " has no session id to open a session with.");
            ServerSessionObject session;
            lock (_sessionLock)
            {
                // The session id is a fresh GUID from InitConnection, so a collision here is
                // unexpected and only closes this one connection.
                if (!_sessions.ContainsKey(sessionId))
                {
                    session = new ServerSessionObject(innerCryptoKey, _blockSize, sessionId, _bandwidthCounter)
                    {
                        ParentServerManager = this,
                        Username = sessionName,
                        Services = orphan.Services,
                        RemoteAddress = orphan.RemoteAddress,
                        MustChangePassword = orphan.MustChangePassword,
                    };
                    _sessions.Add(sessionId, session);
                    session.ConnectionRemoved += Session_ConnectionRemoved;
                    session.DataTransferred += Session_DataTransferred;
                }
                else
                {
                    orphan.Connection.Disconnect("Connection don't have a matching session");
                    return;
                }
            }

            // The authenticated connection becomes the session, limits lifted to what it carries.
            // innerCryptoKey was fixed before auth: the client keyed its input to it already, and
            // this connection is the door the client is talking through.
            orphan.Connection.MaxFrameDataSize = Message.DefaultMaxDataSize;
            orphan.Connection.ReadChunkSize = ByteSocket.DefaultReadChunkSize;
            // The first connection is added with the limit int.MaxValue, so it cannot be refused.
            // Joins use MaxConnectionsPerSession.
            session.AddConnection(orphan.Connection, orphan.RsaKeys, orphan.ClientPublicRsaKey, true, int.MaxValue);
            // The orphan entry is removed after the connection is handed to the session. Removing
            // it detaches the handshake handlers, so later messages no longer reach
            // Connection_incomingMessage.
            RemoveOrphanConnection(id);

            lock (_sessionLock)
                if (_sessions.ContainsKey(sessionId))
                    OnSessionAdded(sessionId, sessionName);
        }

        private void Session_DataTransferred(bool isUpload, uint dataSize, int headerSize, int paddingSize)
        {
            if (isUpload)
                _bandwidthCounter.AddCount("Upload Total", dataSize + headerSize + paddingSize);
            else
                _bandwidthCounter.AddCount("Download Total", dataSize + headerSize + paddingSize);
        }

        private void AddConnectionToSession(string id, OrphanConnection orphan)
        {
            var sessionId = orphan.SessionId ?? throw new InvalidOperationException("Connection " + id + " has no session to join.");
            ServerSessionObject session = null;

            var notFoundSession = true;
            lock (_sessionLock)
            {
                if (_sessions.ContainsKey(sessionId))
                {
                    session = _sessions[sessionId];
                    notFoundSession = false;
                }
            }

            if (notFoundSession)
            {
                orphan.Connection.Disconnect("AddConnectionToSession: connection don't have matching session");
                return;
            }

            // AddConnection fails either when the session is already full or when it closed in the
            // meantime. IsClosed tells the two apart.
            if (!session.AddConnection(orphan.Connection, orphan.RsaKeys, orphan.ClientPublicRsaKey, false, MaxConnectionsPerSession))
            {
                // The session may have ended while the connection was joining it; say so rather
                // than blaming the connection limit.
                if (session.IsClosed)
                {
                    SendLostSessionAndClose(orphan, "The session ended while the connection was joining it");
                    return;
                }
                CloseOrphan(id, orphan, $"Session already has {MaxConnectionsPerSession} connections");
                return;
            }

            orphan.Connection.MaxFrameDataSize = Message.DefaultMaxDataSize;
            orphan.Connection.ReadChunkSize = ByteSocket.DefaultReadChunkSize;
            OnSessionChanged(sessionId);
            RemoveOrphanConnection(id);
        }

        private void CloseOrphan(string id, OrphanConnection orphan, string reason)
        {
            // The entry is removed first, so the Disconnected event from the next line finds no
            // entry and OrphanConnectionRemoved fires only once.
            RemoveOrphanConnection(id);
            orphan.Connection.Disconnect(reason);
            orphan.Connection.Dispose();
        }

        private void RemoveOrphanConnection(string id)
        {
            if (_orphanConnections.TryRemove(id, out var orphanConnection))
            {
                orphanConnection.Connection.Disconnected -= Connection_disconnect;
                orphanConnection.Connection.IncomingMessage -= Connection_incomingMessage;
                OnOrphanConnectionRemoved(id);
            }
        }

        private void Session_ConnectionRemoved(string connectionId, string sessionId)
        {
            ServerSessionObject removed = null;
            lock (_sessionLock)
            {
                if (!_sessions.TryGetValue(sessionId, out var session))
                    return;
                // A session is removed from the table only once its last connection is gone.
                // Dispose and SessionRemoved run outside the lock.
                if (session.CloseIfEmpty())
                {
                    session.ConnectionRemoved -= Session_ConnectionRemoved;
                    session.DataTransferred -= Session_DataTransferred;
                    _sessions.Remove(sessionId);
                    removed = session;
                }
            }
            if (removed != null)
            {
                removed.Dispose();
                OnSessionRemoved(sessionId);
            }
            else
            {
                OnSessionChanged(sessionId);
            }
        }

        private void Connection_disconnect(string id, string disconnectReason, object asyncObject)
        {
            // TryRemove makes this a no-op for connections already promoted or closed, so it is
            // safe when the same disconnect is seen twice.
            if (_orphanConnections.TryRemove(id, out var orphanConnection))
            {
                orphanConnection.Connection.Disconnected -= Connection_disconnect;
                orphanConnection.Connection.IncomingMessage -= Connection_incomingMessage;
                orphanConnection.Connection.Dispose();
                OnOrphanConnectionRemoved(id);
            }
        }
        /// <summary>
        /// Send by session id, not by connection. The session is looked up here, under the lock
        /// its removal also takes, so a session that has ended throws KeyNotFoundException
        /// instead of sending through a closed session.
        /// </summary>
        public void Send(byte[] data, string sessionId, uint commandId, uint? clientRoundtripId, uint? serverRoundtripId, bool isStream, bool useEncryption, bool useCompression, bool confirmMessage, bool confirmWithChecksum)
        {
            lock (_sessionLock)
            {
                // Framing runs under _sessionLock, so a large Send holds up every lookup, join and
                // removal until it finishes.
                var session = _sessions[sessionId];
                var framedMessageCreator = new FramedMessageCreator(data, commandId, clientRoundtripId, serverRoundtripId, isStream, false, useCompression, useEncryption, confirmMessage, confirmWithChecksum, session.Password, _blockSize);
                session.Send(framedMessageCreator);
            }
        }

        public void Send(Stream data, long offset, long length, string sessionId, uint commandId, uint? clientRoundtripId, uint? serverRoundtripId, bool isStream, bool useEncryption, bool useCompression, bool confirmMessage, bool confirmWithChecksum)
        {
            lock (_sessionLock)
            {
                var session = _sessions[sessionId];
                var framedMessageCreator = new FramedMessageCreator(data, offset, length, commandId, clientRoundtripId, serverRoundtripId, isStream, false, useCompression, useEncryption, confirmMessage, confirmWithChecksum, session.Password, _blockSize);
                session.Send(framedMessageCreator);
            }
        }

        public ServerSessionObject GetSession(string sessionId)
        {
            lock (_sessionLock)
            {
                if (_sessions.ContainsKey(sessionId))
                    return _sessions[sessionId];
                return null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    StopListening();

                    _cleanupOrphanConnectionsTimer.Dispose();
                    _cleanupSessionsTimer.Dispose();
                    // Orphans are only disconnected here. Their entries go away through
                    // Connection_disconnect, and any accept that is still in flight is caught by
                    // the _disposed check in Listener_incomingConnection.
                    foreach (var orphan in _orphanConnections.Values)
                        orphan.Connection.Disconnect("Disposing ServerManager");
                    ServerSessionObject[] sessions;
                    lock (_sessionLock)
                        sessions = _sessions.Values.ToArray();
                    if (sessions.Length != 0)
                    {
                        var closing = Task.Run(() =>
                        {
                            foreach (var session in sessions)
                                try { session.KillSession(); }
                                catch (Exception ex) { Log.LogWarning("Could not close session " + session.SessionId + " while stopping: " + ex.Message); }
                        });

                        // Waited for a bounded time, so stopping neither returns with sessions
                        // mid-close nor hangs on one that will not close.
                        closing.Wait(TimeSpan.FromSeconds(5));
                    }
                }

                // _disposed is set only after teardown completes, so a timer tick or accept that
                // runs during teardown still sees false.
                _disposed = true;
            }
        }
    }
}
