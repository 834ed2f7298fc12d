/*
 * Exposes the saved server accounts to the connect screen as an observable list with a current
 * selection. The constructor loads the stored file at once and selects the first account.
 * SetFromModel and CreateModel clone each account on the way in and out, so the storage model and
 * the list on screen never share account objects. A model from CreateModel reflects the list only
 * as it stood at that call.
 */
using System.Collections.ObjectModel;
using belmetro.avalonia.common.Mvvm;

namespace belmetro.avalonia.admintool.ServerConnectScreen;

public class ServerConnectScreenViewModel : ViewModelBase
{
    private bool _isServerConnection;
    private ServerAccountModel? _selectedServerAccount;

    public ServerAccountModel? SelectedServerAccount
    {
        get
        {
            return _selectedServerAccount;
        }
        set
        {
            if (!SetField(ref _selectedServerAccount, value))
            {
                return;
            }

            // IsServerAccountSelected is computed from the selection, so its change is announced
            // here, and only when SetField reports a real change.
            OnPropertyChanged(nameof(IsServerAccountSelected));
        }
    }

    public bool IsServerConnection
    {
        get
        {
            return _isServerConnection;
        }
        set
        {
            SetField(ref _isServerConnection, value);
        }
    }

    public bool IsServerAccountSelected => _selectedServerAccount is not null;

    public string Version { get; private set; }
    public ObservableCollection<ServerAccountModel> Accounts { get; } = new();

    public ServerConnectScreenViewModel()
    {
        var serverConnectScreenModel = new ServerConnectScreenModel();
        serverConnectScreenModel.Load();
        SetFromModel(serverConnectScreenModel);

        if (Accounts.Count > 0)
        {
            SelectedServerAccount = Accounts[0];
        }
    }

    public void SetFromModel(ServerConnectScreenModel serverAccounts)
    {
        Version = serverAccounts.Version;
        Accounts.Clear();
        foreach (var account in serverAccounts.Accounts)
        {
            Accounts.Add(new ServerAccountModel(account));
        }
    }

    public ServerConnectScreenModel CreateModel()
    {
        var serverConnectScreenModel = new ServerConnectScreenModel
        {
            Version = Version,
        };

        foreach (var serverAccountModel in Accounts)
        {
            serverConnectScreenModel.Accounts.Add(new ServerAccountModel(serverAccountModel));
        }

        return serverConnectScreenModel;
    }

    public void AddAccount()
    {
        // The explicit Id replaces the one the constructor already made; new accounts start on
        // port 8010.
        var serverAccountModel = new ServerAccountModel
        {
            Name = "New account",
            Id = Guid.NewGuid().ToString(),
            Port = 8010,
        };

        Accounts.Add(serverAccountModel);
        SelectedServerAccount = serverAccountModel;
    }

    public void RemoveSelectedAccount()
    {
        if (SelectedServerAccount is null)
        {
            return;
        }

        Accounts.Remove(SelectedServerAccount);
        // After removal the first remaining account becomes selected, or none when the list is
        // empty, which also turns IsServerAccountSelected off.
        SelectedServerAccount = Accounts.Count > 0 ? Accounts[0] : null;
    }
}
