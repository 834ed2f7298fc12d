using System;
using belmetro.core.Server;
using belmetro.core.Utils;
using belmetro.core.Utils.Crypto;
using belmetro.server.FileServer;
using belmetro.server.FileServer.Controllers;
using belmetro.server.Forwarding;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using belmetro.server.Terminals;
using FileShare = belmetro.server.FileServer.FileShare;

namespace belmetro.server.Hosting
{
    /// <summary>
    /// The running server: the file port for clients, the admin port for administrators, each a
    /// core ServerManager with this server's services, logins and password changes decided by the
    /// stored users, and each session's shares published while it lasts.
    /// </summary>
    public sealed class BelmeTroServer : IDisposable
    {
        private readonly ServerOptions _options;
        /// <summary>
        /// Shared with the performance feed, so session events and subscription changes are
        /// serialised.
        /// </summary>
        private readonly object _sessionListLock = new();
        private readonly object _stopLock = new();
        private ServerManager? _fileManager;
        private ServerManager? _adminManager;
        private TerminalService? _terminals;
        private ForwardService? _forward;
        private ServerIdentity? _identity;

        public BelmeTroServer(ServerOptions options)
        {
            _options = options;
        }

        /// <summary>The server's own lines and everything core logs, for the host's log.</summary>
        public event Action<ServerLogEntry>? Log;

        /// <summary>Where the users, settings, identity and logs are.</summary>
        public static string DataFolder => AppPaths.ServerData;

        /// <summary>The port clients connect to, as bound.</summary>
        public int FilePort { get; private set; }

        /// <summary>The port administrators connect to, as bound; 0 when the admin API is off.</summary>
        public int AdminPort { get; private set; }

        /// <summary>What clients check before trusting this server.</summary>
        public string Fingerprint => _identity?.Fingerprint ?? string.Empty;

        /// <summary>Connections on either port still in their handshake.</summary>
        public int OrphanConnectionCount => (_fileManager?.OrphanConnectionCount ?? 0) + (_adminManager?.OrphanConnectionCount ?? 0);

        /// <summary>Bytes per second, both ports together.</summary>
        public double TotalDownloadRate => (_fileManager?.AvgTotalDownloadBandwidth ?? 0) + (_adminManager?.AvgTotalDownloadBandwidth ?? 0);

        /// <summary>Bytes per second, both ports together.</summary>
        public double TotalUploadRate => (_fileManager?.AvgTotalUploadBandwidth ?? 0) + (_adminManager?.AvgTotalUploadBandwidth ?? 0);

        /// <summary>
        /// Names Windows keeps for devices, in any case and with any extension: "nul.txt" is the
        /// device NUL as much as "NUL" is.
        /// </summary>
        public static bool IsWindowsDeviceName(string name)
        {
            // The part before the first dot decides; Windows also ignores spaces before the dot.
            var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            return stem is "CON" or "PRN" or "AUX" or "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9');
        }

