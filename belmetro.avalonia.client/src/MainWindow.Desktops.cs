using System.Net.Sockets;
using Avalonia.Interactivity;
using belmetro.avalonia.client.Controls;
using belmetro.avalonia.common.Dialogs;
using belmetro.client.Forwarding;
using belmetro.server;
using belmetro.server.Desktop;
using belmetro.server.Settings.Models;

namespace belmetro.avalonia.client;

public partial class MainWindow
{
	/// <summary>The port an RDP address without one is dialled on.</summary>
	private const int RdpPort = 3389;

	/// <summary>A desktop through one of the server's tunnels, in a window of its own: RDP for a tunnel of that kind, the built-in
	/// desktop otherwise. Each connection asks the session's tunnels of the time, so a window outlives a reconnection.</summary>
	private void OpenDesktop(string tunnel, int kind)
	{
		if (_profile is not { } profile) return;
		var window = new RemoteDesktopWindow(
			cancel => (_tunnels ?? throw new IOException("Not connected to the server")).OpenAsync(tunnel, cancel),
			tunnel, profile.HostName, _activity,
			kind == (int)TunnelKind.Rdp ? RemoteDesktopKind.Rdp : RemoteDesktopKind.Desktop,
			user: RemoteDesktopWindow.LastUser);
		_desktops.Add(window);
		window.Closed += (_, _) => _desktops.Remove(window);
		window.Show();
	}

	/// <summary>"Server Desktop": the server's own screen, through its built-in desktop.</summary>
	private void BtnVnc_Click(object? sender, RoutedEventArgs e) =>
		OpenDesktop(DesktopSources.BuiltInTunnelPrefix + TunnelKind.Desktop, (int)TunnelKind.Desktop);

	/// <summary>"Remote Desktop (RDP)...": a computer this one reaches itself, by address (host or host:port), or - with no
	/// address, where the server gives it - the server's own desktop over RDP, through the server.</summary>
	private async void BtnRdp_Click(object? sender, RoutedEventArgs e)
	{
		var serverRdp = _tunnels?.Desktops.Rdp == true;
		var address = await PromptDialog.AskAsync(this, "Remote Desktop (RDP)",
			serverRdp ? "Host or host:port (empty: the server's desktop):" : "Computer (host or host:port):",
			_lastRdpAddress ?? string.Empty);
		address = address?.Trim();
		if (string.IsNullOrEmpty(address))
		{
			if (address is not null && serverRdp) OpenDesktop(DesktopSources.BuiltInTunnelPrefix + TunnelKind.Rdp, (int)TunnelKind.Rdp);
			return;
		}
		if (!Uri.TryCreate("rdp://" + address, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
		{
			_activity.Error("Not an address to connect to: " + address);
			return;
		}
		_lastRdpAddress = address;
		var host = uri.DnsSafeHost;
		var port = uri.Port < 0 ? RdpPort : uri.Port;
		var window = new RemoteDesktopWindow(async cancel =>
			{
				var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
				try { await socket.ConnectAsync(host, port, cancel); }
				catch (Exception) { socket.Dispose(); throw; }
				return new NetworkStream(socket, ownsSocket: true);
			},
			"RDP", $"{host}:{port}", _activity, RemoteDesktopKind.Rdp,
			trustKey: $"{host}:{port}", user: RemoteDesktopWindow.LastUser, hostName: host);
		_directDesktops.Add(window);
		window.Closed += (_, _) => _directDesktops.Remove(window);
		window.Show();
	}

	/// <summary>"Server Desktop" is on while the server gives this account its desktop; "Remote Desktop (RDP)..." always is, as
	/// it reaches other computers without the server.</summary>
	private void UpdateDesktopButtons() => btnVnc.IsEnabled = _tunnels?.Desktops.Vnc == true;

	/// <summary>The tunnels on the forwarding channel, where the server grants it: the tab lists them, and the desktop buttons
	/// learn from the list what the server gives of its own desktop.</summary>
	private async Task StartTunnelsAsync()
	{
		StopTunnels(keepForwards: true);
		if (_clientManager is { } manager && manager.GrantedVersion(Services.Forwarding) is not null)
			_tunnels = new ForwardClient(manager.Channel(Services.Forwarding));
		await tunnelsView.AttachAsync(_tunnels, _activity);
		UpdateDesktopButtons();
	}

	/// <summary>Closes the tab's ports and the tunnels' client. <paramref name="keepForwards"/> keeps the list of ports that
	/// were open, for a reconnection to open again.</summary>
	private void StopTunnels(bool keepForwards)
	{
		if (!keepForwards) _lostTunnels.Clear();
		tunnelsView.Detach();
		_tunnels?.Dispose();
		_tunnels = null;
		UpdateDesktopButtons();
	}
}
