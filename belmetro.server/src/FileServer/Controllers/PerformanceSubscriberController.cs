/*
 * Streams live server telemetry to admin sessions that subscribe to it. A client subscribes per
 * roundtrip id through Handle, is sent a snapshot of all admin and client sessions, and is then
 * pushed session added, updated and removed events from both ServerManagers. A one-shot timer also
 * sends the summed bandwidth, connection and session totals and the per-session speeds every two
 * seconds. All subscriber state is the static Subscribers map, guarded by the lock object passed
 * to Initialize, which must run before any other member is used.
 */
#region

using System.Threading;
using Microsoft.Extensions.Logging;
using belmetro.core.Common;
using belmetro.core.Server;
using belmetro.core.Utils;
using belmetro.server.FileServer.Models.Performance;

#endregion

namespace belmetro.server.FileServer.Controllers;

public static class PerformanceSubscriberController
{
    private static readonly ILogger Log = CoreLog.For("PerformanceSubscriber");
    /// <summary>
    /// Upper bound on distinct roundtrip ids kept for one session; Subscribe drops the oldest
    /// beyond it.
    /// </summary>
    private const int MaxSubscriptionsPerSession = 4;

    #region Telemetry broadcast

    // Cadence for broadcasting aggregate totals to subscribed admin sessions. Each timer tick
    // sends a ServerTotals message and the per-session transfer speeds to every subscriber.
    private static readonly Timer SubscriptionBroadcastTimer = new(_subscriptionBroadcastTimer_Elapsed, null, 2000, Timeout.Infinite);

    #endregion
    // Map: SessionId -> List of Subscription
    private static readonly Dictionary<string, List<uint?>> Subscribers = new();

    /// <summary>
    /// Set once by Initialize; outgoing messages always go out on an admin session's Performance
    /// channel, while both managers feed the session events and totals.
    /// </summary>
    private static ServerManager _adminServerManager = null;
    private static ServerManager _fileServerManager = null;
    /// <summary>
    /// Shared with the caller rather than created here, so subscriber changes and broadcasts
    /// serialize with whatever else locks this object.
    /// </summary>
    private static object _sessionListLockObject;

    /// <summary>
    /// Stores the managers and lock before wiring handlers, because a handler can fire as soon as
    /// it is attached and reads these fields.
    /// </summary>
    public static void Initialize(ServerManager adminServerManager, ServerManager fileServerManager, object sessionListLockObject)
    {
        _adminServerManager = adminServerManager;
        _fileServerManager = fileServerManager;
        _sessionListLockObject = sessionListLockObject;

        _fileServerManager.SessionAdded += _fileServerManager_SessionAdded;
        _fileServerManager.SessionChanged += _fileServerManager_SessionChanged;
        _fileServerManager.SessionRemoved += _fileServerManager_SessionRemoved;

        _adminServerManager.SessionAdded += _adminServerManager_SessionAdded;
        _adminServerManager.SessionChanged += _adminServerManager_SessionChanged;
        _adminServerManager.SessionRemoved += _adminServerManager_SessionRemoved;
    }

    /// <summary>
    /// These six adapters tag each event with the manager that raised it, so the shared handlers
    /// can label the session as Admin or Client.
    /// </summary>
    private static void _fileServerManager_SessionRemoved(string sessionId)
    {
        SessionRemoved(sessionId, _fileServerManager);
    }

    private static void _fileServerManager_SessionChanged(string sessionId)
    {
        SessionUpdated(sessionId, _fileServerManager);
    }

    private static void _fileServerManager_SessionAdded(string sessionId, string sessionName)
    {
        SessionAdded(sessionId, _fileServerManager);
    }

    private static void _adminServerManager_SessionRemoved(string sessionId)
    {
        SessionRemoved(sessionId, _adminServerManager);
    }

    private static void _adminServerManager_SessionChanged(string sessionId)
    {
        SessionUpdated(sessionId, _adminServerManager);
    }

    private static void _adminServerManager_SessionAdded(string sessionId, string sessionName)
    {
        SessionAdded(sessionId, _adminServerManager);
    }

    #region Subscription Broadcast Timer

