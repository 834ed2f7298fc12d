/*
 * Shows the tunnels a ForwardClient lists and lets each one be opened as a local port. AttachAsync
 * stores the client and log, then RefreshAsync fetches the list. Each open tunnel is a
 * LocalForward kept in _open under its name, and Detach disposes them all. Show rebuilds every row
 * from _tunnels and _open, so each change of state ends by calling Show. A forward's Changed event
 * redraws only while that forward is still the open one for its tunnel.
 */
#nullable enable

using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using belmetro.avalonia.common.Threading;
using belmetro.client.Forwarding;
using belmetro.server.Forwarding.CommunicationObjects;
using belmetro.server.Settings.Models;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The Tunnels tab: every tunnel the server offers this account, and the command
/// to open one.
///
/// Clicking Connect opens a local TCP port on 127.0.0.1 and relays what is
/// dialled there through the tunnel.
/// </summary>
public sealed class TunnelsView : DockPanel
{
    /// <summary>Asks for a remote desktop tunnel to be shown in a window of its own. <c>(tunnel, kind)</c>.</summary>
    public event Action<string, int>? ViewRequested;

    /// <summary>
    /// Tunnels of this kind get the remote desktop label and a View button.
    /// </summary>
    private const int RdpKind = (int)TunnelKind.Rdp;

    private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#808080"), 1);
    private static readonly IBrush OpenBrush = new SolidColorBrush(Color.Parse("#2E9E44"), 1);

