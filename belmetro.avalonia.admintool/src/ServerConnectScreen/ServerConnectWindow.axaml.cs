/*
 * Shows a window where the user edits a list of saved server accounts and picks one to connect
 * with, then closes. The add and remove buttons pass straight to the view model. Connect saves the
 * model the view model builds and fills ConnectionData from the selected account, while Cancel
 * leaves it null. Callers read Result and ConnectionData once the window has closed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace belmetro.avalonia.admintool.ServerConnectScreen;

public partial class ServerConnectWindow : Window
{
    public enum ScreenResult
    {
        Cancel,
        Connect
    }

    private readonly ServerConnectScreenViewModel _viewModel;

    public ScreenResult Result { get; private set; }
    public ServerAccountModel ConnectionData { get; private set; }
    
    public ServerConnectWindow()
    {
        _viewModel = new ServerConnectScreenViewModel();
        DataContext = _viewModel;
        InitializeComponent();
    }

    private void BtnAddServer_Click(object? sender, RoutedEventArgs e)
    {
        _viewModel.AddAccount();
    }

    private void BtnRemoveServer_Click(object? sender, RoutedEventArgs e)
    {
        _viewModel.RemoveSelectedAccount();
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Result = ScreenResult.Cancel;
        // Cancel leaves ConnectionData null, so callers must check Result before reading it.
        ConnectionData = null;
        Close();
    }

    private void BtnConnect_Click(object? sender, RoutedEventArgs e)
    {
        Result = ScreenResult.Connect;
        var model = _viewModel.CreateModel();
        model.Save();
        
        // With no selected account this creates a blank account, otherwise one built from the
        // selection.
        ConnectionData = _viewModel.SelectedServerAccount == null ? new ServerAccountModel(){IsServerSettings = false} : new ServerAccountModel(_viewModel.SelectedServerAccount);
        ConnectionData.IsServerSettings = _viewModel.IsServerConnection;
        // Only a local, non-server choice gets the fixed name; a server choice keeps the selected
        // account's name.
        ConnectionData.Name = _viewModel.IsServerConnection ? ConnectionData.Name : "Local Configuration";
        Close();
    }
}
