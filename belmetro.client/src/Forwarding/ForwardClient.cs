using belmetro.core.Common;
using belmetro.server.Forwarding;
using belmetro.server.Forwarding.CommunicationObjects;

namespace belmetro.client.Forwarding;

/// <summary>
/// The client's half of the tunnels (service 6): asks which tunnels this account may use and opens
/// connections through them. Each connection is a <see cref="ForwardStream"/>, as on the server, so
/// both ends order, acknowledge and close it the same way.
/// </summary>
public sealed class ForwardClient : IMessageReceiver, IDisposable
{
    /// <summary>A list or an open the server leaves unanswered this long fails rather than hangs.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

    private readonly object _lock = new();
    /// <summary>Answers awaited, by the reference their request carried.</summary>
    private readonly Dictionary<int, TaskCompletionSource<object>> _waiting = new();
    private readonly Dictionary<uint, ForwardStream> _streams = new();
    /// <summary>
    /// The connection's messages may pass its Opened on another of the session's connections; they
    /// wait here for it, and only while some open is unanswered.
    /// </summary>
    private readonly Dictionary<uint, List<Action<ForwardStream>>> _early = new();
    private int _reference;
    private int _opening;
    private bool _disposed;

    /// <summary>Takes the session's forwarding channel, e.g. <c>ClientManager.Channel(Services.Forwarding)</c>.</summary>
    public ForwardClient(IMessageSender channel)
    {
        channel.SubscribeMessages(this);
    }

    public uint RoundtripId { get; set; }
    public IMessageSender Communicator { get; set; }

    public void Initialize() { }

    public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

    /// <summary>Whether the server gives this account its own desktop over RDP and as its built-in desktop, as the last list said.</summary>
    public (bool Rdp, bool Vnc) Desktops { get; private set; }

    /// <summary>The tunnels the server gives this account; <see cref="Desktops"/> takes what it says of its own desktop.</summary>
    public async Task<IReadOnlyList<TunnelInfo>> ListAsync()
    {
        var (reference, answer) = Ask();
        Send(ForwardCommands.List, new ForwardListRequest { Reference = reference });
        var list = (ForwardList)await Answer(reference, answer, CancellationToken.None).ConfigureAwait(false);
        Desktops = (list.Rdp, list.Vnc);
        return list.Tunnels;
    }

    /// <summary>
    /// A connection through the named tunnel, or to the server's own desktop by
    /// <see cref="belmetro.server.Desktop.DesktopSources.BuiltInTunnelPrefix"/>; a refusal throws with the
    /// server's reason.
    /// </summary>
    public async Task<Stream> OpenAsync(string tunnel, CancellationToken cancellationToken = default)
    {
        var (reference, answer) = Ask();
        lock (_lock) _opening++;
        try
        {
            Send(ForwardCommands.Open, new ForwardOpen { Reference = reference, Tunnel = tunnel });
            switch (await Answer(reference, answer, cancellationToken).ConfigureAwait(false))
            {
                case ForwardRefused refused:
                    throw new IOException(refused.Reason ?? "The server refused the tunnel " + tunnel);
                case ForwardStream stream:
                    return stream;
                default:
                    throw new IOException("The server gave an answer that is not an open");
            }
        }
        finally
        {
            lock (_lock)
                // Messages that waited for an open nobody is making any more will find no stream.
                if (--_opening == 0) _early.Clear();
        }
    }

