/*
 * Shows live server sessions and transfer speeds in an admin view by listening on the server's
 * performance channel and applying each decoded notice to a bound list of rows. Watch swaps the
 * connection, unsubscribing any previous one and clearing the rows. When the connection is
 * approved, Initialize asks the server to start sending. ReceiveMessage moves each payload to the
 * UI thread, where Apply switches on the command id to fill, add, remove or update rows and to
 * refresh the totals labels. The detail panel is redrawn from the selected row after changes that
 * can touch it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using belmetro.avalonia.common.Threading;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.server;
using belmetro.server.FileServer;
using belmetro.server.FileServer.Models.Performance;
using belmetro.server.Settings.Controllers;

namespace belmetro.avalonia.admintool.ServerManager;

public partial class ServerPerformanceView : UserControl, IMessageReceiver, IDisposable
{
    /// <summary>
    /// Used for both subscribing and unsubscribing, so the two always target the same channel.
    /// </summary>
    private const ushort PerformanceChannel = Services.Performance;

    private ClientManager? _connection;
    private bool _disposed;
    /// <summary>
    /// This collection is the list's ItemsSource, so adding, removing or clearing rows updates the
    /// list directly.
    /// </summary>
    private readonly ObservableCollection<SessionRow> _sessions = [];

    public ServerPerformanceView()
    {
        InitializeComponent();
        listSessions.ItemsSource = _sessions;
    }

    /// <summary>
    ///     Subscribes the view to the performance events the server sends once the
    ///     connection is approved.
    /// </summary>
    public void Watch(ClientManager? connection)
    {
        // Detaching first means the view is never subscribed on two connections, and passing null
        // just detaches.
        Unwatch();
        _connection = connection;
        _sessions.Clear();
        _connection?.Channel(PerformanceChannel).SubscribeMessages(this);
    }

    private void Unwatch()
    {
        if (_connection == null)
        {
            return;
        }

        // A failed unsubscribe is swallowed so the reference below is still cleared.
        try
        {
            _connection.Channel(PerformanceChannel).UnSubscribeMessages(this);
        }
        catch (Exception)
        {
        }

        _connection = null;
    }

    public void Log(string line)
    {
        var entry = $"{DateTime.Now:HH:mm:ss}  {line}";
        // The first entry gets no leading line break, and later entries are appended after a CRLF.
        tbLog.Text = string.IsNullOrEmpty(tbLog.Text) ? entry : tbLog.Text + "\r\n" + entry;
    }

    private void ListSessions_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ShowSession();
    }

    private void ShowSession()
    {
        var row = listSessions.SelectedItem as SessionRow;
        sessionDetail.IsEnabled = row != null;
        tbSessionId.Text = row?.SessionId ?? string.Empty;
        tbSessionUser.Text = row?.UserName ?? string.Empty;
        tbSessionClient.Text = row?.ClientType ?? string.Empty;
        tbSessionConnections.Text = row?.Connections.ToString() ?? string.Empty;
        tbSessionSpeed.Text = row == null ? string.Empty : $"U:{row.Up}   D:{row.Down}";
    }

    #region IMessageReceiver implementation

    public uint RoundtripId { get; set; }

    public IMessageSender? Communicator { get; set; }

    /// <summary>
    ///     Sent when the server connection is approved, so that client communication
    ///     channel of the admin user will be subscribed to performance messages.
    /// </summary>
    public void Initialize()
    {
        var communicator = Communicator;
        if (communicator == null)
        {
            return;
        }

        // The subscribe request carries only the command id and the roundtrip id, with no payload.
        FileServerCoreConfigurationController.SendMessage<object>(
            communicator,
            RoundtripId,
            null,
            (uint)PerformanceCommands.SubscribePerformance,
            null);
    }

    public void SendStreamStopped(uint sendId, uint messageId, uint commandId)
    {
        // Do nothing. Performance notifications are not sent as a stream.
    }

    public void ReceiveMessage(Message msg)
    {
        if (msg?.Data == null)
        {
            return;
        }

        // The command and bytes are taken before posting, so the queued work uses these values and
        // not msg itself.
        var command = (PerformanceCommands)msg.CommandId;
        var data = msg.Data!;
        // Rows and controls are changed on the UI thread, and any exception from decoding or
        // applying a notice is swallowed so one bad notice does not stop later ones.
        Ui.Post(() =>
        {
            try
            {
                Apply(command, data);
            }
            catch (Exception)
            {
            }
        });
    }

    private void Apply(PerformanceCommands command, byte[] data)
    {
        switch (command)
        {
            case PerformanceCommands.ListAllSessions:
            {
                // A full listing replaces every row, and Add drops repeated session ids within the
                // same listing.
                _sessions.Clear();
                foreach (var session in Wire.Decode<List<ServerSession>>(data) ?? [])
                {
                    Add(session);
                }

                break;
            }
            case PerformanceCommands.SessionAdded:
                Add(Wire.Decode<ServerSession>(data));
                break;
            case PerformanceCommands.SessionRemoved:
            {
                var sessionId = Wire.Decode<string>(data);
                // Rows are matched by SessionId, and an unknown id changes nothing. The detail
                // panel is still redrawn so it follows the selection after the removal.
                var row = _sessions.FirstOrDefault(s => s.SessionId == sessionId);
                if (row != null)
                {
                    _sessions.Remove(row);
                }

                ShowSession();
                break;
            }
            case PerformanceCommands.SessionUpdate:
            {
                var session = Wire.Decode<ServerSession>(data);
                var row = _sessions.FirstOrDefault(s => s.SessionId == session?.SessionId);
                // Updates apply only to sessions already listed. An unknown session is not added,
                // and the speeds are left unchanged. The admin flag is kept from the opening
                // notice: update notices do not carry it.
                if (session != null && row != null)
                {
                    row.UserName = session.UserName;
                    row.ClientType = session.Type;
                    row.Connections = session.Connections;
                    ShowSession();
                }

                break;
            }
            case PerformanceCommands.ServerTotals:
            {
                var report = Wire.Decode<ServerTotals>(data);
                if (report != null)
                {
                    // Server-wide speeds use the same Rate formatting as the per-session rows.
                    lblSpeeds.Text =
                        $"U:{SessionRow.Rate(report.TotalUploadSpeed)}   " +
                        $"D:{SessionRow.Rate(report.TotalDownloadSpeed)}";
                    lblSessions.Text = $"Connected Sessions: {report.Sessions}";
                    lblOrphans.Text = $"Orphan Connections: {report.OrphanConnections}";
                }

                break;
            }
            case PerformanceCommands.SessionTotals:
            {
                // A payload that decodes to null is treated as an empty list.
                var speeds = Wire.Decode<List<SessionTransferSpeed>>(data) ?? [];
                foreach (var speed in speeds)
                {
                    // Speeds for sessions not in the list are dropped. For example, a notice for
                    // ids A and X with only A listed updates A alone.
                    var row = _sessions.FirstOrDefault(s => s.SessionId == speed.SessionId);
                    if (row != null)
                    {
                        row.UploadSpeed = speed.UploadSpeed;
                        row.DownloadSpeed = speed.DownloadSpeed;
                    }
                }

                ShowSession();
                break;
            }
        }
    }

    /// <summary>
    /// New rows start with the row type's default speeds until a SessionTotals notice sets them.
    /// </summary>
    private void Add(ServerSession? session)
    {
        // Null sessions and ids already listed are ignored, so a repeated SessionAdded never
        // duplicates a row.
        if (session == null || _sessions.Any(s => s.SessionId == session.SessionId))
        {
            return;
        }

        _sessions.Add(new SessionRow
        {
            SessionId = session.SessionId,
            UserName = session.UserName,
            IsAdminUser = session.IsAdminUser,
            ClientType = session.Type,
            Connections = session.Connections
        });
    }

    #endregion

    public void Dispose()
    {
        // Repeated calls are no-ops, so the connection is unsubscribed at most once here.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Unwatch();
    }
}
