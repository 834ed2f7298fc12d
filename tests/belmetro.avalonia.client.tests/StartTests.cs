using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using belmetro.avalonia.client.Controls;
using belmetro.avalonia.client.UserAccounts;
using belmetro.avalonia.client.ViewModels;
using belmetro.server.FileServer.ClientProfileManager;
using belmetro.server.tests;

namespace belmetro.avalonia.client.tests;

/// <summary>The main window as the program opens it.</summary>
public sealed class StartTests
{
    [Fact]
    public Task TheMainWindow_Opens_WithBothPanes_TheBottomTabs_AndTheAccountsHidden() => HeadlessApp.Session.Dispatch(() =>
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.True(window.FindControl<FileBrowserView>("LocalFilebrowser")!.IsVisible);
        Assert.True(window.FindControl<FileBrowserView>("RemoteFileBrowser")!.IsVisible);
        Assert.True(window.FindControl<TabControl>("BottomTabs")!.IsVisible);
        Assert.False(window.FindControl<Control>("EditAccountsPopup")!.IsVisible);
        Assert.False(window.FindControl<Button>("btnChangePassword")!.IsEnabled);
        Assert.Equal("Ask", Assert.IsType<FileExistIntentItem>(window.FindControl<ComboBox>("cbDefaultAction")!.SelectedItem).Text);
        // the job rows of MainWindow.JobRow.cs, added in code beside the item rows of the XAML
        Assert.Contains(window.FindControl<ListBox>("transferGrid")!.DataTemplates, template => template is FuncDataTemplate<TransferJob>);
        window.Close();
    }, CancellationToken.None);
}

/// <summary>Accounts made in the popup, and connecting with them to a running BelmeTroServer.</summary>
[Collection(ServerCollection.Name)]
public sealed class ConnectTests(ServerFixture fixture)
{
    [Fact]
    public async Task AnAccountMadeInThePopup_Connects_PinsTheServer_AndAWrongPasswordShowsTheRefusal()
    {
        string user = TestClients.CreateUser("acct");
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new MainWindow();
            window.Show();
            Click(window.FindControl<Button>("btnEditAccounts")!);
            var accounts = window.FindControl<UserAccountsView>("UserAccountsView")!.ViewModel;
            accounts.AddAccountCommand.Execute(null);
            var account = accounts.SelectedUserAccount!;
            Assert.True(accounts.Rename(account, "test " + user, out _));
            account.HostName = "127.0.0.1";
            account.Port = (ushort)fixture.Server.FilePort;
            account.UserName = user;
            account.Password = TestClients.Password;
            account.Connections = 1;
            Click(window.FindControl<Button>("BtnConnect")!);

            // the first connection asks whether to trust the server's identity
            await TestClients.Until(() => window.OwnedWindows.Count == 1);
            Click(window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Trust and log in"));
            await TestClients.Until(() => window.FindControl<Button>("btnChangePassword")!.IsEnabled);
            Assert.False(window.FindControl<Control>("EditAccountsPopup")!.IsVisible);
            Click(window.FindControl<Button>("btnConnectDisconnect")!);
            window.Close();

            // Started again: the account is there with the identity it learned; a wrong password is refused, not retried.
            var again = new MainWindow();
            again.Show();
            var profile = again.Accounts.Single(p => p.Id == account.Id);
            Assert.Equal(fixture.Server.Fingerprint, profile.ServerFingerprint);
            profile.Password = "not-" + TestClients.Password;
            again.Connect(profile);
            var log = again.FindControl<LogView>("logView")!.Log!;
            await TestClients.Until(() => log.Entries.Any(entry => entry.Kind == ActivityLog.Kind.Error));
            Assert.Contains(log.Entries, entry => entry.Kind == ActivityLog.Kind.Error && entry.Text.Contains("wrong"));
            Assert.Equal("Connect", again.FindControl<Button>("btnConnectDisconnect")!.Content);
            Assert.False(again.Reconnecting);
            again.Close();
            return 0;
        }, CancellationToken.None);
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
