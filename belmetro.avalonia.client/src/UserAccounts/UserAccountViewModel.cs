using belmetro.server.FileServer.ClientProfileManager;
using belmetro.core.Proxy;
using belmetro.core.Common;

namespace belmetro.avalonia.client.UserAccounts;

public class UserAccountViewModel : AccountTreeItem
{
    private string? _id;
    private string? _userName;
    private string? _password;
    private string? _hostName;
    private ushort _port;
    private ushort _connections;
    private string? _notes;
    private string? _serverFingerprint;
    /// <summary>
    /// While true, setting HostName, Port or UseProxy leaves the fingerprint and proxy port alone.
    /// </summary>
    private bool _loading; // suppress the identity reset while SetFromModel fills the fields
    private string? _defaultLocalDirectory;
    private string? _defaultRemoteShare;
    private string? _defaultRemoteDirectory;
    private bool _useProxy;
    private string? _proxyType;
    private string? _proxyServer;
    private ushort _proxyPort;
    private string? _proxyUser;
    private string? _proxyPassword;
    private string? _proxyTestResult;

    public string? Id { get => _id; set => SetField(ref _id, value); }

    public override bool IsFolder => false; // folders answer with their own class

    public string? UserName { get => _userName; set => SetField(ref _userName, value); }

    public string? Password { get => _password; set => SetField(ref _password, value); }

    // the server identity is the pair (name, port): change either and the old fingerprint points nowhere
    public string? HostName
    {
        get => _hostName;
        // Only a real change clears the fingerprint: SetField returns false when the value is the
        // same.
        set { if (SetField(ref _hostName, value) && !_loading) { ServerFingerprint = null; } }
    }

    public ushort Port
    {
        get => _port;
        set { if (SetField(ref _port, value) && !_loading) { ServerFingerprint = null; } }
    }

    // clamped to 1..10
    public ushort Connections { get => _connections; set => SetField(ref _connections, (ushort)Math.Clamp((int)value, 1, Globals.MaxConnectionsPerSession)); }

    // the stored server fingerprint; ServerIdentityText follows it
    public string? ServerFingerprint { get => _serverFingerprint; set { if (SetField(ref _serverFingerprint, value)) { OnPropertyChanged(nameof(ServerIdentityText)); } } }

    /// <summary>The identity label: the stored fingerprint, or the trust-on-first-connection promise.</summary>
    public string ServerIdentityText => !string.IsNullOrEmpty(ServerFingerprint) ? ServerFingerprint : "Not known yet - the server is trusted on the first connection";

    /// <summary>The fingerprint the account had when the file was last loaded or saved.</summary>
    public string? LoadedFingerprint { get; set; }

    /// <summary>Has the fingerprint changed since the file was last loaded or saved.</summary>
    public bool FingerprintEdited => !string.Equals(ServerFingerprint, LoadedFingerprint, StringComparison.Ordinal);

    /// <summary>Clear the stored fingerprint: the next connection learns it again.</summary>
    public void ForgetServerIdentity() => ServerFingerprint = null;

    public string? Notes { get => _notes; set => SetField(ref _notes, value); }

    public string? DefaultLocalDirectory { get => _defaultLocalDirectory; set => SetField(ref _defaultLocalDirectory, value); }

    public string? DefaultRemoteShare { get => _defaultRemoteShare; set => SetField(ref _defaultRemoteShare, value); }

    public string? DefaultRemoteDirectory { get => _defaultRemoteDirectory; set => SetField(ref _defaultRemoteDirectory, value); }

    public bool UseProxy
    {
        get => _useProxy;
        // Only when the proxy is switched on by the user with no port set; a port loaded from the
        // file is kept as it is.
        set { if (SetField(ref _useProxy, value) && value && !_loading && ProxyPort == 0) ProxyPort = 1080; } // the usual SOCKS port when none is set
    }

    /// <summary>SOCKS4 / SOCKS4a / SOCKS5 - what the radio buttons below reflect, and what ToModel() writes.</summary>
    public string? ProxyType
    {
        get => _proxyType;
        set
        {
            if (!SetField(ref _proxyType, value)) return;
            OnPropertyChanged(nameof(ProxyIsSocks4));
            OnPropertyChanged(nameof(ProxyIsSocks4a));
            OnPropertyChanged(nameof(ProxyIsSocks5));
            OnPropertyChanged(nameof(ProxyTakesPassword));
            OnPropertyChanged(nameof(ProxyTypeHint));
        }
    }

    /// <summary>The parsed type; an unknown or empty one counts as SOCKS5.</summary>
    private ProxyTypes ParsedProxyType => SocksClient.Parse(_proxyType) is var type && type != ProxyTypes.None ? type : ProxyTypes.Socks5;