        /// <summary>
        /// Opens both ports. Throws when the server cannot run: a port taken, the data folder not
        /// writable, an identity that cannot be read.
        /// </summary>
        public void Start()
        {
            // Core's loggers resolve the factory on every line, so those made before this point
            // write here too.
            CoreLog.Factory = new ServerCoreLog((level, message, exception, category) =>
                Log?.Invoke(new ServerLogEntry { Level = level, Message = message, Exception = exception, Category = category }));

            string? secureProblem = ServerDataSecurity.Secure(AppPaths.EnsureServerData());
            if (secureProblem != null)
                Write(ServerLogLevel.Warning, secureProblem);

            // Read at every start: "config set file-port" applies at the next one.
            FileServerCoreConfiguration config = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();
            // Loaded here rather than by the managers, which would fall back to an identity for
            // this run only: clients that know this server would refuse it.
            _identity = _options.Identity ?? ServerIdentity.LoadOrCreate();

            _fileManager = NewManager(isAdmin: false, config);
            _adminManager = NewManager(isAdmin: true, config);

            _fileManager.RegisterService(new ServerService(Services.FileServer, Services.FileServerMinVersion, Services.FileServerVersion,
                (msg, session, channel, version) => FileCommandManager.IncommingCommand(msg, session)));
            // Terminal (5) and Forwarding (6) are registered here, on the file port.
            var terminals = _terminals = new TerminalService();
            _fileManager.RegisterService(new ServerService(Services.Terminal, 1, Services.TerminalVersion,
                (msg, session, channel, version) => terminals.Handle(msg, session, channel)));
            // Desktop tunnels show the built-in desktop.
            var forward = _forward = new ForwardService();
            _fileManager.RegisterService(new ServerService(Services.Forwarding, 1, Services.ForwardingVersion,
                (msg, session, channel, version) => forward.Handle(msg, session, channel)));

            var configuration = new FileServerCoreConfigurationController { AdminServer = _adminManager };
            _adminManager.RegisterService(new ServerService(Services.Admin, 1, Services.AdminVersion,
                (msg, session, channel, version) => configuration.HandleAdmin(msg, session, channel)));
            _adminManager.RegisterService(new ServerService(Services.Performance, 1, Services.PerformanceVersion,
                (msg, session, channel, version) => PerformanceSubscriberController.Handle(msg, session)));
            _adminManager.RegisterService(new ServerService(Services.ServerFolders, 1, Services.ServerFoldersVersion,
                (msg, session, channel, version) => configuration.HandleServerFolders(msg, channel)));

            // Its timer ticks two seconds after the class is first touched, which is this call.
            PerformanceSubscriberController.Initialize(_adminManager, _fileManager, _sessionListLock);

            _fileManager.SessionAdded += (sessionId, userName) => PublishShares(sessionId);
            _fileManager.SessionRemoved += sessionId =>
            {
                FileManager.Shares.ClearShares(sessionId);
                // Sessions of the file port end here for the terminal and forwarding services.
                terminals.SessionEnded(sessionId);
                forward.SessionEnded(sessionId);
            };

            try
            {
                FilePort = _fileManager.ListenToPort(_options.FilePort ?? config.FileServerPort);
                AdminPort = _options.EnableAdmin ? _adminManager.ListenToPort(_options.AdminPort ?? config.ServerAdminPort) : 0;
            }
            catch (Exception)
            {
                // The file port may already be open when the admin port fails.
                Stop();
                throw;
            }

            Write(ServerLogLevel.Info, $"Files on port {FilePort}" + (AdminPort > 0 ? $", administration on port {AdminPort}" : ", no administration port")
                + $". Data in {DataFolder}. Fingerprint {Fingerprint}");
        }

        private ServerManager NewManager(bool isAdmin, FileServerCoreConfiguration config)
        {
            var manager = new ServerManager(isAdmin)
            {
                Identity = _identity,
                MaxConnectionsPerSession = config.MaxConnectionsPerSession,
            };
            if (_options.IdleTimeout is TimeSpan idle)
                manager.IdleTimeout = idle;
            manager.CheckLogin = (sessionId, userName, password) => CheckLogin(manager, userName, password);
            // The admin port's users change their password as administrators.
            manager.ChangePassword = (session, current, changed) => UserController.ChangeOwnPassword(session.Username, current, changed, admin: isAdmin);
            // A password that was changed may have leaked: the user's other sessions go.
            manager.PasswordChanged += session => EndSessions(session.Username, session.SessionId);
            return manager;
        }

        /// <summary>
        /// The stored user decides: a wrong password, a disabled, locked or expired account, or a
        /// non-administrator on the admin port are all wrong credentials.
        /// </summary>
        private static LoginVerdict CheckLogin(ServerManager manager, string userName, string password)
        {
            if (!UserController.ValidateUser(userName, password, validateAdmin: manager.IsAdminServerManager))
                return LoginVerdict.WrongCredentials;

            // 0 means no limit. Sessions are counted on the port being logged into.
            int most = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().MaxSessionsPerUser;
            if (most > 0 && manager.Sessions.Values.Count(s => string.Equals(s.Username, userName, StringComparison.OrdinalIgnoreCase)) >= most)
                return LoginVerdict.Refused($"{userName} already has {most} session(s) open, the most this server allows");

            return UserController.MustChangePassword(userName) ? LoginVerdict.AcceptedMustChangePassword : LoginVerdict.Accepted;
        }

        private void EndSessions(string userName, string exceptSessionId)
        {
            _fileManager?.EndSessions(userName, exceptSessionId, "The password was changed");
            _adminManager?.EndSessions(userName, exceptSessionId, "The password was changed");
        }