    private (int Reference, TaskCompletionSource<object> Answer) Ask()
    {
        var answer = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var reference = ++_reference;
            _waiting[reference] = answer;
            return (reference, answer);
        }
    }

    private async Task<object> Answer(int reference, TaskCompletionSource<object> answer, CancellationToken cancellationToken)
    {
        try
        {
            return await answer.Task.WaitAsync(AnswerTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new IOException($"The server did not answer in {AnswerTimeout.TotalSeconds:0} seconds");
        }
        finally
        {
            // An answer that comes after this finds nobody waiting; an Opened among them is closed.
            lock (_lock) _waiting.Remove(reference);
        }
    }

    public void ReceiveMessage(Message msg)
    {
        switch ((ForwardCommands)msg.CommandId)
        {
            case ForwardCommands.Listed:
            {
                var list = Wire.Decode<ForwardList>(msg);
                Waiting(list.Reference)?.TrySetResult(list);
                break;
            }
            case ForwardCommands.Refused:
            {
                var refused = Wire.Decode<ForwardRefused>(msg);
                Waiting(refused.Reference)?.TrySetResult(refused);
                break;
            }
            case ForwardCommands.Opened:
                Opened(Wire.Decode<ForwardOpened>(msg));
                break;
            case ForwardCommands.Data:
            {
                var d = Wire.Decode<ForwardData>(msg);
                On(d.Stream, s => s.Received(d.Sequence, d.Data ?? []));
                break;
            }
            case ForwardCommands.Ack:
            {
                var a = Wire.Decode<ForwardAck>(msg);
                On(a.Stream, s => s.Acknowledged(a.Bytes));
                break;
            }
            case ForwardCommands.Close:
            {
                var c = Wire.Decode<ForwardClose>(msg);
                On(c.Stream, s => s.ClosedByOtherSide(c.Sequences, c.Reason ?? "closed by the server"));
                break;
            }
        }
    }

    private TaskCompletionSource<object>? Waiting(int reference)
    {
        lock (_lock) return _waiting.GetValueOrDefault(reference);
    }

    private void Opened(ForwardOpened opened)
    {
        // The open's piece zero was the preamble, so what this side sends starts at one.
        var stream = new ForwardStream(opened.Stream,
            d => Send(ForwardCommands.Data, d),
            a => Send(ForwardCommands.Ack, a),
            c => Send(ForwardCommands.Close, c),
            firstSequence: 1);
        stream.Ended += s => { lock (_lock) _streams.Remove(s.Id); };
        TaskCompletionSource<object>? answer;
        List<Action<ForwardStream>>? early;
        lock (_lock)
        {
            answer = _disposed ? null : _waiting.GetValueOrDefault(opened.Reference);
            _early.Remove(opened.Stream, out early);
            if (answer != null)
                _streams[stream.Id] = stream;
        }
        if (answer == null)
        {
            // Nobody waits for it any more (given up, or this client is closing): the server is told.
            stream.Close("the client no longer wanted the connection");
            return;
        }
        foreach (var act in early ?? [])
            act(stream);
        answer.TrySetResult(stream);
    }

    /// <summary>Hands the message to its connection, or keeps it for a connection whose Opened has not come yet.</summary>
    private void On(uint id, Action<ForwardStream> act)
    {
        ForwardStream? stream;
        lock (_lock)
        {
            if (!_streams.TryGetValue(id, out stream))
            {
                if (_opening > 0)
                {
                    if (!_early.TryGetValue(id, out var list))
                        _early[id] = list = [];
                    list.Add(act);
                }
                return;
            }
        }
        act(stream);
    }

    private void Send<T>(ForwardCommands command, T message)
    {
        var channel = Communicator ?? throw new IOException("The connection to the server is closed");
        channel.Send(Wire.Encode(message), (uint)command, RoundtripId);
    }

    /// <summary>Closes every connection and stops listening to the channel.</summary>
    public void Dispose()
    {
        List<ForwardStream> open;
        List<TaskCompletionSource<object>> waiting;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            open = [.. _streams.Values];
            waiting = [.. _waiting.Values];
        }
        foreach (var stream in open)
            stream.Close("the client closed the connection");
        foreach (var answer in waiting)
            answer.TrySetException(new IOException("The client was closed"));
        try { Communicator?.UnSubscribeMessages(this); } catch (Exception) { }
    }
}
