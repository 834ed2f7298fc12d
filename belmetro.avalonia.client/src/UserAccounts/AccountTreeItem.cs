using System.Collections.ObjectModel;
using belmetro.avalonia.common.Mvvm;

namespace belmetro.avalonia.client.UserAccounts;

/// <summary>A row of the accounts tree: a folder or an account.</summary>
public abstract class AccountTreeItem : ViewModelBase
{
    private string? _name;

    public abstract bool IsFolder { get; }

    public string? Name { get => _name; set => SetField(ref _name, value); }

    /// <summary>The folder holding the item; null at the root.</summary>
    public FolderViewModel? Parent { get; set; }

    /// <summary>What the tree shows below the item (always empty for an account).</summary>
    public ObservableCollection<AccountTreeItem> Children { get; } = new();
}
