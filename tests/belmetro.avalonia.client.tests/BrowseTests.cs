using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using belmetro.avalonia.client.Controls;
using belmetro.server;
using belmetro.server.tests;

namespace belmetro.avalonia.client.tests;

/// <summary>
/// The remote file browser on a running server: subscribed on a logged-in client's file service
/// (channel 1) as the main window does after a login, with a share to write in and a read-only one.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class RemoteBrowseTests : IDisposable
{
    private readonly ServerFixture _fixture;
    private readonly string _work = TestClients.TempFolder("work");
    private readonly string _archive = TestClients.TempFolder("archive");

    public RemoteBrowseTests(ServerFixture fixture) => _fixture = fixture;

    public void Dispose()
    {
        Directory.Delete(_work, true);
        Directory.Delete(_archive, true);
    }

    [Fact]
    public async Task TheRemoteBrowser_ListsAShare_CreatesRenamesAndDeletes_FollowsTheServer_AndShowsARefusal()
    {
        Directory.CreateDirectory(Path.Combine(_work, "docs"));
        var user = TestClients.CreateUser("browse", false, ("Work", _work, false), ("Archive", _archive, true));
        using var client = await TestClients.ConnectAsync(_fixture, user, false, Services.FileServer);
        await TestClients.SharesAsync(client.Channel(Services.FileServer), 2);

        await HeadlessApp.Session.Dispatch(async () =>
        {
            var browser = new FileBrowserView();
            var window = new Window { Content = browser, Width = 900, Height = 600 };
            window.Show();
            client.Channel(Services.FileServer).SubscribeMessages(browser);
            var list = browser.FindControl<ListBox>("FileList")!;
            string[] Rows() => list.Items.OfType<FileItem>().Select(r => r.Name).ToArray();
            FileItem Row(string name) => list.Items.OfType<FileItem>().Single(r => r.Name == name);

            await TestClients.Until(() => browser.Shares.Count == 2);
            browser.NavigateRemote(browser.Shares.Single(s => s.Name == "Work").Id, @"\", "Work");
            await TestClients.Until(() => browser.ShareName == "Work" && Rows().Contains("docs"));

            // Into a folder with Enter, and back with Backspace.
            list.SelectedItem = Row("docs");
            Press(list, Key.Enter);
            await TestClients.Until(() => browser.CurrentPath == @"\docs");
            Assert.Equal([".."], Rows());
            Press(list, Key.Back);
            await TestClients.Until(() => browser.CurrentPath == @"\" && Rows().Contains("docs"));

            Press(list, Key.D, KeyModifiers.Alt);
            await Answer(window, "made");
            await TestClients.Until(() => Directory.Exists(Path.Combine(_work, "made")) && Rows().Contains("made"));

            list.SelectedItem = Row("made");
            Press(list, Key.F2);
            await Answer(window, "renamed");
            await TestClients.Until(() => Directory.Exists(Path.Combine(_work, "renamed")) && Rows().Contains("renamed") && !Rows().Contains("made"));

            list.SelectedItem = Row("renamed");
            Press(list, Key.Delete);
            await Answer(window, null, "Delete");
            await TestClients.Until(() => !Directory.Exists(Path.Combine(_work, "renamed")) && !Rows().Contains("renamed"));

            // A file made on the server's side shows up: the folder is watched.
            File.WriteAllText(Path.Combine(_work, "theirs.txt"), "made elsewhere");
            await TestClients.Until(() => Rows().Contains("theirs.txt"));

            // The read-only share refuses, and the browser says why.
            browser.NavigateRemote(browser.Shares.Single(s => s.Name == "Archive").Id, @"\", "Archive");
            await TestClients.Until(() => browser.ShareName == "Archive");
            Press(list, Key.D, KeyModifiers.Alt);
            await Answer(window, "refused");
            var status = browser.FindControl<TextBlock>("lblCount")!;
            await TestClients.Until(() => status.Text!.Contains("read-only"));
            Assert.False(Directory.Exists(Path.Combine(_archive, "refused")));
            window.Close();
            return 0;
        }, CancellationToken.None);
    }

    private static void Press(Control target, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    /// <summary>Answers the dialog the browser opened: its text (if it has a box) and a button.</summary>
    private static async Task Answer(Window owner, string? text, string button = "OK")
    {
        var dialog = await TestClients.Until(() => owner.OwnedWindows.FirstOrDefault());
        if (text is not null)
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = text;
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestClients.Until(() => owner.OwnedWindows.Count == 0);
    }
}

/// <summary>The local browser, and the rules that keep a name inside its folder.</summary>
public sealed class LocalBrowseTests
{
    [Fact]
    public Task TheLocalBrowser_ListsAFolder_SortsByAColumn_AndGoesBackAndForward() => HeadlessApp.Session.Dispatch(async () =>
    {
        var root = TestClients.TempFolder("local");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "big.txt"), new string('x', 5000));
        File.WriteAllText(Path.Combine(root, "a.txt"), "x");
        var browser = new FileBrowserView { IsLocal = true };
        var window = new Window { Content = browser, Width = 900, Height = 600 };
        window.Show();
        var list = browser.FindControl<ListBox>("FileList")!;
        string[] Rows() => list.Items.OfType<FileItem>().Select(r => r.Name).ToArray();

        await browser.NavigateAsync(root);
        Assert.Equal(["..", "sub", "a.txt", "big.txt"], Rows());
        Assert.Equal("1 folders, 2 files", browser.FindControl<TextBlock>("lblCount")!.Text);

        // The Size header sorts by size; a second click turns the order round.
        var size = browser.FindControl<Button>("hdrSize")!;
        size.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["..", "sub", "a.txt", "big.txt"], Rows());
        size.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(["..", "sub", "big.txt", "a.txt"], Rows());

        await browser.NavigateAsync(Path.Combine(root, "sub"));
        browser.FindControl<Button>("btnBack")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestClients.Until(() => browser.CurrentPath == root);
        browser.FindControl<Button>("btnForward")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestClients.Until(() => browser.CurrentPath == Path.Combine(root, "sub"));
        window.Close();
        Directory.Delete(root, true);
        return 0;
    }, CancellationToken.None);

    [Fact]
    public Task PathRules_KeepANameInsideItsFolder() => HeadlessApp.Session.Dispatch(() =>
    {
        Assert.True(LocalPathGuard.IsPlainRelative("a.txt"));
        Assert.True(LocalPathGuard.IsPlainRelative(@"docs\a.txt"));
        foreach (var name in new[] { "", " ", "..", @"..\x", "a/../b", "a//b", "/etc/passwd", @"\x", "C:x", "a\0b" })
            Assert.False(LocalPathGuard.IsPlainRelative(name), name);

        Assert.Equal(@"\a", FileBrowserView.RemoteParentOf(@"\a\b"));
        Assert.Equal(@"\", FileBrowserView.RemoteParentOf(@"\a\"));
        Assert.Null(FileBrowserView.RemoteParentOf(@"\"));

        var remote = new FileBrowserView();
        Assert.Equal(@"\docs\a.txt", remote.Combine(@"\docs\", "a.txt"));
        Assert.Equal(@"\a.txt", remote.Combine(@"\", "a.txt"));
        var local = new FileBrowserView { IsLocal = true };
        Assert.Equal(Path.Combine(Path.GetTempPath(), "a.txt"), local.Combine(Path.GetTempPath(), "a.txt"));
    }, CancellationToken.None);
}
