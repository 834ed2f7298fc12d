/*
 * The main window of a client that logs in to a server with a saved account profile, shows local
 * and remote file browsers side by side, queues transfers between them, and opens remote editors,
 * terminals, desktops and forwarded tunnels. StartSession builds a ClientManager, wires its
 * server-identity prompts and connection events, and starts it. Disconnect and ConnectionLost both
 * end in TearDown, which detaches that manager and tells transfers and open windows the connection
 * is gone. While the user still wants the connection, a loss remembers the remote location, shares
 * and tunnels, and ScheduleReconnect runs a one-second countdown timer that calls StartSession
 * again with the same profile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using belmetro.avalonia.client.Controls;
using belmetro.avalonia.client.Diagnostics;
using belmetro.avalonia.client.UserAccounts;
using belmetro.avalonia.client.ViewModels;
using belmetro.avalonia.common.Columns;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common.Threading;
using belmetro.client.Forwarding;
using belmetro.client.Transfers;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.core.Proxy;
using belmetro.core.Utils;
using belmetro.server;
using belmetro.server.FileServer;
using belmetro.server.FileServer.ClientProfileManager;

namespace belmetro.avalonia.client;

public partial class MainWindow : Window, IMessageReceiver, IColumnScope, IDisposable
{
	public ObservableCollection<ClientProfile> Accounts { get; } = new();
	public ColumnWidths Columns { get; } = new(40, 100, 120, 60, 70, 70, 80, 80, 70, 60, 100, 100);
	public ObservableCollection<TransferItem> Transfers { get; } = new();

	/// <summary>
	/// Set true as soon as StartSession has called Connect, before the server has validated the
	/// login, and false again in TearDown.
	/// </summary>
	private bool _connected;

	/// <summary>What to do when the browser meets a file that already exists at the destination.</summary>
	public FileExcistIntent DefaultIntent =>
		(cbDefaultAction.SelectedItem as FileExistIntentItem)?.Value ?? FileExcistIntent.ShowUserOptions;

	private readonly TransferEngine _transfers;
	private List<object> _visibleTransfers = new();
	private readonly DispatcherTimer _bandwidthTimer = new();
	private readonly SpeedHistory _speedHistory = new();
	/// <summary>
	/// Gives the speed history a monotonic time base; the 500 ms timer below samples the running
	/// totals against it.
	/// </summary>
	private readonly Stopwatch _speedClock = Stopwatch.StartNew();
	private readonly DispatcherTimer _speedTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
	private readonly ActivityLog _activity = new();
	public ObservableCollection<TransferJob> Jobs { get; } = new();
	private int _nextJobNumber = 1;
	/// <summary>
	/// Static, so it is shared by every MainWindow. StartSession and TearDown take it with
	/// Interlocked.Exchange, so only the caller that gets the old manager back disposes it.
	/// </summary>
	private static ClientManager? _clientManager;

	/// <summary>
	/// True from Connect until Disconnect; a loss that arrives while this is false is ignored
	/// rather than retried.
	/// </summary>
	private volatile bool _wanted;
	private volatile bool _reconnecting;
	private volatile bool _everLoggedIn;
	/// <summary>
	/// Counts retries since the last explicit Connect and picks the delay in ScheduleReconnect;
	/// _reconnectIn is the number of seconds left in the current countdown.
	/// </summary>
	private int _reconnectAttempt;
	private int _reconnectIn;
	/// <summary>
	/// Captured at the first loss only, so repeated failed retries still return to where the user
	/// was.
	/// </summary>
	private (string Share, string Path, string Intent)? _lostLocation;
	private readonly DispatcherTimer _reconnectTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	private List<(string Tunnel, int Port)> _lostTunnels = new();
	private IReadOnlyList<(string Id, string Name)> _lostShares = Array.Empty<(string, string)>();
	private ClientProfile? _profile;
	private readonly DispatcherTimer _filterTimer = new() { Interval = FilterCoalescing };
	private bool _filterWanted;
	private bool _closingEditorsAsked;
	private readonly Dictionary<string, RemoteEditorWindow> _editors = new();
	private readonly List<RemoteDesktopWindow> _desktops = new();
	private readonly List<RemoteDesktopWindow> _directDesktops = new();
	private readonly List<RemoteTerminalWindow> _terminals = new();
	private ForwardClient? _tunnels;
	private string? _lastRdpAddress;
	private string? _lastLoginUser;

	public MainWindow()
	{
		InitializeComponent();

		_reconnectTimer.Tick += (_, _) => ReconnectTick();

		speedView.History = _speedHistory;
		_speedTimer.Tick += (_, _) =>
		{
			// With no manager the totals are recorded as default, so the graph keeps moving while
			// disconnected.
			_speedHistory.Record(_clientManager?.Totals ?? default, _clientManager, _speedClock.Elapsed);
		};
		_speedTimer.Start();

		// The engine is handed the bound Transfers collection and a way to post work to the UI
		// thread, so its updates land there.
		_transfers = new TransferEngine(Transfers, action => Ui.Post(action));
		_transfers.Changed += () => Ui.Post(RequestTransferFilter);
		_transfers.ItemStatusChanged += LogTransfer;
		logView.Log = _activity;
		tunnelsView.ViewRequested += (tunnel, kind) => OpenDesktop(tunnel, kind);
		RemoteFileBrowser.Activity = _activity;
		RemoteFileBrowser.EditRequested += (view, row) => OpenEditor(view.ShareId, view.ShareName, row.FullPath);
		LocalFilebrowser.EditRequested += (_, row) => OpenLocalEditor(row.FullPath);
		RemoteFileBrowser.TerminalRequested += (_, shareId, shareName, path) => OpenTerminal(shareId, shareName, path);
		RemoteFileBrowser.LoginTerminalRequested += async (_, shareId, shareName, path) => await OpenLoginTerminalAsync(shareId, shareName, path);
		Transfers.CollectionChanged += (_, _) => RequestTransferFilter();
		_filterTimer.Tick += FilterTimer_Tick;
		// Applied once up front so the visible list matches the filter before any change event
		// arrives.
		ApplyTransferFilter();

		cbAccounts.ItemsSource = Accounts;
		cbDefaultAction.ItemsSource = FileExistIntentItem.All;
		// DefaultIntent reads this selection and falls back to ShowUserOptions only when nothing
		// is selected.
		cbDefaultAction.SelectedIndex = 2;

		RemoteFileBrowser.SetConnected(false);
		LocalFilebrowser.FilesToTransfer += LocalFilebrowser_OnFilesToTransfer;
		RemoteFileBrowser.FilesToTransfer += RemoteFileBrowser_OnFilesToTransfer;
		// drop on a path crumb means "transfer there" - resolved at the moment of the
		// transfer, since history navigation never touches CurrentPath
		RemoteFileBrowser.TransferTarget = () => LocalFilebrowser.CurrentPath;
		LocalFilebrowser.TransferTarget = () => RemoteFileBrowser.CurrentPath;
		LocalFilebrowser.RowsDropped += Browser_OnRowsDropped;
		RemoteFileBrowser.RowsDropped += Browser_OnRowsDropped;

		PopulateAccounts();

		// A benchmark path runs the browser benchmark once the window opens; the return means the
		// tree benchmark is never wired in the same run.
		if (!string.IsNullOrEmpty(Program.BenchmarkPath))
		{
			Opened += (_, _) => BrowserBenchmark.Run(this, LocalFilebrowser, Program.BenchmarkPath!);
			return;
		}

		if (!string.IsNullOrEmpty(Program.BenchmarkTreePath))
		{
			Opened += (_, _) => BrowserBenchmark.RunTree(this, LocalFilebrowser, Program.BenchmarkTreePath!);
		}
	}

	/// <summary>
	/// Reloads the profiles from storage, selects the first one, then switches to the one whose Id
	/// matches selectedId; with no profiles the combo box selection is left alone.
	/// </summary>
	private void PopulateAccounts(string? selectedId = null)
	{
		Accounts.Clear();
		foreach (var profile in ClientProfileManager.LoadProfiles().ClientProfiles)
		{
			Accounts.Add(profile);
		}

		if (Accounts.Count == 0) return;

		cbAccounts.SelectedIndex = 0;
		foreach (var profile in Accounts)
		{
			if (profile.Id == selectedId)
			{
				cbAccounts.SelectedItem = profile;
				return;
			}
		}
	}

	/// <summary>
	/// Uses decimal units. 200,000 bytes/s is 1,600,000 bits/s, above the threshold, so it shows as
	/// 1.6 Mbps; 50,000 bytes/s is 400,000 bits/s and shows as 400.0 Kbps; exactly 1,000,000 bits/s
	/// stays in Kbps.
	/// </summary>
	private static string FormatBitsPerSecond(double bytesPerSecond)
	{
		var bitsPerSecond = bytesPerSecond * 8;
		return bitsPerSecond > 1000000 ? $"{bitsPerSecond / 1000 / 1000:### ### ### ##0.0}Mbps" : $"{bitsPerSecond / 1000:### ### ### ##0.0}Kbps";
	}

	private void BandwidthTimer_Tick(object? sender, EventArgs e)
	{
		// The timer can still tick between TearDown clearing the manager and stopping the timer.
		if (_clientManager == null) return;

		var upload = FormatBitsPerSecond(_clientManager.AvgTotalUploadBandwidth);
		var download = FormatBitsPerSecond(_clientManager.AvgTotalDownloadBandwidth);
		lblUploadDownload.Text = "U:" + upload + " D:" + download;
	}

	public void Connect(ClientProfile profile)
	{
		// A null profile is ignored and leaves any current session as it is.
		if (profile == null) return;

		// An explicit connect starts fresh: no reconnect in progress, no pending countdown, and
		// the delay sequence begins again at 1 s.
		_wanted = true;
		_reconnecting = false;
		_everLoggedIn = false;
		_reconnectAttempt = 0;
		_reconnectTimer.Stop();
		StartSession(profile);
	}

	/// <summary>Open a connection. Used for the first connect and for reconnecting; an earlier
	/// connection is disposed first.</summary>
	private void StartSession(ClientProfile profile)
	{
		_profile = profile;
		Interlocked.Exchange(ref _clientManager, null)?.Dispose();
		_clientManager = new ClientManager(
			profile.HostName,
			profile.Port,
			profile.Connections,
			profile.UserName,
			profile.Password);

		// The file server, terminal and forwarding services are registered on the new manager
		// before Connect is called.
		belmetro.server.ServiceExtensions.UseFileServer(_clientManager);
		belmetro.server.ServiceExtensions.UseTerminals(_clientManager);
		belmetro.server.ServiceExtensions.UseForwarding(_clientManager);

		_clientManager.ServerSilenceTimeout = TimeSpan.FromSeconds(20);

		_activity.Status($"Connecting to {profile.HostName}:{profile.Port} as {profile.UserName}, {profile.Connections} connection{(profile.Connections == 1 ? "" : "s")}"
			+ (profile.UseProxy ? $" through {profile.ProxyType} proxy {profile.ProxyServer}:{profile.ProxyPort}" : string.Empty));
		if (profile.UseProxy)
		{
			var proxyType = SocksClient.Parse(profile.ProxyType);
			_clientManager.SetupProxy(profile.ProxyServer, profile.ProxyPort, proxyType, profile.ProxyUser, profile.ProxyPassword);
		}

		// identity: pin the server, warn on change
		_clientManager.TrustedServerFingerprint = profile.ServerFingerprint;
		// Whatever the confirm dialog returns, asked on the UI thread through Ui.AskAndWait, is
		// what the manager receives as the decision to trust the fingerprint.
		_clientManager.ApproveNewServerIdentity = fingerprint => Ui.AskAndWait(() => ConfirmDialog.AskAsync(this, "New server",
			$"This is the first connection to {profile.HostName}:{profile.Port}. Its identity is\n\n{fingerprint}\n\n" +
			"If you can, compare it with the fingerprint the server's administrator gives you. Trust it and log in? " +
			"It is kept with the account, and checked on every later connection.",
			"Trust and log in", width: 420));
		_clientManager.ApproveChangedServerIdentity = (was, now) => Ui.AskAndWait(() => ConfirmDialog.AskAsync(this, "Server identity changed",
			$"WARNING: the identity of {profile.HostName}:{profile.Port} has CHANGED since this account last connected.\n\n" +
			$"It was:\n{was}\n\nIt is now:\n{now}\n\n" +
			"This is expected if the server was reinstalled or moved to a new data folder. Otherwise someone may be intercepting the connection. " +
			"Ask the server's administrator for its fingerprint (belmetro-server identity) and compare. Trust the new identity and log in?",
			"Trust the new identity", width: 560));
		// The fingerprint is stored in the profile so later sessions pin it; if saving fails the
		// error is only logged and the login goes on.
		_clientManager.ServerIdentityFirstSeen += fingerprint =>
		{
			profile.ServerFingerprint = fingerprint;
			_activity.Status("Server identity trusted and kept with the account: " + fingerprint);
			try { ClientProfileManager.SaveProfile(profile); }
			catch (Exception ex) { TransferLog.Line("identity", 0, "could not save the server identity for '" + profile.Name + "': " + ex.Message); }
		};

		_clientManager.Validated += _clientManager_Validated;
		_clientManager.ConnectionFailed += _clientManager_ConnectionFailed;
		_clientManager.Disconnected += _clientManager_Disconnected;
		// Makes this window the default receiver for FileServer messages on the new manager.
		_clientManager.SetDefaultMessageReceiver(Services.FileServer, this);
		_clientManager.Connect();

		// The handler is added on every session and removed in TearDown, so it is attached once at
		// a time.
		_bandwidthTimer.Tick += BandwidthTimer_Tick;
		_bandwidthTimer.Interval = TimeSpan.FromMilliseconds(500);
		_bandwidthTimer.Start();

		_connected = true;
		UpdateDesktopButtons();
		// During a reconnect the browser keeps its disconnected state and the countdown message
		// set by ShowReconnecting.
		if (!_reconnecting) RemoteFileBrowser.SetConnected(true);
		btnConnectDisconnect.Content = "Disconnect";
	}

	/// <summary>The user disconnected on purpose (or the app is closing) - everything goes.</summary>
	private void Disconnect()
	{
		// Clearing _wanted first makes any ConnectionLost already posted return early instead of
		// scheduling a retry.
		_wanted = false;
		_reconnecting = false;
		Ui.Post(() => _reconnectTimer.Stop());

		// lost: false, so running transfers are stopped instead of left waiting.
		TearDown(lost: false);

		Ui.Post(() =>
		{
			RemoteFileBrowser.SetConnected(false);
			btnConnectDisconnect.Content = "Connect";
			btnChangePassword.IsEnabled = false;
			UpdateDesktopButtons();
		});
	}

	public bool Reconnecting => _reconnecting;

	/// <summary>The connection failed on its own - drop it and keep trying with the same account.
	/// Transfer queues wait; open editors, terminals and desktops are told the connection is gone.</summary>
	private void ConnectionLost(string why)
	{
		// All of the work is posted to the UI thread, so the flags, captured state and timers are
		// touched from one thread.
		Ui.Post(() =>
		{
			if (!_wanted) return;

			// what was being looked at, in each browser, comes back once the remote is reached again -
			// a second failure while already reconnecting keeps the original locations
			if (!_reconnecting)
			{
				_activity.Error("Connection lost: " + why);
				// The ?? keeps an earlier remembered location when the browser currently has none.
				_lostLocation = RemoteFileBrowser.RemoteLocation ?? _lostLocation;
				_lostShares = RemoteFileBrowser.Shares;
				// Each open tunnel is remembered by its key together with its port.
				_lostTunnels = tunnelsView.Open.Select(open => (open.Key, open.Value.Port)).ToList();
			}
			else
			{
				_activity.Error("Reconnecting failed: " + why);
			}

			_reconnecting = true;
			TearDown(lost: true);
			ScheduleReconnect();
		});
	}

	/// <summary>1, 2, 5, 10 and 15 seconds, then every 30.</summary>
	private void ScheduleReconnect()
	{
		// The attempt count picks the delay and is capped at the last entry. Attempt 0 waits 1 s,
		// attempt 3 waits 10 s, and attempt 5 or later waits 30 s.
		int[] delays = { 1, 2, 5, 10, 15, 30 };
		_reconnectIn = delays[Math.Min(_reconnectAttempt, delays.Length - 1)];
		// Incremented after the delay is picked, so the first retry shows as attempt 1 and waits 1
		// s.
		_reconnectAttempt++;
		ShowReconnecting();
		// Stopping before starting restarts the interval, so the first tick comes a full second
		// after scheduling.
		_reconnectTimer.Stop();
		_reconnectTimer.Start();
	}

	private void ShowReconnecting()
	{
		// After the countdown reaches zero the label reads "reconnecting..." while the new session
		// starts.
		var when = _reconnectIn > 0 ? $"reconnecting in {_reconnectIn} s" : "reconnecting...";
		RemoteFileBrowser.SetConnected(false, $"Connection lost - {when} (attempt {_reconnectAttempt})");
		btnConnectDisconnect.Content = "Disconnect";
		ToolTip.SetTip(btnConnectDisconnect, "The connection was lost and is being reconnected. Disconnect stops trying.");
	}

	private void ReconnectTick()
	{
		// Stops the countdown if the user disconnected, the reconnect ended, or there is no
		// profile to reconnect with.
		if (!_reconnecting || !_wanted || _profile == null) { _reconnectTimer.Stop(); return; }

		// A 2 s delay goes: first tick leaves 1 and shows it, second tick reaches 0 and starts the
		// session, so a delay of N waits N ticks.
		if (--_reconnectIn > 0) { ShowReconnecting(); return; }

		_reconnectTimer.Stop();
		ShowReconnecting();
		_activity.Status($"Reconnecting to {_profile.HostName}:{_profile.Port} (attempt {_reconnectAttempt})");
		// _reconnecting is still true here, so StartSession leaves the browser in its reconnecting
		// state.
		StartSession(_profile);
	}

	/// <summary>Drop the current connection: running transfers wait for the connection to come
	/// back (lost) or are stopped; open editors, terminals and desktops are told it is gone.</summary>
	private void TearDown(bool lost)
	{
		// Taking the manager atomically means a second TearDown finds null and only stops the
		// bandwidth timer.
		var manager = Interlocked.Exchange(ref _clientManager, null);
		if (manager != null)
		{
			// Unsubscribing first keeps late events from the old manager out of this window.
			manager.Validated -= _clientManager_Validated;
			manager.ConnectionFailed -= _clientManager_ConnectionFailed;
			manager.Disconnected -= _clientManager_Disconnected;

			try
			{
				// Exceptions are swallowed because the channel may already be gone with the
				// connection.
				manager.Channel(Services.FileServer).UnSubscribeMessages(RemoteFileBrowser);
				manager.Channel(Services.FileServer).UnSubscribeMessages(_transfers);
			}
			catch (Exception)
			{
				// the channel is gone with the connection - nothing to unsubscribe from
			}

			if (lost)
			{
				_transfers.ConnectionLost();   // the queue waits in memory for the next connection
			}
			else
			{
				_transfers.StopAll();
			}

			// Open editors, terminals and remote desktop windows each get ConnectionLost, on both
			// a loss and a deliberate disconnect.
			foreach (var editor in _editors.Values) editor.ConnectionLost();
			foreach (var terminal in _terminals) { terminal.ConnectionLost(); }
			foreach (var desktop in _desktops) desktop.ConnectionLost();

			// the forwards are remembered and come back with the connection
			StopTunnels(keepForwards: true);

			// Disposed last, after every user of the connection has been detached or told it is
			// gone.
			manager.Dispose();
		}

		// Runs even when there was no manager, so the timer never stays attached after a teardown.
		_bandwidthTimer.Stop();
		_bandwidthTimer.Tick -= BandwidthTimer_Tick;
		_connected = false;
	}

}