        /// <summary>
        /// The user's shares as they are stored now, for this session, and the user's speed limits.
        /// </summary>
        private void PublishShares(string sessionId)
        {
            ServerSessionObject? session = _fileManager?.GetSession(sessionId);
            FileServerUser? user = session == null ? null : UserController.GetUser(session.Username);
            if (session == null || user == null)
                return;
            try
            {
                FileServerCoreConfiguration config = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();
                var shares = UserController.GetUserFileShares(user.Username)
                    .OrderBy(s => s.DisplayOrder)
                    .Select(s => new FileShare
                    {
                        Name = s.Name,
                        RootPath = RootOf(s, config),
                        IsReadOnly = s.IsReadOnly,
                        IsDefault = s.IsDefault,
                        Description = s.Description,
                        Image = UserController.LoadSharePicture(s.ShareId)
                    })
                    .ToList();
                FileManager.Shares.PutShares(sessionId, user.Username, shares);

                // With UseDefault*, the server's defaults decide rather than the user's own limit.
                bool hasUl = user.UseDefaultUlSpeedLimit ? config.HasDefaultUlSpeedLimit : user.HasUlSpeedLimit;
                double ul = user.UseDefaultUlSpeedLimit ? config.DefaultUlSpeedLimit ?? 0 : user.UlSpeedLimit;
                bool hasDl = user.UseDefaultDlSpeedLimit ? config.HasDefaultDlSpeedLimit : user.HasDlSpeedLimit;
                double dl = user.UseDefaultDlSpeedLimit ? config.DefaultDlSpeedLimit ?? 0 : user.DlSpeedLimit;
                session.SetSpeedLimits(hasUl, BytesPerSecond(ul), hasDl, BytesPerSecond(dl));
            }
            catch (Exception ex)
            {
                // Raised from the socket thread that opened the session: nobody else would see it.
                Write(ServerLogLevel.Error, $"The shares of {user.Username} could not be published: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A private share is stored as "[UserShares]\NAME": NAME under the private-share folder
        /// of the settings, or under the data folder's UserShares. It is made on first use.
        /// </summary>
        private static string RootOf(Settings.Models.FileShare share, FileServerCoreConfiguration config)
        {
            const string placeholder = "[UserShares]";
            if (share.Path == null || !share.Path.StartsWith(placeholder, StringComparison.OrdinalIgnoreCase))
                return share.Path;
            string root = string.IsNullOrEmpty(config.DefaultPrivateSharePath) ? AppPaths.InServerData("UserShares") : config.DefaultPrivateSharePath;
            string folder = Path.Combine(root, share.Path[placeholder.Length..].TrimStart('\\', '/'));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The settings hold Mbit/s, as the admin tool shows speeds; the send queue takes bytes per second.</summary>
        private static int BytesPerSecond(double megabits) => (int)Math.Clamp(megabits * 1_000_000 / 8, 1, int.MaxValue - 1);

        /// <summary>Every session of both ports, as the console shows them.</summary>
        public IReadOnlyList<ServerSessionInfo> GetSessions()
        {
            var sessions = new List<ServerSessionInfo>();
            foreach (ServerManager? manager in new[] { _fileManager, _adminManager })
            {
                if (manager == null)
                    continue;
                foreach (ServerSessionObject s in manager.Sessions.Values)
                    sessions.Add(new ServerSessionInfo
                    {
                        SessionId = s.SessionId,
                        UserName = s.Username,
                        IsAdmin = manager.IsAdminServerManager,
                        ConnectionCount = s.ConnectionCount,
                        UploadRate = s.AvgTotalUploadBandwidth,
                        DownloadRate = s.AvgTotalDownloadBandwidth
                    });
            }
            return sessions;
        }

        /// <summary>Ends the session, on whichever port it is. False when there is no such session.</summary>
        public bool Disconnect(string sessionId)
        {
            ServerSessionObject? session = _fileManager?.GetSession(sessionId) ?? _adminManager?.GetSession(sessionId);
            session?.End("Disconnected by the server's operator");
            return session != null;
        }

        /// <summary>Closes both ports and every session. Does nothing the second time.</summary>
        public void Stop()
        {
            ServerManager? files, admin;
            TerminalService? terminals;
            ForwardService? forward;
            lock (_stopLock)
            {
                files = _fileManager;
                admin = _adminManager;
                _fileManager = null;
                _adminManager = null;
                terminals = _terminals;
                _terminals = null;
                forward = _forward;
                _forward = null;
            }
            if (files == null && admin == null)
                return;
            // The terminals end first, so their clients are still told why.
            terminals?.Dispose();
            // Tunnels are closed "the server is stopping" while their sessions can still be told.
            forward?.Dispose();
            // Each waits at most five seconds for its sessions to close.
            files?.Dispose();
            admin?.Dispose();
            Write(ServerLogLevel.Info, "The server has stopped");
        }

        public void Dispose() => Stop();

        private void Write(ServerLogLevel level, string message, Exception? exception = null) =>
            Log?.Invoke(new ServerLogEntry { Level = level, Message = message, Exception = exception });
    }
}
