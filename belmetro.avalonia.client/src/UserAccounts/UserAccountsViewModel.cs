using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Windows.Input;
using belmetro.avalonia.common.Mvvm;
using belmetro.core.Common;
using belmetro.core.Proxy;
using belmetro.server.FileServer.ClientProfileManager;
using Newtonsoft.Json;

namespace belmetro.avalonia.client.UserAccounts;

public class UserAccountsViewModel : ViewModelBase
{
    private AccountTreeItem? _selectedItem;

    private readonly RelayCommand _addAccountCommand;
    private readonly RelayCommand _deleteCommand;

    public ObservableCollection<AccountTreeItem> Roots { get; } = new ObservableCollection<AccountTreeItem>();

    /// <summary>Every account, in the order they appear in the tree.</summary>
    public IEnumerable<UserAccountViewModel> Accounts => Walk(Roots).OfType<UserAccountViewModel>();

    /// <summary>Every folder - including empty ones.</summary>
    public IEnumerable<FolderViewModel> Folders => Walk(Roots).OfType<FolderViewModel>();

    private static IEnumerable<AccountTreeItem> Walk(IEnumerable<AccountTreeItem> items)
    {
        foreach (AccountTreeItem item in items)
        {
            yield return item;
            foreach (AccountTreeItem child in Walk(item.Children))
            {
                yield return child;
            }
        }
    }

    public string? Version { get; set; }

