/*
 * Hosts a terminal emulator view whose shell runs on the server, driven over a message channel
 * that the window subscribes to when it opens. Initialize posts a TerminalOpen tagged with a fresh
 * reference, and ReceiveMessage decodes the server's replies on the receive loop and posts the
 * work to the UI thread. Output chunks are put back in sequence order under a lock, shown, and
 * acknowledged every 32 KiB. Keystrokes go back as numbered Data messages. An exit only ends the
 * window once every output sequence it counts has been delivered, and ConnectionLost followed by
 * Reattach resets all session state so that a new shell opens.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using belmetro.core.Common;
using belmetro.server.Terminals;
using belmetro.server.Terminals.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A terminal open into a share folder on the server: a native window with the emulator and its status
/// bar, one per terminal. It asks the server for a shell with <c>TerminalCommands.Open</c>,
/// with the login user when there is one, and talks to it through the window's own rpc session.
/// </summary>
public sealed class RemoteTerminalWindow : Window, IMessageReceiver
{
    public string ShareId { get; private set; }

    /// <summary>
    /// The folder's share id changed, a rename: the open terminal follows it instead of dying.
    /// </summary>
    public void ShareMoved(string id)
    {
        // Only Initialize reads ShareId, so a new id takes effect at the next open, such as the
        // one Reattach starts.
        ShareId = id;
    }
    public string ShareName { get; }
    public string RemotePath { get; }
    public string LoginUser { get; }            // null: the account the server defaults to
    public TerminalView View { get; }
    /// <summary>
    /// Live means the server's Opened reply has set a session and nothing has ended it since; Send,
    /// Typed, SendResize and Detach check it before talking to the shell.
    /// </summary>
    public bool IsLive => _session != 0 && !_ended;

    /// <summary>
    /// 32768 bytes: Show sends an Ack once this much output has been shown since the last one.
    /// </summary>
    private const int AckEvery = 32 * 1024;
    private readonly ActivityLog _log;
    private IMessageSender _channel;
    private uint _session;
    private bool _ended;
    private int _reference;
    private long _typedSequence;
    /// <summary>
    /// A reorder buffer built with 1024, 4L &lt;&lt; 20 and each chunk's length as its size; Accept
    /// hands back the chunks that are ready in order, and Delivered is read when deciding whether
    /// an exit can be shown.
    /// </summary>
    private static InOrder<byte[]> NewOutput() => new(1024, 4L << 20, b => b.Length);
    private InOrder<byte[]> _output = NewOutput();
    private readonly object _outputLock = new();
    /// <summary>
    /// (4 &lt;&lt; 20) / 16 = 262144 bytes; a Data packet longer than this is treated as a protocol
    /// break.
    /// </summary>
    private const int MaxOutputMessage = (4 << 20) / 16;
    private bool _lost;
    private long _taken;
    private long _acknowledged;
    private TerminalExit _exit;
    private readonly DispatcherTimer _resizeTimer = new() { Interval = System.TimeSpan.FromMilliseconds(120) };
    private string _baseTitle;
    private readonly TextBlock _status;
    public int? ExitCode { get; private set; }
    public string Status => _status.Text ?? string.Empty;

    public RemoteTerminalWindow(IMessageSender channel, string shareId, string shareName, string remotePath, ActivityLog log = null, string loginUser = null)
    {
        _channel = channel;
        ShareId = shareId;
        ShareName = shareName;
        RemotePath = remotePath;
        _log = log;
        LoginUser = loginUser;
        Width = 900;
        Height = 560;
        MinWidth = 320;
        MinHeight = 200;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
        _baseTitle = ShareName + ":" + RemotePath;
        Title = _baseTitle + " - BelmeTro Terminal";
        View = new TerminalView
        {
            Margin = new Avalonia.Thickness(4, 2, 0, 0),
        };
        View.Input += Typed;
        // Each grid change restarts the 120 ms timer, so a window drag sends only one Resize,
        // after the grid has stayed still for 120 ms.
        View.GridResized += (_, _) => { _resizeTimer.Stop(); _resizeTimer.Start(); };
        // An empty or blank title from the shell puts back the default title.
        View.TitleChanged += title => Title = string.IsNullOrWhiteSpace(title) ? _baseTitle + " - BelmeTro Terminal" : title + " - " + _baseTitle;
        // The timer is stopped on its first tick, so it fires once per burst of resizes.
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); SendResize(); };

        _status = new TextBlock
        {
            FontSize = 12,
            Margin = new Avalonia.Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        var Bar = new Border
        {
            Height = 22,
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
            Child = _status,
        };
        DockPanel.SetDock(Bar, Dock.Bottom);
        Content = new DockPanel { Children = { Bar, View } };

        // The channel is subscribed only once the window is shown, and closing the window always
        // detaches it.
        Opened += delegate { Attach(); View.Focus(); };
        Closed += (_, _) => Detach("the window was closed");

        Say(LoginUser is null
            ? "Opening a terminal in " + _baseTitle + "..."
            : $"Opening a login terminal in {_baseTitle}, as {LoginUser}: the server machine will ask for the password...");
    }

    private string Where => ShareName + ":" + RemotePath;

    #region IMessageReceiver
    public uint RoundtripId { get; set; }
    /// <summary>
    /// Set from outside through IMessageReceiver; Send and Initialize both read it, so a null
    /// Communicator means nothing reaches the server.
    /// </summary>
    public IMessageSender Communicator { get; set; }
    #endregion

    private void Attach()
    {
        try { _channel?.SubscribeMessages(this); }
        catch (System.Exception e) { Ended("Could not reach the server: " + e.Message, error: true); }
    }

    private void Detach(string why)
    {
        // Detach sends Close only while live, and it marks the window ended before unsubscribing;
        // Communicator is cleared so any later Send does nothing.
        _resizeTimer.Stop();
        if (IsLive)
        {
            Send(TerminalCommands.Close, new TerminalClose { Session = _session });
            _log?.Status("Terminal in " + Where + " closed: " + why);
        }
        _ended = true;
        try { _channel?.UnSubscribeMessages(this); } catch { /* the channel may already be going */ }
        _channel = null;
        Communicator = null;
    }

    /// <summary>
    /// The back channel went down: the shell on the server ends with the connection. Say it, and leave
    /// the rpc session to <see cref="Reattach"/>, which follows the client's new channel with a new shell.
    /// </summary>
    public void ConnectionLost()
    {
        // A terminal that has already ended leaves _lost false, so a later Reattach does not
        // reopen it.
        if (_ended)
        {
            return;
        }
        try { _channel?.UnSubscribeMessages(this); } catch { }
        _channel = null;
        Communicator = null;
        _lost = true;
        Ended("Connection lost: the shell on the server ended with it. A new one opens here when the client has reconnected.", error: true);
    }

    /// <summary>
    /// The client reconnected: this window follows the channel from here. The session on the server is
    /// gone, so a shell opens anew in the same folder.
    /// </summary>
    public void Reattach(IMessageSender channel)
    {
        if (!_lost)
        {
            return;
        }
        // The new reorder buffer and the zeroed counters make output numbering start over for the
        // new shell; _session = 0 lets Initialize send a new Open.
        _lost = false;
        lock (_outputLock)
        {
            _output = NewOutput();
            _taken = 0;
            _acknowledged = 0;
        }
        _session = 0;
        _typedSequence = 0;
        _exit = null;
        ExitCode = null;
        _ended = false;
        _channel = channel;
        View.WriteLocal("\r\n\x1b[0m\x1b[90m[Connected again: a new shell]\x1b[0m\r\n");
        Say(LoginUser is null
            ? "Connected again: opening a new terminal in " + _baseTitle + "..."
            : "Connected again: opening a new login terminal as " + LoginUser + "...");
        Attach();
    }

    public void Initialize()
    {
        // It is called off this window's thread, and it writes the command channel.
        Dispatcher.UIThread.Post(() =>
        {
            var communicator = Communicator;
            // No channel yet, a session already open, or an ended window: no Open is sent, so a
            // repeated call cannot open a second shell.
            if (communicator is null || _session != 0 || _ended)
            {
                return;
            }
            // The reference is kept non-negative, and it is fresh for each open; Opened and
            // Refused replies are matched against it, so a reply to an earlier request is ignored.
            _reference = System.Environment.TickCount & int.MaxValue;
            _log?.Command(LoginUser is null ? "Open a terminal in " + Where : "Open a login terminal in " + Where + ", as " + LoginUser);
            communicator.Send(Wire.Encode(new TerminalOpen
            {
                Reference = _reference,
                ShareId = ShareId,
                Path = RemotePath,
                Cols = View.Cols,
                Rows = View.Rows,
                Mode = LoginUser is null ? TerminalMode.ServerAccount : TerminalMode.Login,
                LoginUser = LoginUser,
            }), (uint)TerminalCommands.Open, RoundtripId);
        });
    }

    public void SendStreamStopped(uint sendId, uint messageId, uint commandId)
    {
        // A terminal moves no file body.
    }

    public void ReceiveMessage(Message msg)
    {
        switch ((TerminalCommands)msg.CommandId)
        {
            case TerminalCommands.Opened:
                {
                    var opened = Wire.Decode<TerminalOpened>(msg);
                    // It comes in on the receive loop: decoding is all it does there.
                    Dispatcher.UIThread.Post(() => OpenedOnServer(opened));
                    break;
                }
            case TerminalCommands.Refused:
                {
                    var refused = Wire.Decode<TerminalRefused>(msg);
                    // The window stays open with the reason.
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Refused counts only before a session is known, and only for this
                        // window's own request.
                        if (refused.Reference != _reference || _session != 0)
                        {
                            return;
                        }
                        var Reason = refused.Reason ?? "The server refused";
                        _log?.Error("No terminal in " + Where + ": " + Reason);
                        Ended("No terminal: " + Reason, error: true);
                    });
                    break;
                }
            case TerminalCommands.Data:
                {
                    var data = Wire.Decode<TerminalData>(msg);
                    lock (_outputLock)
                    {
                        // While _session is still 0, output from any session is accepted, so bytes
                        // that arrive before the posted Opened has run on the UI thread are not
                        // dropped.
                        if (data.Session != _session && _session != 0)
                        {
                            return;
                        }
                        var Packet = data.Data ?? System.Array.Empty<byte>();
                        System.Collections.Generic.IReadOnlyList<byte[]> Ready;
                        try
                        {
                            if (Packet.Length > MaxOutputMessage)
                            {
                                throw new System.InvalidOperationException($"{Packet.Length:N0} bytes of output in one message");
                            }
                            // Accept runs under _outputLock because Reattach swaps the buffer on
                            // the UI thread, and EndIfDrained reads Delivered there.
                            Ready = _output.Accept(data.Sequence, Packet);
                        }
                        catch (System.InvalidOperationException e)
                        {
                            // The output broke the protocol: the terminal is closed with the reason.
                            Dispatcher.UIThread.Post(() => Broken(e.Message));
                            return;
                        }
                        if (Ready.Count > 0)
                        {
                            // Ready may hold several chunks when one packet fills a gap in the
                            // sequence; they are shown on the UI thread in the order Accept
                            // returned them.
                            Dispatcher.UIThread.Post(() => Show(Ready));
                        }
                    }
                    break;
                }
            case TerminalCommands.Exit:
                {
                    var exit = Wire.Decode<TerminalExit>(msg);
                    Dispatcher.UIThread.Post(() =>
                    {
                        // An exit is stored only for the current session, and the window is not
                        // ended until the output counted by Sequences has been delivered.
                        if (exit.Session != _session)
                        {
                            return;
                        }
                        _exit = exit;
                        EndIfDrained();
                    });
                    break;
                }
        }
    }

    private void OpenedOnServer(TerminalOpened opened)
    {
        if (opened.Reference != _reference || _session != 0 || _ended)
        {
            return;
        }
        _session = opened.Session;
        // From here on, the title shows account@host:share+path.
        _baseTitle = $"{opened.Account}@{opened.Host}:{ShareName}{RemotePath}";
        Title = _baseTitle + " - BelmeTro Terminal";
        Say($"{opened.Shell} as {opened.Account} on {opened.Host}, in {Where}");
        _log?.Response($"Terminal open in {Where}: {opened.Shell} as {opened.Account}@{opened.Host}");
        // Resizes made before the session was known were dropped by the IsLive check, so the
        // current grid is sent now.
        SendResize();
        View.Focus();
    }

    private void Show(System.Collections.Generic.IReadOnlyList<byte[]> chunks)
    {
        foreach (var Chunk in chunks)
        {
            View.Write(Chunk);
            _taken += Chunk.Length;
        }
        // Example: chunks of 20000 and then 15000 bytes bring _taken to 35000; 35000 - 0 ≥ 32768,
        // so an Ack with Bytes 35000 is sent and _acknowledged becomes 35000.
        if (_taken - _acknowledged >= AckEvery && IsLive)
        {
            _acknowledged = _taken;
            Send(TerminalCommands.Ack, new TerminalAck { Session = _session, Bytes = _taken });
        }
        // Checked after each batch, so an exit that came in early takes effect once the last chunk
        // of output has been shown.
        EndIfDrained();
    }

    /// <summary>The shell has exited and every byte it wrote has been shown: the window is told.</summary>
    private void EndIfDrained()
    {
        if (_exit is null || _ended)
        {
            return;
        }
        long delivered;
        lock (_outputLock)
        {
            delivered = _output.Delivered;
        }
        // Output is still missing, so the exit waits; Show calls back here after the next batch.
        if (delivered < _exit.Sequences)
        {
            return;
        }
        ExitCode = _exit.Code;
        // A non-empty Reason means the server ended the shell rather than the shell exiting by
        // itself, and it is shown as an error.
        if (!string.IsNullOrEmpty(_exit.Reason))
        {
            _log?.Error("Terminal in " + Where + " closed by the server: " + _exit.Reason);
            Ended("The server closed the terminal: " + _exit.Reason + ".", error: true);
            return;
        }
        _log?.Status($"Terminal in {Where} ended, exit code {_exit.Code}");
        Ended($"The shell has exited (exit code {_exit.Code}). Close the window, or open another terminal from the file list.", false);
    }

    /// <summary>The server sent something the protocol does not allow: the window says so, and stops.</summary>
    private void Broken(string why)
    {
        if (_ended)
        {
            return;
        }
        if (IsLive)
        {
            // Close is sent first so the server stops the shell before the window marks itself
            // ended.
            Send(TerminalCommands.Close, new TerminalClose { Session = _session });
        }
        _log?.Error("Terminal in " + Where + " closed: the server sent " + why);
        Ended("The terminal was closed: the server sent " + why + ".", error: true);
    }

    private void Ended(string message, bool error)
    {
        _ended = true;
        // Once ended, the view takes no more keystrokes, and IsLive turns false, so Typed sends
        // nothing.
        View.AcceptsInput = false;
        // ANSI colour 31 (red) for errors or 90 (grey) otherwise, with resets before and after, on
        // a line of its own.
        View.WriteLocal($"\r\n\x1b[0m\x1b[{(error ? "31" : "90")}m[{message}]\x1b[0m\r\n");
        Say(message, error);
    }

    private void Typed(byte[] bytes)
    {
        if (!IsLive)
        {
            return;
        }
        // A paste goes in pieces of 16 KiB at most
        for (var At = 0; At < bytes.Length; At += 16384)
        {
            // A 40000-byte paste goes as 16384, 16384 and 7232 bytes, each with the next
            // _typedSequence. Input of at most 16384 bytes is sent as the same array in a single
            // message, and an empty one sends nothing.
            byte[] Chunk = bytes.Length <= 16384 ? bytes : bytes.AsSpan(At, System.Math.Min(16384, bytes.Length - At)).ToArray();
            Send(TerminalCommands.Data, new TerminalData { Session = _session, Sequence = _typedSequence++, Data = Chunk });
        }
    }

    private void SendResize()
    {
        if (IsLive)
        {
            Send(TerminalCommands.Resize, new TerminalResize { Session = _session, Cols = View.Cols, Rows = View.Rows });
        }
    }

    private void Send<T>(TerminalCommands command, T message)
    {
        var communicator = Communicator;
        if (communicator is null)
        {
            return;
        }
        // A failed send is reported in the status bar and is not thrown to the caller.
        try { communicator.Send(Wire.Encode(message), (uint)command, RoundtripId); }
        catch (System.Exception e) { Say("Could not send to the server: " + e.Message, error: true); }
    }

    private void Say(string text, bool error = false)
    {
        // It is also the tooltip, because a label that the window cannot fit is cut
        _status.Text = text;
        // Normal text goes back to the same grey used when the status bar is built.
        _status.Foreground = error ? ErrorBrush : new SolidColorBrush(Color.FromRgb(170, 170, 170));
        ToolTip.SetTip(_status, text);
    }
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#E53935"));
}
