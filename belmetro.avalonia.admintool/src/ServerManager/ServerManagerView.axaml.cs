/*
 * Shows a settings editor for this machine or for a remote server; for a remote server it also
 * adds a performance tab and a live bandwidth readout. The constructor picks a local or remote
 * settings store and builds the settings tab around it. In remote mode it connects a ClientManager
 * that sends Admin messages into the store and gives the store the ServerFolders channel.
 * Connection events post status text to the UI thread, and after validation the view may demand a
 * new password, then resets the store, starts performance watching and reloads settings. Connect
 * always tears down the previous client first, and Dispose runs its cleanup only once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common.Threading;
using Avalonia.Threading;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.server;
using belmetro.server.Settings;
using belmetro.server.Settings.Controllers;

namespace belmetro.avalonia.admintool.ServerManager;

public partial class ServerManagerView : UserControl, IDisposable
{
    /// <summary>
    /// Set from the constructor's isServerSettings; when false no client, performance tab or timer
    /// is ever created.
    /// </summary>
    private readonly bool _isRemote;
    private readonly string _hostName;
    private readonly ushort _port;
    private readonly string _username;
    /// <summary>
    /// Not readonly because a forced password change replaces it, so a later reconnect uses the new
    /// password.
    /// </summary>
    private string _password;
    private readonly DispatcherTimer _updateTimer = new DispatcherTimer();

    /// <summary>
    /// Holds either a LocalSettingsStore or a RemoteSettingsStore; Connect casts it to
    /// RemoteSettingsStore, so Connect must only run in remote mode.
    /// </summary>
    private SettingsStore _store;
    private SettingsView _settings;
    private ServerPerformanceView _performance;
    private ClientManager _clientManager;
    private bool _disposed;

    /// <summary>
    /// Only loads the XAML layout; no store, tab or connection is created here.
    /// </summary>
    public ServerManagerView()
    {
        this.InitializeComponent();
    }

    public ServerManagerView(bool isServerSettings, string hostName, ushort port, string username, string password,
        string trustedServerFingerprint = null, Action<string> serverIdentityFirstSeen = null,
        Func<string, bool> approveNewServerIdentity = null, Func<string, string, bool> approveChangedServerIdentity = null)
        : this()
    {
        this.ApproveNewServerIdentity = approveNewServerIdentity;
        this.ApproveChangedServerIdentity = approveChangedServerIdentity;
        this.TrustedServerFingerprint = trustedServerFingerprint;
        if (serverIdentityFirstSeen is not null)
        {
            this.ServerIdentityFirstSeen += serverIdentityFirstSeen;
        }

        this._isRemote = isServerSettings;
        this._hostName = hostName;
        this._port = port;
        this._username = username;
        this._password = password;

        this.lblTarget.Text = this._isRemote ? $"{this._hostName}:{this._port}" : "Local Configuration";

        // Cleared so only the tabs added below appear.
        this.Tabs.Items.Clear();

        if (!this._isRemote)
        {
            this.lblStatus.Text = "Editing the settings on this machine";
            // Reconnect stays disabled because Connect would cast this LocalSettingsStore to
            // RemoteSettingsStore and throw.
            this.btnReconnect.IsEnabled = false;

            this._store = new LocalSettingsStore();
            // A server data folder that could not be secured is said instead.
            if (((LocalSettingsStore)this._store).Warning is { } warning)
            {
                this.lblStatus.Text = warning;
            }

            this.Tabs.Items.Add(new TabItem { Header = "Settings", Content = this.BuildSettings() });

            // Not awaited, so the constructor returns while loading continues.
            this._settings.LoadAsync();
            return;
        }

        this._store = new RemoteSettingsStore();

        this.Tabs.Items.Add(new TabItem { Header = "Settings", Content = this.BuildSettings() });

        this._performance = new ServerPerformanceView();
        this.Tabs.Items.Add(new TabItem { Header = "Performance", Content = this._performance });

        // The timer is started only by Connect, so in local mode it never ticks.
        this._updateTimer.Interval = TimeSpan.FromMilliseconds(500);
        this._updateTimer.Tick += this.UpdateTimer_Tick;

        this.Connect();
    }

    private SettingsView BuildSettings()
    {
        this._settings = new SettingsView(this._store);
        // Posted through Ui.Post so the label is set on the UI thread, whatever thread raises
        // Problem.
        this._settings.Problem += message => belmetro.avalonia.common.Threading.Ui.Post(() => this.lblStatus.Text = message);
        return this._settings;
    }

    private void Log(string line)
    {
        belmetro.avalonia.common.Threading.Ui.Post(() =>
        {
            // In local mode _performance is null and log lines are dropped.
            this._performance?.Log(line);
        });
    }

    /// <summary>
    /// Read by Connect on each connection and replaced when the client reports a first-seen
    /// identity.
    /// </summary>
    public string TrustedServerFingerprint { get; set; }

    public Func<string, bool> ApproveNewServerIdentity { get; set; }

    public Func<string, string, bool> ApproveChangedServerIdentity { get; set; }

    public event Action<string> ServerIdentityFirstSeen;

    private void Connect()
    {
        // Tears down any earlier client so a reconnect from the button leaves only one live
        // connection.
        this.Disconnect();

        this.lblStatus.Text = "Connecting...";
        this.Log($"Connecting to {this._hostName}:{this._port} as {this._username}");

        this._clientManager = new ClientManager(
            this._hostName, this._port,
            2, this._username, this._password);

        this._clientManager.UseService(Services.Admin, 1u, Services.AdminVersion, true);
        this._clientManager.UseService(Services.Performance, 1u, Services.PerformanceVersion, true);
        this._clientManager.UseService(Services.ServerFolders, 1u, Services.ServerFoldersVersion, true);
        this._clientManager.TrustedServerFingerprint = this.TrustedServerFingerprint;
        this._clientManager.ApproveNewServerIdentity = this.ApproveNewServerIdentity;
        this._clientManager.ApproveChangedServerIdentity = this.ApproveChangedServerIdentity;
        this._clientManager.ServerIdentityFirstSeen += fingerprint =>
        {
            // Storing the fingerprint means the next Connect passes it as trusted; the event is
            // then relayed to outside listeners.
            this.TrustedServerFingerprint = fingerprint;
            this.ServerIdentityFirstSeen?.Invoke(fingerprint);
        };
        this._clientManager.Validated += this.ClientManager_Validated;
        this._clientManager.ConnectionFailed += this.ClientManager_ConnectionFailed;
        this._clientManager.Disconnected += this.ClientManager_Disconnected;

        // Admin messages go straight to the remote store.
        this._clientManager.SetDefaultMessageReceiver(Services.Admin, (RemoteSettingsStore)this._store);

        ((RemoteSettingsStore)this._store).FolderChannel = this._clientManager.Channel(Services.ServerFolders);

        // Called only after handlers, the receiver and the folder channel are in place.
        this._clientManager.Connect();

        this._updateTimer.Start();
    }

    private void Disconnect()
    {
        // Stopped before the null check, so the timer halts even when no client exists.
        this._updateTimer.Stop();

        if (this._clientManager is null)
        {
            return;
        }

        // Handlers are removed before Dispose, so the old client no longer reaches this view.
        this._clientManager.Validated -= this.ClientManager_Validated;
        this._clientManager.ConnectionFailed -= this.ClientManager_ConnectionFailed;
        this._clientManager.Disconnected -= this.ClientManager_Disconnected;
        this._clientManager.Dispose();
        this._clientManager = null;
    }

    private void ClientManager_Validated(string connectionId)
    {
        this.Log("Session validated (" + connectionId + ")");

        belmetro.avalonia.common.Threading.Ui.Post(async () =>
        {
            // Captured on the UI thread; it may already be null if Disconnect ran after
            // validation, hence the null check.
            ClientManager connectedClientManager = this._clientManager;

            // The server flagged this account: the new password is
            // the price of this connection.
            if (connectedClientManager is not null && connectedClientManager.MustChangePassword)
            {
                this.lblStatus.Text = "A new password is required";

                var result = await ChangePasswordDialog.ShowAsync(this, connectedClientManager, this._password, true,
                    UserController.OwnPasswordRefusal,
                    PasswordAnalyzer.Describe);

                // A null result means no new password was set, so the connection is dropped
                // instead of continuing.
                if (result is null)
                {
                    this.Disconnect();
                    this.lblStatus.Text = "Disconnected: the server requires a new password";
                    return;
                }

                // Kept so a later reconnect logs in with the changed password.
                this._password = result;
                this.Log("Password changed");
            }

            this.lblStatus.Text = "Connected";

            // Reset runs before the reload below, in remote mode only.
            if (this._store is RemoteSettingsStore remoteStore)
            {
                remoteStore.Reset();
            }

            this._performance?.Watch(this._clientManager);

            await this._settings.LoadAsync();
        });
    }

    private void ClientManager_ConnectionFailed(string connectionId, string message)
    {
        this.Log("Connection failed: " + message);

        belmetro.avalonia.common.Threading.Ui.Post(() =>
        {
            this.lblStatus.Text = "Connection failed: " + message;
        });
    }

    private void ClientManager_Disconnected()
    {
        this.Log("Disconnected");

        belmetro.avalonia.common.Threading.Ui.Post(() =>
        {
            this.lblStatus.Text = "Disconnected";
        });
    }

    private void UpdateTimer_Tick(object sender, EventArgs e)
    {
        if (this._clientManager is null)
        {
            return;
        }

        // Shows averaged download and upload rates of the current client, for example "D:1.6Mbps
        // U:400Kbps".
        this.lblTotals.Text =
            $"D:{FormatBitsPerSecond(this._clientManager.AvgTotalDownloadBandwidth)}   " +
            $"U:{FormatBitsPerSecond(this._clientManager.AvgTotalUploadBandwidth)}";
    }

    /// <summary>
    /// Converts bytes to bits and switches units above one million bits: 200,000 B/s gives
    /// 1,600,000 bits, shown as 1.6Mbps; 50,000 B/s gives 400,000 bits, shown as 400Kbps. Exactly
    /// 1,000,000 bits is not above the limit and shows as 1000Kbps.
    /// </summary>
    private static string FormatBitsPerSecond(double bytesPerSecond)
    {
        double bitsPerSecond = bytesPerSecond * 8;

        if (bitsPerSecond > 1000 * 1000)
        {
            return $"{Math.Round(bitsPerSecond / 1000 / 1000, 1)}Mbps";
        }

        return $"{Math.Round(bitsPerSecond / 1000, 1)}Kbps";
    }

    private void BtnReconnect_Click(object sender, RoutedEventArgs e)
    {
        this.Connect();
    }

    public void Dispose()
    {
        // Repeated calls return here, so each resource is released once.
        if (this._disposed)
        {
            return;
        }
        this._disposed = true;

        // Removing the Tick handler, plus the timer stop inside Disconnect, keeps a later tick
        // from reading a disposed client.
        this._updateTimer.Tick -= this.UpdateTimer_Tick;
        this._performance?.Dispose();

        this.Disconnect();
        // The store is disposed after the client that feeds it has been disposed.
        this._store?.Dispose();
    }
}