    /// <summary>
    /// Emits the current aggregate telemetry to every active subscriber. Re-arms the timer to
    /// a 2s wait only after the broadcast completes, so a long-running broadcast can never
    /// overlap with the next tick.
    /// </summary>
    private static void _subscriptionBroadcastTimer_Elapsed(object state)
    {
        // If a tick arrives before Initialize has run, the failure is caught and logged here and
        // the timer is still re-armed, so broadcasts begin once the managers are set.
        try
        {
            BroadcastTotals();
        }
        catch (Exception ex)
        {
            Log.LogError($"Performance broadcast: {ex.Message}");
        }
        finally
        {
            SubscriptionBroadcastTimer.TryChange(2000, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Sends two messages per subscription: ServerTotals, then SessionTotals. For example, a
    /// session subscribed under three roundtrip ids receives three copies of each, each tagged with
    /// its own id.
    /// </summary>
    private static void BroadcastTotals()
    {
        // Sums both managers. With 1 admin session and 3 file sessions, Sessions is 4.
        var totals = new ServerTotals
        {
            OrphanConnections = _adminServerManager.OrphanConnectionCount + _fileServerManager.OrphanConnectionCount,
            TotalUploadSpeed = _adminServerManager.AvgTotalUploadBandwidth + _fileServerManager.AvgTotalUploadBandwidth,
            TotalDownloadSpeed = _adminServerManager.AvgTotalDownloadBandwidth + _fileServerManager.AvgTotalDownloadBandwidth,
            Sessions = _adminServerManager.Sessions.Count + _fileServerManager.Sessions.Count
        };

        // The totals are built outside the lock, and only the iteration over Subscribers is held
        // under it.
        lock (_sessionListLockObject)
        {
            foreach (var sub in Subscribers)
            {
                foreach (var roundtripId in sub.Value)
                {
                    // Each subscriber key is looked up among the admin manager's sessions, so only
                    // admin sessions can receive the telemetry.
                    var session = _adminServerManager.Sessions[sub.Key];
                    SendMessage(session.Channel(Services.Performance), null, roundtripId, (int)PerformanceCommands.ServerTotals, totals);
                }
            }
        }

        // Per-session transfer speeds.
        var perSession = new List<SessionTransferSpeed>();
        // Admin entries come first, then file-server entries, in a single list sent whole to every
        // subscription.
        foreach (var session in _adminServerManager.Sessions.Values)
        {
            perSession.Add(new SessionTransferSpeed
            {
                SessionId = session.SessionId,
                UploadSpeed = session.AvgTotalUploadBandwidth,
                DownloadSpeed = session.AvgTotalDownloadBandwidth
            });
        }

        foreach (var session in _fileServerManager.Sessions.Values)
        {
            perSession.Add(new SessionTransferSpeed
            {
                SessionId = session.SessionId,
                UploadSpeed = session.AvgTotalUploadBandwidth,
                DownloadSpeed = session.AvgTotalDownloadBandwidth
            });
        }

        // The lock is taken again, so Subscribers may have changed between the two sends of one
        // tick.
        lock (_sessionListLockObject)
        {
            foreach (var sub in Subscribers)
            {
                foreach (var roundtripId in sub.Value)
                {
                    var session = _adminServerManager.Sessions[sub.Key];
                    SendMessage(session.Channel(Services.Performance), null, roundtripId,
                        (int)PerformanceCommands.SessionTotals, perSession);
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Registers a roundtrip id for the session and always answers with a full session snapshot,
    /// even when the id was already registered.
    /// </summary>
    public static void Subscribe(string sessionId, uint? roundTripId)
    {
        lock (_sessionListLockObject)
        {
            if (!Subscribers.ContainsKey(sessionId))
                Subscribers.Add(sessionId, new List<uint?>());

            var list = Subscribers[sessionId];
            // A duplicate id leaves the list unchanged. A fifth distinct id makes five entries and
            // removes index 0, the oldest, so four remain.
            if (!list.Contains(roundTripId))
            {
                list.Add(roundTripId);
                // FIFO eviction beyond the cap.
                while (list.Count > MaxSubscriptionsPerSession)
                    list.RemoveAt(0);
            }

            // Gather and send initial session list snapshot.
            var serverSessions = new List<ServerSession>();
            // Admin sessions are flagged IsAdminUser and typed "Admin"; file-server sessions below
            // are typed "Client".
            foreach (var session in _adminServerManager.Sessions.Values)
            {
                var serverSession = new ServerSession
                {
                    Connections = session.ConnectionCount,
                    SessionId = session.SessionId,
                    Type = "Admin",
                    UserName = session.Username,
                    IsAdminUser = true
                };
                serverSessions.Add(serverSession);
            }

            foreach (var session in _fileServerManager.Sessions.Values)
            {
                var serverSession = new ServerSession
                {
                    Connections = session.ConnectionCount,
                    SessionId = session.SessionId,
                    Type = "Client",
                    UserName = session.Username,
                    IsAdminUser = false
                };
                serverSessions.Add(serverSession);
            }

            // The snapshot goes only to the requesting roundtrip id, tagged with it, not to the
            // session's other subscriptions.
            SendMessage(_adminServerManager.Sessions[sessionId].Channel(Services.Performance), null, roundTripId,
                (int)PerformanceCommands.ListAllSessions, serverSessions);
        }
    }

    /// <summary>
    /// Removes only the given roundtrip id. The session's entry stays in the map even when its list
    /// becomes empty, and an unknown session is ignored.
    /// </summary>
    public static void UnSubscribe(string sessionId, uint? roundTripId)
    {
        lock (_sessionListLockObject)
        {
            lock (_sessionListLockObject)
            {
                if (!Subscribers.ContainsKey(sessionId))
                    return;

                if (Subscribers[sessionId].Contains(roundTripId))
                    Subscribers[sessionId].Remove(roundTripId);
            }
        }
    }

    /// <summary>
    /// Removes the gone session's own subscriptions first, so the notice below is sent only to the
    /// remaining subscribers.
    /// </summary>
    public static void SessionRemoved(string sessionId, ServerManager manager)
    {
        lock (_sessionListLockObject)
        {
            if (Subscribers.ContainsKey(sessionId))
                Subscribers.Remove(sessionId);

            // Every remaining subscription gets the removed id, whichever manager it belonged to.
            foreach (var sub in Subscribers)
            {
                foreach (var roundtripId in sub.Value)
                {
                    var session = _adminServerManager.Sessions[sub.Key];
                    SendMessage(session.Channel(Services.Performance), null, roundtripId, (int)PerformanceCommands.SessionRemoved, sessionId);
                }
            }
        }
    }

    /// <summary>
    /// Reads the new session from the manager that raised the event. Type and IsAdminUser are
    /// decided by reference comparison with the admin manager.
    /// </summary>
    public static void SessionAdded(string sessionId, ServerManager manager)
    {
        lock (_sessionListLockObject)
        {
            var serverSession = new ServerSession
            {
                Connections = manager.Sessions[sessionId].ConnectionCount,
                SessionId = manager.Sessions[sessionId].SessionId,
                Type = _adminServerManager == manager ? "Admin" : "Client",
                UserName = manager.Sessions[sessionId].Username,
                IsAdminUser = _adminServerManager == manager
            };

            foreach (var sub in Subscribers)
            {
                foreach (var roundtripId in sub.Value)
                {
                    var session = _adminServerManager.Sessions[sub.Key];
                    SendMessage(session.Channel(Services.Performance), null, roundtripId, (int)PerformanceCommands.SessionAdded, serverSession);
                }
            }
        }
    }

    /// <summary>
    /// Builds the same record as SessionAdded from the raising manager and sends it as
    /// SessionUpdate to every subscription.
    /// </summary>
    public static void SessionUpdated(string sessionId, ServerManager manager)
    {
        lock (_sessionListLockObject)
        {
            var serverSession = new ServerSession
            {
                Connections = manager.Sessions[sessionId].ConnectionCount,
                SessionId = manager.Sessions[sessionId].SessionId,
                Type = _adminServerManager == manager ? "Admin" : "Client",
                UserName = manager.Sessions[sessionId].Username
            };

            foreach (var sub in Subscribers)
            {
                foreach (var roundtripId in sub.Value)
                {
                    var session = _adminServerManager.Sessions[sub.Key];
                    SendMessage(session.Channel(Services.Performance), null, roundtripId, (int)PerformanceCommands.SessionUpdate, serverSession);
                }
            }
        }
    }

    /// <summary>
    /// Command ids other than the two subscription commands fall through the switch and are
    /// ignored.
    /// </summary>
    public static void Handle(Message msg, ServerSessionObject session)
    {
        switch ((PerformanceCommands)msg.CommandId)
        {
            case PerformanceCommands.SubscribePerformance:
                Subscribe(session.SessionId, msg.ClientRoundtripId);
                break;

            case PerformanceCommands.UnSubscribePerformance:
                UnSubscribe(session.SessionId, msg.ClientRoundtripId);
                break;
        }
    }

    /// <summary>
    /// Encodes data only when it is not null, so a null payload is sent as a null byte array.
    /// </summary>
    public static void SendMessage<T>(IMessageSender sender, uint? roundtripId, uint? responseId, uint command, T data)
    {
        byte[] bytes = null;
        if (data is not null)
            bytes = Wire.Encode(data);

        // The two ids swap positions in the Send call by sender role. Callers pass null as
        // roundtripId and the subscription id as responseId, so a client-role sender gets the
        // subscription id fourth, and any other role gets it third.
        if (sender.Role == SenderRole.Client)
            sender.Send(bytes, command, roundtripId, responseId, false, false, false, true);
        else
            sender.Send(bytes, command, responseId, roundtripId, false, false, false, true);
    }
}