    // radio buttons: selecting one sets the type
    public bool ProxyIsSocks4
    {
        get => ParsedProxyType == ProxyTypes.Socks4;
        // Setting false does nothing: a radio button being cleared must not clear the type.
        set { if (value) ProxyType = "SOCKS4"; }
    }
    public bool ProxyIsSocks4a
    {
        get => ParsedProxyType == ProxyTypes.Socks4a;
        set { if (value) ProxyType = "SOCKS4a"; }
    }
    public bool ProxyIsSocks5
    {
        get => ParsedProxyType == ProxyTypes.Socks5;
        set { if (value) ProxyType = "SOCKS5"; }
    }

    /// <summary>Only SOCKS5 sends a password.</summary>
    public bool ProxyTakesPassword => ParsedProxyType == ProxyTypes.Socks5;

    /// <summary>What the chosen proxy type does, for the editor.</summary>
    public string ProxyTypeHint => ParsedProxyType switch
    {
        ProxyTypes.Socks4 => "SOCKS4: the server's name is looked up on this machine, and only IPv4 is reached. The user name is sent as the user id; there is no password.",
        ProxyTypes.Socks4a => "SOCKS4a: the proxy looks the server's name up - for names only it can see. The user name is sent as the user id; there is no password.",
        _ => "SOCKS5: names looked up by the proxy, IPv4 and IPv6, and a user name and password when the proxy asks for one. The usual choice.",
    };

    /// <summary>What the last proxy test reported.</summary>
    public string? ProxyTestResult { get => _proxyTestResult; set => SetField(ref _proxyTestResult, value); }

    public string? ProxyServer { get => _proxyServer; set => SetField(ref _proxyServer, value); }

    public ushort ProxyPort { get => _proxyPort; set => SetField(ref _proxyPort, value); }

    public string? ProxyUser { get => _proxyUser; set => SetField(ref _proxyUser, value); }

    public string? ProxyPassword { get => _proxyPassword; set => SetField(ref _proxyPassword, value); }

    /// <summary>An empty <see cref="UserAccountViewModel"/> - for <see cref="UserAccountsViewModel.AddAccount"/>.</summary>
    public UserAccountViewModel() { }

    /// <summary>A view model for a server profile already on disk.</summary>
    public UserAccountViewModel(ClientProfile clientProfile)
    {
        SetFromModel(clientProfile);
    }

    public void SetFromModel(ClientProfile clientProfile)
    {
        // HostName and Port are set before ServerFingerprint here, so with the flag off they would
        // clear a fingerprint that is then set anyway; the flag keeps each step side-effect free.
        _loading = true; // the identity setters below must not wipe the fingerprint they are filling in
        Id = clientProfile.Id;
        Name = clientProfile.Name;
        UserName = clientProfile.UserName;
        Password = clientProfile.Password;
        HostName = clientProfile.HostName;
        Port = clientProfile.Port;
        Connections = clientProfile.Connections;
        Notes = clientProfile.Notes;
        DefaultLocalDirectory = clientProfile.DefaultLocalDirectory;
        DefaultRemoteShare = clientProfile.DefaultRemoteShare;
        DefaultRemoteDirectory = clientProfile.DefaultRemoteDirectory;
        UseProxy = clientProfile.UseProxy;
        ProxyType = clientProfile.ProxyType;
        ProxyServer = clientProfile.ProxyServer;
        ProxyPort = clientProfile.ProxyPort;
        ProxyUser = clientProfile.ProxyUser;
        ProxyPassword = clientProfile.ProxyPassword;
        ServerFingerprint = clientProfile.ServerFingerprint;
        LoadedFingerprint = clientProfile.ServerFingerprint; // the account as loaded
        LoadedFolder = clientProfile.Folder;
        // The flag is not reset if a setter throws; later HostName or Port edits would then keep a
        // stale fingerprint.
        _loading = false;
    }

    public ClientProfile ToModel()
    {
        return new ClientProfile
        {
            Id = Id,
            Name = Name,
            UserName = UserName,
            Password = Password,
            HostName = HostName,
            Port = Port,
            Connections = Connections,
            Notes = Notes,
            DefaultLocalDirectory = DefaultLocalDirectory,
            DefaultRemoteShare = DefaultRemoteShare,
            DefaultRemoteDirectory = DefaultRemoteDirectory,
            UseProxy = UseProxy,
            ProxyType = ProxyType,
            ProxyServer = ProxyServer,
            ProxyPort = ProxyPort,
            ProxyUser = ProxyUser,
            ProxyPassword = ProxyPassword,
            ServerFingerprint = ServerFingerprint,
            Folder = Parent?.Path ?? LoadedFolder, // the folder in the tree, else the one it was loaded with
        };
    }

    /// <summary>The folder the account had when the file was last loaded or saved.</summary>
    public string? LoadedFolder { get; set; }
}
