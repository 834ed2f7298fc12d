using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using belmetro.avalonia.client.Controls;
using belmetro.server;
using belmetro.server.tests;

namespace belmetro.avalonia.client.tests;

/// <summary>
/// The editor window on files of a share of BelmeTroServer: read, edited, saved and a save over a
/// change made meanwhile refused; a file too big to edit in the viewer, searched and filtered by the
/// server; and the language a file is coloured as.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class EditorTests(ServerFixture fixture)
{
    [Fact]
    public async Task ARemoteFile_IsEditedAndSaved_ASaveOverTheServersChangeIsAConflict_AndAReadOnlyShareStaysReadOnly()
    {
        var work = TestClients.TempFolder("edit");
        var archive = TestClients.TempFolder("archive");
        var notes = Path.Combine(work, "notes.cs");
        File.WriteAllText(notes, "class A\n{\n}\n");
        File.WriteAllText(Path.Combine(archive, "old.txt"), "kept");
        var (client, shares) = await UserAsync(("Work", work, false), ("Archive", archive, true));
        using var _ = client;
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new RemoteEditorWindow(client.Channel(Services.FileServer), shares["Work"], "Work", @"\notes.cs", null, Services.FileServerVersion);
            window.Show();
            await TestClients.Until(() => window.IsFileLoaded);
            Assert.Equal(("class A\n{\n}\n", "C#", 1, false), (window.Editor.Text, window.Language.Name, window.FoldCount, window.Editor.IsReadOnly));

            window.Editor.Document.Insert(0, "// mine\n");
            window.Save(false);
            await TestClients.Until(() => window.StatusMessage.StartsWith("Saved"));
            Assert.Equal("// mine\nclass A\n{\n}\n", File.ReadAllText(notes));

            // Someone changes the file on the server: the next save is refused, and Reload shows theirs.
            File.WriteAllText(notes, "theirs {\n}");
            window.Editor.Document.Insert(0, "x");
            window.Save(false);
            await TestClients.Until(() => window.OwnedWindows.Count == 1);
            Assert.Contains("changed on the server", window.StatusMessage);
            Assert.Equal("theirs {\n}", File.ReadAllText(notes));
            window.OwnedWindows[0].GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == "Reload")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await TestClients.Until(() => window.StatusMessage == "Opened");
            Assert.Equal(("theirs {\n}", 1), (window.Editor.Text, window.FoldCount));
            window.Close();

            var readOnly = new RemoteEditorWindow(client.Channel(Services.FileServer), shares["Archive"], "Archive", @"\old.txt", null, Services.FileServerVersion);
            readOnly.Show();
            await TestClients.Until(() => readOnly.IsFileLoaded);
            Assert.True(readOnly.Editor.IsReadOnly);
            readOnly.Close();
            return 0;
        }, CancellationToken.None);
        Directory.Delete(work, true);
        Directory.Delete(archive, true);
    }

    [Fact]
    public async Task ABigRemoteFile_OpensInTheViewer_AndIsSearchedAndFilteredWhereItLies()
    {
        // 400,000 lines of 70 bytes: 28 MB, more than the editor loads.
        const int width = 70;
        var folder = TestClients.TempFolder("big");
        var text = new StringBuilder();
        for (var line = 0; line < 400_000; line++)
        {
            var what = line % 100_000 == 7 ? "ERROR disk full" : line % 100_000 == 9 ? "error net down" : line is 123_456 or 345_678 ? "a needle" : "all well";
            text.Append($"{line:D6} {what}".PadRight(width - 1)).Append('\n');
        }
        File.WriteAllText(Path.Combine(folder, "big.log"), text.ToString());
        var (client, shares) = await UserAsync(("Logs", folder, false));
        using var _ = client;
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new RemoteEditorWindow(client.Channel(Services.FileServer), shares["Logs"], "Logs", @"\big.log", null, Services.FileServerVersion);
            window.Show();
            await TestClients.Until(() => window.Viewer.Document != null);
            var document = window.Viewer.Document!;
            Assert.Equal((EditorMode.Viewer, 400_000L * width), (window.Mode, document.Size));

            Assert.Null(document.StartSearch("needle", true));
            await TestClients.Until(() => document.Search is { Running: false } search && search.ScannedTo == document.Size);
            Assert.Equal([123_456L * width + 9, 345_678L * width + 9], document.Search!.Matches);

            // Lines with "error" in any case, but without "net".
            Assert.Null(document.ApplyFilter([new BigFileCondition("error", false), new BigFileCondition("net", true)]));
            await TestClients.Until(() => document.Filter is { Running: false } filter && filter.ScannedTo == document.Size);
            var filter = document.Filter!;
            Assert.Equal([7L, 100_007, 200_007, 300_007], Enumerable.Range(0, filter.Count).Select(row => filter.Row(row).Line));
            window.Close();
            return 0;
        }, CancellationToken.None);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Detect_GoesByTheName_ThenByTheFirstLine()
    {
        Assert.Equal("C#", EditorLanguage.Detect("Program.CS", "using System;").Name);
        Assert.Equal("Makefile", EditorLanguage.Detect("/src/Makefile", "all:").Name);
        Assert.Equal("Python", EditorLanguage.Detect("deploy", "#!/usr/bin/env python3").Name);
        Assert.Equal("XML", EditorLanguage.Detect("data", "<?xml version=\"1.0\"?>").Name);
        Assert.Same(EditorLanguage.PlainText, EditorLanguage.Detect("README", "Hello"));
    }

    /// <summary>A user with the given shares, logged in for files, and the ids of the shares by name.</summary>
    private async Task<(belmetro.core.Client.ClientManager Client, Dictionary<string, string> Shares)> UserAsync(params (string Name, string Path, bool ReadOnly)[] shares)
    {
        var name = TestClients.CreateUser("edit", false, shares);
        var client = await TestClients.ConnectAsync(fixture, name, false, Services.FileServer);
        var listed = await TestClients.SharesAsync(client.Channel(Services.FileServer), shares.Length);
        return (client, listed.ToDictionary(share => share.Name, share => share.Id));
    }
}