    private readonly StackPanel _rows = new() { Spacing = 2, Margin = new Thickness(5) };
    private readonly TextBlock _status = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0),
        Foreground = DimBrush
    };
    private readonly Button _refresh = new() { Content = "Refresh", Padding = new Thickness(10, 2), IsEnabled = false };
    /// <summary>
    /// Names are matched ignoring case, the same way RefreshAsync matches listed names when it
    /// closes ports.
    /// </summary>
    private readonly Dictionary<string, LocalForward> _open =
        new(StringComparer.OrdinalIgnoreCase);

    private ForwardClient? _client;
    private ActivityLog? _log;
    /// <summary>
    /// Starts empty rather than null, so Show can build rows before any list arrives.
    /// </summary>
    private IReadOnlyList<TunnelInfo> _tunnels = Array.Empty<TunnelInfo>();

    public TunnelsView()
    {
        _refresh.Click += async (_, _) => await RefreshAsync();

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 3) };
        header.Children.Add(_refresh);
        header.Children.Add(_status);
        // The header is docked first because the DockPanel's last child, the scrolling row list,
        // fills the space that remains.
        DockPanel.SetDock(header, Dock.Bottom);
        Children.Add(header);
        Children.Add(new ScrollViewer { Content = _rows });

        Show("Not connected");
    }

    public IReadOnlyDictionary<string, LocalForward> Open => _open;
    public IReadOnlyList<TunnelInfo> Tunnels => _tunnels;

    /// <summary>Fetches the list of tunnels; reports why if this server does not offer them.</summary>
    public async Task AttachAsync(ForwardClient? client, ActivityLog? log)
    {
        // Detaching first disposes any ports opened through the previous client before the new one
        // is stored.
        Detach();
        _client = client;
        _log = log;
        if (client is null)
        {
            Show("This server does not offer tunnels");
            return;
        }
        // Refresh stays disabled whenever there is no client.
        _refresh.IsEnabled = true;
        await RefreshAsync();
    }

    public void Detach()
    {
        // Each forward is disposed before the dictionary is cleared, so no port is left open
        // without an entry.
        foreach (var forward in _open.Values) forward.Dispose();
        _open.Clear();
        _client = null;
        _tunnels = Array.Empty<TunnelInfo>();
        _refresh.IsEnabled = false;
        Show("Not connected");
    }

    public async Task RefreshAsync()
    {
        // The client is copied so that, after the await, the code can tell whether Detach or
        // another AttachAsync replaced it.
        var client = _client;
        if (client is null) return;
        try
        {
            _tunnels = await client.ListAsync();
        }
        catch (Exception ex)
        {
            // On failure _tunnels keeps its previous list, and the rows are redrawn under the
            // error text.
            _log?.Error("Could not list the tunnels: " + ex.Message);
            Show("Could not list the tunnels: " + ex.Message);
            return;
        }
        if (client != _client) return; // disconnected meanwhile

        // Close the ports of tunnels the server no longer lists.
        foreach (var name in _open.Keys.Where(n => !_tunnels.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // The names were copied with ToList first, because removing entries while enumerating
            // the dictionary's keys would throw.
            _open[name].Dispose();
            _open.Remove(name);
        }
        // For example, 0 tunnels gives the long message, 1 gives "1 tunnel" and 3 gives "3
        // tunnels".
        Show(_tunnels.Count == 0
            ? "No tunnels for this account. The server's administrator makes them and gives them to accounts."
            : _tunnels.Count == 1 ? "1 tunnel" : $"{_tunnels.Count} tunnels");
    }

    /// <summary>
    /// Callers that only need a redraw pass the current status text back in.
    /// </summary>
    private void Show(string status)
    {
        _status.Text = status;
        _rows.Children.Clear();
        foreach (var tunnel in _tunnels) _rows.Children.Add(Row(tunnel));
    }

    private Control Row(TunnelInfo tunnel)
    {
        // A tunnel with no name gets the empty string as its key in _open.
        var name = tunnel.Name ?? string.Empty;
        _open.TryGetValue(name, out var forward);
        var isRemoteDesktop = tunnel.Kind == RdpKind;

        // The columns hold the name, the kind, the address or description, then Copy address,
        // Connect and View.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,110,*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 1)
        };
        row.Children.Add(Cell(name, 0, FontWeight.SemiBold));
        row.Children.Add(Cell(isRemoteDesktop ? "Remote desktop (RDP)" : "TCP", 1));
        row.Children.Add(Cell(forward is null
            ? tunnel.Description ?? string.Empty
            : $"127.0.0.1:{forward.Port}" +
              (forward.Connections == 0 ? ", nothing connected"
               : forward.Connections == 1 ? ", 1 connection" : $", {forward.Connections} connections") +
              (isRemoteDesktop ? " - for mstsc" : string.Empty), 2,
            forward is null ? FontWeight.Normal : FontWeight.Normal,
            foreground: forward is null ? null : OpenBrush));
        if (forward is not null)
        {
            var copy = new Button { Content = "Copy address", Padding = new Thickness(10, 2), Margin = new Thickness(4, 0) };
            copy.Click += async (_, _) =>
            {
                // When the view has no top level, there is no clipboard and nothing is copied.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is not null)
                    await clipboard.SetTextAsync("127.0.0.1:" + forward.Port);
            };
            Grid.SetColumn(copy, 3);
            row.Children.Add(copy);
        }
        var connect = new Button
        {
            Content = forward is null ? "Connect" : "Disconnect",
            Padding = new Thickness(10, 2),
            MinWidth = 90
        };
        // The forward was captured when the row was built. Connect and Disconnect both redraw, so
        // the label and the action stay in step.
        connect.Click += (_, _) =>
        {
            if (forward is null) Connect(name);
            else Disconnect(name);
        };
        Grid.SetColumn(connect, 4);
        row.Children.Add(connect);

        if (isRemoteDesktop)
        {
            var view = new Button
            {
                Content = "View",
                Padding = new Thickness(10, 2),
                MinWidth = 70,
                Margin = new Thickness(4, 0, 0, 0)
            };
            ToolTip.SetTip(view, "Shows the remote desktop in a window of its own");
            // View does not depend on Connect. It reports only the tunnel's name and kind.
            view.Click += (_, _) => ViewRequested?.Invoke(name, tunnel.Kind);
            Grid.SetColumn(view, 5);
            row.Children.Add(view);
        }
        return row;
    }

    private static TextBlock Cell(string text, int column, FontWeight weight = FontWeight.Normal, IBrush? foreground = null)
    {
        var cell = new TextBlock
        {
            Text = text,
            FontWeight = weight,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Without a brush, the cell keeps the foreground it inherits.
        if (foreground is not null) cell.Foreground = foreground;
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>Opens the tunnel's port and starts relaying it. Null when there is nothing to connect to, it is already open, or the port could not be opened.</summary>
    public LocalForward? Connect(string tunnel, int port = 0)
    {
        var client = _client;
        // A second Connect for a tunnel that is already open returns null and leaves the existing
        // forward in place.
        if (client is null || _open.ContainsKey(tunnel)) return null;
        LocalForward forward;
        try
        {
            // Only a SocketException is turned into a null result. Any other exception from the
            // constructor reaches the caller.
            forward = new LocalForward(client, tunnel, port);
        }
        catch (SocketException ex)
        {
            _log?.Error("Could not open a port for tunnel " + tunnel + ": " + ex.Message);
            return null;
        }
        // The handler's work is passed to Ui.Post rather than run inside the event.
        forward.Changed += problem => Ui.Post(() =>
        {
            if (problem is not null) _log?.Error("Tunnel " + tunnel + ": " + problem);
            // The problem is logged even for a replaced forward, but a redraw happens only if this
            // forward is still the one stored for the tunnel.
            if (_open.TryGetValue(tunnel, out var current) && ReferenceEquals(current, forward))
                Show(_status.Text ?? string.Empty);
        });
        // The forward is stored before Show so that its row is drawn with Disconnect and the
        // address.
        _open[tunnel] = forward;
        _log?.Status($"Tunnel {tunnel} open at 127.0.0.1:{forward.Port}");
        Show(_status.Text ?? string.Empty);
        return forward;
    }

    /// <summary>Closes the tunnel's port.</summary>
    public void Disconnect(string tunnel)
    {
        // Closing a tunnel that is not open does nothing.
        if (!_open.Remove(tunnel, out var forward)) return;
        forward.Dispose();
        _log?.Status("Tunnel " + tunnel + " closed");
        Show(_status.Text ?? string.Empty);
    }
}
