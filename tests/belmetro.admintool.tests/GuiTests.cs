using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using belmetro.avalonia.admintool;
using belmetro.avalonia.admintool.ServerManager;
using belmetro.server.Settings.Controllers;

namespace belmetro.admintool.tests;

/// <summary>
/// The admin tool's own App on Avalonia's headless platform: one UI thread for the whole run.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
}

/// <summary>
/// The main window with a server tab in it, as Connect opens one: local settings, and a running
/// server reached as an administrator.
/// </summary>
public sealed class GuiTests
{
    [Fact]
    public Task MainWindow_OpensTheSettingsViewOfThisMachine() => HeadlessApp.Session.Dispatch(() =>
    {
        using var data = new ServerDataFolder();
        UserController.CreateUser("alice");
        GroupController.CreateGroup("staff");

        var window = new MainWindow();
        window.Show();
        // What Connect with "Local Settings" opens.
        var view = Open(window, new ServerManagerView(false, "", 0, "", ""));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Editing the settings on this machine", view.FindControl<TextBlock>("lblStatus")!.Text);
        var settings = view.GetLogicalDescendants().OfType<SettingsView>().Distinct().Single();
        var user = Assert.Single(settings.FindControl<ListBox>("listUsers")!.Items.OfType<UserRow>());
        Assert.Equal("alice", user.Username);
        // The first user is shown on the user page.
        Assert.Equal("alice", settings.FindControl<TextBlock>("lblUserName")!.Text);
        Assert.True(settings.FindControl<Control>("userTabs")!.IsEnabled);
        Assert.Equal("staff", Assert.Single(settings.FindControl<ListBox>("listGroups")!.Items.OfType<belmetro.server.Settings.Models.GroupModels.ShareGroup>()).GroupName);
        Assert.Equal("1024", settings.FindControl<TextBox>("tbLogFolderLimitMb")!.Text);
        window.Close();
    }, CancellationToken.None);

    [Fact]
    public async Task AServerTab_LogsInAsAdmin_ListsUsersAndSessions_AndShowsAWrongPasswordAsRefused()
    {
        using var running = new RunningServer();
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new MainWindow();
            window.Show();
            string? learned = null;
            var view = Open(window, new ServerManagerView(true, "127.0.0.1", (ushort)running.Server.AdminPort,
                RunningServer.Admin, RunningServer.Password, null,
                serverIdentityFirstSeen: fingerprint => learned = fingerprint,
                approveNewServerIdentity: fingerprint => fingerprint == running.Server.Fingerprint));
            var status = view.FindControl<TextBlock>("lblStatus")!;
            await Until(() => status.Text == "Connected");
            Assert.Equal(running.Server.Fingerprint, learned);

            var settings = view.GetLogicalDescendants().OfType<SettingsView>().Distinct().Single();
            var users = settings.FindControl<ListBox>("listUsers")!;
            await Until(() => users.Items.OfType<UserRow>().Any(u => u.Username == RunningServer.Admin));

            // The performance tab lists the tool's own session.
            var performance = view.GetLogicalDescendants().OfType<ServerPerformanceView>().Distinct().Single();
            var sessions = performance.FindControl<ListBox>("listSessions")!;
            await Until(() => sessions.Items.OfType<SessionRow>().Any(s => s.Who == RunningServer.Admin + " (admin)"));

            var refused = Open(window, new ServerManagerView(true, "127.0.0.1", (ushort)running.Server.AdminPort,
                RunningServer.Admin, "not-" + RunningServer.Password, running.Server.Fingerprint));
            var refusedStatus = refused.FindControl<TextBlock>("lblStatus")!;
            await Until(() => refusedStatus.Text?.StartsWith("Connection failed") == true);
            Assert.Contains("wrong", refusedStatus.Text);
            window.Close();
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task AServerTab_ThatChangedAForcedPassword_ReconnectsWithTheNewOne()
    {
        using var running = new RunningServer();
        var admin = UserController.GetAllUsers().Single(u => u.Username == RunningServer.Admin);
        UserController.UpdateUserPassword(admin.UserId, RunningServer.Password, true);
        const string fresh = "Quiet-Harbour-Maple-57!";
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new MainWindow();
            window.Show();
            var view = Open(window, new ServerManagerView(true, "127.0.0.1", (ushort)running.Server.AdminPort,
                RunningServer.Admin, RunningServer.Password, running.Server.Fingerprint));
            var status = view.FindControl<TextBlock>("lblStatus")!;
            await Until(() => window.OwnedWindows.Count == 1);
            var boxes = window.OwnedWindows[0].GetLogicalDescendants().OfType<TextBox>().Where(b => b.IsVisible).ToList();
            boxes[0].Text = boxes[1].Text = fresh;
            window.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => status.Text == "Connected");

            // Reconnect logs in again with the password the server now has.
            view.FindControl<Button>("btnReconnect")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => status.Text != "Connected");
            await Until(() => status.Text == "Connected" || status.Text?.StartsWith("Connection failed") == true);
            Assert.Equal("Connected", status.Text);
            window.Close();
            return 0;
        }, CancellationToken.None);
    }

    private static ServerManagerView Open(MainWindow window, ServerManagerView view)
    {
        var tabs = window.FindControl<TabControl>("TabServers")!;
        var tab = new TabItem { Header = "server", Content = view };
        tabs.Items.Add(tab);
        tabs.SelectedItem = tab;
        return view;
    }

    private static async Task Until(Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
        }
        throw new TimeoutException("Never happened.");
    }
}
