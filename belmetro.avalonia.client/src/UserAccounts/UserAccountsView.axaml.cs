using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using belmetro.avalonia.common.Dialogs;

namespace belmetro.avalonia.client.UserAccounts;

/// <summary>
/// The accounts editor of the main window's popup: the folder tree, and the form of the account
/// chosen in it. What it edits is kept on disk only by <see cref="UserAccountsViewModel.Save"/>.
/// </summary>
public partial class UserAccountsView : UserControl
{
    private static readonly DataFormat<string> TreeRowFormat = DataFormat.CreateInProcessFormat<string>("belmetro/account-row");

    // the row a press landed on, and where: a drag starts once the pointer has moved a little
    private AccountTreeItem? _pressed;
    private PointerPressedEventArgs? _press;
    private Point _pressedAt;
    private AccountTreeItem? _dragged;

    public UserAccountsViewModel ViewModel { get; } = new();

    public UserAccountsView()
    {
        InitializeComponent();
        DataContext = ViewModel;

        // The tree's rows take the press for their selection, so the drag hooks see handled ones too.
        AccountTree.AddHandler(PointerPressedEvent, Tree_PointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        AccountTree.AddHandler(PointerMovedEvent, Tree_PointerMoved, handledEventsToo: true);
        AccountTree.AddHandler(PointerReleasedEvent, (_, _) => _pressed = null, handledEventsToo: true);
        AccountTree.AddHandler(DragDrop.DragOverEvent, Tree_DragOver);
        AccountTree.AddHandler(DragDrop.DropEvent, Tree_Drop);
    }

    private async void NewFolder_Click(object? sender, RoutedEventArgs e)
    {
        string? name = await PromptDialog.AskAsync(this, "New folder", "Name of the folder", string.Empty);
        if (name is null)
        {
            return;
        }
        ViewModel.AddFolder(name, out string? refusal);
        ShowRefusal(refusal);
    }

    private async void Rename_Click(object? sender, RoutedEventArgs e)
    {
        AccountTreeItem? item = ViewModel.SelectedItem;
        if (item is null)
        {
            return;
        }
        string? name = await PromptDialog.AskAsync(this, "Rename", item.IsFolder ? "Name of the folder" : "Name of the account", item.Name ?? string.Empty);
        if (name is null)
        {
            return;
        }
        ViewModel.Rename(item, name, out string? refusal);
        ShowRefusal(refusal);
    }

    private async void TestProxy_Click(object? sender, RoutedEventArgs e) => await ViewModel.TestProxyAsync();

    private void Forget_Click(object? sender, RoutedEventArgs e) => ViewModel.SelectedUserAccount?.ForgetServerIdentity();

    /// <summary>Shows why the last change was refused; null clears it.</summary>
    public void ShowRefusal(string? refusal)
    {
        lblRefusal.Text = refusal;
        lblRefusal.IsVisible = refusal is not null;
    }

    private static AccountTreeItem? RowAt(object? source) =>
        (source as Visual)?.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext as AccountTreeItem;

    private void Tree_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _pressed = e.GetCurrentPoint(AccountTree).Properties.IsLeftButtonPressed ? RowAt(e.Source) : null;
        _press = e;
        _pressedAt = e.GetPosition(AccountTree);
    }

    private async void Tree_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressed is null || _press is null || _dragged is not null)
        {
            return;
        }
        Vector moved = e.GetPosition(AccountTree) - _pressedAt;
        if (Math.Abs(moved.X) < 4 && Math.Abs(moved.Y) < 4)
        {
            return;
        }

        _dragged = _pressed;
        _pressed = null;
        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.Create(TreeRowFormat, _dragged.Name ?? string.Empty));
        try
        {
            await DragDrop.DoDragDropAsync(_press, transfer, DragDropEffects.Move);
        }
        finally
        {
            _dragged = null;
        }
    }

    /// <summary>The folder a drop there puts the row into: a folder row, an account's folder, or the top (null) on empty space.</summary>
    private static FolderViewModel? DropFolder(DragEventArgs e) => RowAt(e.Source) is { } row ? row as FolderViewModel ?? row.Parent : null;

    private void Tree_DragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = _dragged is not null && ViewModel.CanMove(_dragged, DropFolder(e)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Tree_Drop(object? sender, DragEventArgs e)
    {
        if (_dragged is not null)
        {
            ViewModel.Move(_dragged, DropFolder(e));
        }
        e.Handled = true;
    }
}