    public AccountTreeItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetField(ref _selectedItem, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedUserAccount));
            OnPropertyChanged(nameof(IsUserAccountSelected));
            OnPropertyChanged(nameof(SelectionHint));
            _deleteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The selected leaf, or null when a folder - or nothing - is selected.</summary>
    public UserAccountViewModel? SelectedUserAccount
    {
        get => _selectedItem as UserAccountViewModel;
        set => SelectedItem = value;
    }

    public bool IsUserAccountSelected => _selectedItem is UserAccountViewModel;

    public string SelectionHint
    {
        get
        {
            if (_selectedItem is not FolderViewModel folder)
            {
                return "Choose an account, or make one with New site.";
            }

            return $"Folder '{folder.Name}': {folder.Children.Count(c => !c.IsFolder)} accounts, "
                + $"{folder.Children.Count(c => c.IsFolder)} folders. Drag accounts and folders onto it, "
                + "or choose an account to edit it.";
        }
    }

    public ICommand AddAccountCommand => _addAccountCommand;

    public ICommand DeleteAccountCommand => _deleteCommand;

    // The document as it was last loaded or saved - what HasChanges compares against.
    private string _saved = string.Empty;

    public UserAccountsViewModel()
    {
        _addAccountCommand = new RelayCommand(() => AddAccount());
        // Delete is only enabled while something is selected; SelectedItem raises the change for
        // it.
        _deleteCommand = new RelayCommand(() => Delete(), () => _selectedItem is not null);

        Reload();
    }

    /// <summary>Load the list from disk, replacing whatever the tree holds.</summary>
    public void Reload(string? selectId = null)
    {
        SetFromModel(ClientProfileManager.LoadProfiles());
        _saved = Snapshot();

        // Falls back to the first account when the id is null or no longer exists; with no
        // accounts at all the selection is null.
        SelectedItem = (selectId is not null ? Accounts.FirstOrDefault(a => a.Id == selectId) : null) ?? Accounts.FirstOrDefault();
    }

    /// <summary>The folder a new item goes into - the selected folder, or the selected account's.</summary>
    private FolderViewModel? TargetFolder => _selectedItem as FolderViewModel ?? _selectedItem?.Parent;

    public UserAccountViewModel AddAccount()
    {
        var account = new UserAccountViewModel
        {
            Name = "New account",
            Id = Guid.NewGuid().ToString(),
            Connections = Globals.DefaultConnectionsPerSession,
            Port = 8009,
            ProxyType = "SOCKS5"
        };
        Place(account, TargetFolder);
        SelectedItem = account;
        return account;
    }

    /// <param name="refusal">Why nothing was added, or null when it was.</param>
    public FolderViewModel? AddFolder(string? name, out string? refusal)
    {
        name = name?.Trim();
        FolderViewModel? parent = TargetFolder;
        // NameRefusal runs first, so NameTaken is only reached with a name that passed it and is
        // not null.
        refusal = FolderViewModel.NameRefusal(name) ?? NameTaken(parent, name!, except: null);
        if (refusal is not null)
        {
            return null;
        }

        var folder = new FolderViewModel { Name = name! };
        Place(folder, parent);
        SelectedItem = folder;
        return folder;
    }

    /// <summary>Rename an item; false if the new name will not do, in which case the tree is unchanged.</summary>
    public bool Rename(AccountTreeItem item, string? name, out string? refusal)
    {
        name = name?.Trim();
        refusal = null;

        if (item is FolderViewModel folder)
        {
            refusal = FolderViewModel.NameRefusal(name) ?? NameTaken(folder.Parent, name!, folder);
            if (refusal is not null)
            {
                return false;
            }
        }
        else if (string.IsNullOrWhiteSpace(name))
        {
            refusal = "An account needs a name.";
            return false;
        }

        // Accounts only need a non-blank name; two accounts in one folder may share it.
        item.Name = name;
        Resort(item.Parent);
        // Setting the selection again makes sure the tree follows the row to its new position.
        SelectedItem = item; // the row moves if the name edges it through the list
        OnPropertyChanged(nameof(SelectionHint));
        return true;
    }

    /// <summary>Delete the selected item - an account, or a folder and everything in it.</summary>
    public void Delete()
    {
        AccountTreeItem? selected = _selectedItem;
        if (selected is null)
        {
            return;
        }

        FolderViewModel? parent = selected.Parent;
        var siblings = parent?.Children ?? Roots;
        int index = siblings.IndexOf(selected);
        siblings.Remove(selected);
        // Clearing Parent detaches the removed subtree, so ToModel no longer sees it in its old
        // folder.
        selected.Parent = null;

        // select what took its place, else its parent, else nothing
        SelectedItem = siblings.Count == 0 ? parent : siblings[Math.Min(index, siblings.Count - 1)];
    }

    /// <summary>May <paramref name="item"/> be dropped into <paramref name="folder"/>? null is the tree root.</summary>
    public bool CanMove(AccountTreeItem item, FolderViewModel? folder)
    {
        // Dropping an item where it already is counts as refused, so Move does nothing and returns
        // false.
        if (ReferenceEquals(item.Parent, folder))
        {
            return false; // already where it is
        }
        // a folder cannot go inside itself, or inside something of its own
        if (item is FolderViewModel subtree && folder is not null && folder.IsWithin(subtree))
        {
            return false;
        }
        // a folder may not share a name with a folder already there
        if (item is FolderViewModel)
        {
            // The item itself is excluded, so a folder is never counted as clashing with its own
            // name.
            return NameTaken(folder, item.Name ?? string.Empty, except: item) is null;
        }

        return true;
    }

    /// <returns>false when the drop is not allowed</returns>
    public bool Move(AccountTreeItem item, FolderViewModel? folder)
    {
        if (!CanMove(item, folder))
        {
            return false;
        }
        (item.Parent?.Children ?? Roots).Remove(item);
        Place(item, folder);
        SelectedItem = item;
        return true;
    }

    public void Save()
    {
        // the accounts as the file holds them now, by id
        var diskAccounts = new Dictionary<string, ClientProfile>();
        foreach (ClientProfile profile in ClientProfileManager.LoadProfiles().ClientProfiles)
        {
            if (!string.IsNullOrEmpty(profile.Id))
            {
                diskAccounts[profile.Id] = profile;
            }
        }

        List<UserAccountViewModel> accounts = Accounts.ToList();
        var clientProfiles = new List<ClientProfile>();
        foreach (UserAccountViewModel account in accounts)
        {
            ClientProfile model = account.ToModel();
            // a fingerprint the editor did not change keeps what the file holds now
            if (!account.FingerprintEdited && model.Id is not null && diskAccounts.TryGetValue(model.Id, out ClientProfile? disk))
            {
                // Keeps the file's current fingerprint, not the one loaded into the editor, so a
                // fingerprint the file gained after loading survives the save.
                model.ServerFingerprint = disk.ServerFingerprint;
            }
            clientProfiles.Add(model);
        }

        ClientProfileManager.SaveProfiles(clientProfiles, Folders.Select(f => f.Path).ToList());

        // what was written is the new starting point
        _saved = Snapshot();
        for (int i = 0; i < accounts.Count; i++)
        {
            // The write-back is by index: clientProfiles was built in the same order as accounts,
            // one entry each, so clientProfiles[i] belongs to accounts[i].
            accounts[i].Id = clientProfiles[i].Id;                            // a NEW account gets its id here
            accounts[i].ServerFingerprint = clientProfiles[i].ServerFingerprint;
            // Resetting the loaded fingerprint makes FingerprintEdited false again, so the next
            // save keeps whatever the file holds by then.
            accounts[i].LoadedFingerprint = clientProfiles[i].ServerFingerprint;
            accounts[i].LoadedFolder = clientProfiles[i].Folder;
        }
    }

    public ClientProfile? GetSelectedAccount()
    {
        return SelectedUserAccount?.ToModel();
    }

    /// <summary>True when the editor shows something the file does not - what Cancel would throw away.</summary>
    public bool HasChanges => !string.Equals(Snapshot(), _saved, StringComparison.Ordinal);

    private string Snapshot()
    {
        Profiles profiles = CreateModel();
        var snapshot = new System.Text.StringBuilder(JsonConvert.SerializeObject(profiles));

        // the passwords count too, whether or not the JSON above carries them
        foreach (ClientProfile profile in profiles.ClientProfiles)
        {
            // A NUL separator keeps a pair apart: password "ab" with proxy password "" gives a
            // different snapshot than "a" with "b".
            snapshot.Append('\0').Append(profile.Password).Append('\0').Append(profile.ProxyPassword);
        }
        return snapshot.ToString();
    }

    /// <summary>
    /// Try to reach the selected account's server through its proxy, reading the fields the editor
    /// holds, and report the answer in the account's proxy test result.
    /// </summary>
    public async System.Threading.Tasks.Task TestProxyAsync()
    {
        UserAccountViewModel? account = SelectedUserAccount;
        if (account is null)
        {
            return;
        }
        string target = account.HostName?.Trim() ?? string.Empty;
        string proxy = account.ProxyServer?.Trim() ?? string.Empty;
        if (proxy.Length is 0 || target.Length is 0)
        {
            account.ProxyTestResult = proxy.Length is 0
                ? "Give the proxy's address first."
                : "Give the account's server (General) first: the test asks the proxy for it.";
            return;
        }
        ProxyTypes type = SocksClient.Parse(account.ProxyType);
        // An unknown or empty type is tested as SOCKS5, the same way the editor shows it.
        if (type is ProxyTypes.None)
        {
            type = ProxyTypes.Socks5;
        }

        account.ProxyTestResult = $"Testing {proxy}:{account.ProxyPort}...";
        // the fields are captured here: the editor may move on while the test runs - the verdict belongs
        // to the account the request came from, not to whatever is selected when the answer lands.
        ushort proxyPort = account.ProxyPort, port = account.Port;
        string? user = account.ProxyUser;
        // Only SOCKS5 sends a password, so none is handed to the test for the SOCKS4 types.
        string? password = account.ProxyTakesPassword ? account.ProxyPassword : null;

        // The result lands on this account even if the selection has moved on while the test ran.
        account.ProxyTestResult = await Task.Run(() =>
        {
            try
            {
                using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                // give up on the proxy after ten seconds
                if (!socket.ConnectAsync(proxy, proxyPort).Wait(TimeSpan.FromSeconds(10)))
                {
                    return $"The proxy at {proxy}:{proxyPort} did not answer.";
                }
                SocksClient.Connect(socket, type, target, port, user, password);
                return $"Works: the proxy connected to {target}:{port}.";
            }
            catch (Exception ex) when (ex is ProxyException or SocketException or ArgumentException)
            {
                return ex.Message; // what the proxy said, or where the connection stopped
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException socketEx)
            {
                return $"Could not reach the proxy at {proxy}:{proxyPort}: {socketEx.Message}";
            }
        });
    }

    public void SetFromModel(Profiles userAccounts)
    {
        Version = userAccounts.Version;

        Roots.Clear();

        // Folders are built first so empty folders listed in the file exist even when no account
        // points into them.
        foreach (var path in userAccounts.Folders)
        {
            FolderAt(path);
        }

        foreach (var userAccount in userAccounts.ClientProfiles)
        {
            // An account whose folder is blank, or only slashes, lands at the root.
            Place(new UserAccountViewModel(userAccount), FolderAt(userAccount.Folder));
        }
    }

    public Profiles CreateModel()
    {
        var model = new Profiles
        {
            Version = Version,
            Folders = Folders.Select(f => f.Path).ToList(),
        };
        foreach (var userAccount in Accounts)
        {
            model.ClientProfiles.Add(userAccount.ToModel());
        }
        return model;
    }

    /// <summary>The folder at that relative path, created - with its parents - when it does not exist.</summary>
    /// <param name="path">'' for the root; '/'-separated elsewhere</param>
    private FolderViewModel? FolderAt(string? path)
    {
        FolderViewModel? current = null;
        // empty and blank path segments are skipped
        foreach (string name in (path ?? string.Empty).Split(Profiles.FolderSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var folder = (current?.Children ?? Roots).OfType<FolderViewModel>()
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (folder is null)
            {
                folder = new FolderViewModel { Name = name };
                Place(folder, current);
            }
            current = folder;
        }
        return current;
    }

    /// <summary>Put an item into a folder (null = root), keeping the folders-first, by-name order.</summary>
    private void Place(AccountTreeItem item, FolderViewModel? folder)
    {
        item.Parent = folder;
        var items = folder?.Children ?? Roots;
        int at = 0;
        // Inserts after every equal item, so an item whose name ties with others goes last among
        // them.
        while (at < items.Count && Order(items[at], item) <= 0)
        {
            at++;
        }
        items.Insert(at, item);
    }

    /// <summary>Re-establish folders-first, case-insensitive order after a rename.</summary>
    private void Resort(FolderViewModel? folder)
    {
        var items = folder?.Children ?? Roots;
        // OrderBy is a stable sort, and Move shifts rows one at a time, so rows that stay put are
        // never removed and re-added.
        var sorted = items.OrderBy(i => i, System.Collections.Generic.Comparer<AccountTreeItem>.Create(Order)).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            int from = items.IndexOf(sorted[i]);
            if (from != i)
            {
                items.Move(from, i);
            }
        }
    }

    /// <summary>Folders before accounts, each by name - case-insensitive throughout.</summary>
    private static int Order(AccountTreeItem a, AccountTreeItem b)
    {
        if (a.IsFolder != b.IsFolder)
        {
            return a.IsFolder ? -1 : 1;
        }
        // Ordering goes by the current culture, while name clashes in NameTaken and FolderAt
        // compare ordinally; the two can disagree on some letters.
        return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>The refusal when there is already a folder called that in that folder, or null.</summary>
    private string? NameTaken(FolderViewModel? parent, string name, AccountTreeItem? except)
    {
        bool taken = (parent?.Children ?? Roots).OfType<FolderViewModel>()
            .Any(f => !ReferenceEquals(f, except) && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        return taken ? $"There is already a folder called '{name}' there." : null;
    }
}
