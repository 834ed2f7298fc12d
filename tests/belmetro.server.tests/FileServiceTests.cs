using System.Text;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.server.tests;

/// <summary>
/// The file service (service 1) as the client's browser and editor use it: a user with a share to
/// write in and a read-only one, logged in through core's ClientManager on 127.0.0.1.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class FileServiceTests : IAsyncLifetime
{
    private readonly ServerFixture _fixture;
    private readonly string _work = TestClients.TempFolder("work");
    private readonly string _archive = TestClients.TempFolder("archive");
    private ClientManager _client = null!;
    private ServiceChannel _channel = null!;
    private ShareRootItem _workShare = null!;
    private ShareRootItem _archiveShare = null!;

    public FileServiceTests(ServerFixture fixture) => _fixture = fixture;

    public async Task InitializeAsync()
    {
        var user = TestClients.CreateUser("fs", false, ("Work", _work, false), ("Archive", _archive, true));
        _client = await TestClients.ConnectAsync(_fixture, user, false, Services.FileServer);
        _channel = _client.Channel(Services.FileServer);
        var shares = await TestClients.SharesAsync(_channel, 2);
        _workShare = shares.Single(s => s.Name == "Work");
        _archiveShare = shares.Single(s => s.Name == "Archive");
    }

    public Task DisposeAsync()
    {
        _client.Dispose();
        Directory.Delete(_work, true);
        Directory.Delete(_archive, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task SharesAndFolders_AreListedAndChanged_ButNotOutsideTheShareOrOnAReadOnlyOne()
    {
        Assert.False(_workShare.IsReadOnly);
        Assert.True(_archiveShare.IsReadOnly);
        Directory.CreateDirectory(Path.Combine(_work, "docs"));
        File.WriteAllText(Path.Combine(_work, "a.txt"), "hello");

        var listing = Wire.Decode<FolderItems>(await TestClients.AskAsync(_channel, (uint)Commands.GetFolderItemList,
            new RemotePath { ShareId = _workShare.Id, Path = @"\", RoundtripReference = 5 }));
        Assert.Equal(5, listing.RoundtripReference);
        Assert.Equal(@"\docs", Assert.Single(listing.Directories).FullName);
        Assert.Equal((@"\a.txt", 5L), (Assert.Single(listing.Files).FullName, listing.Files[0].Length));

        // Changes answer nothing when they work; the disk shows them.
        _channel.Send(Wire.Encode(new RemotePath { ShareId = _workShare.Id, Path = @"\docs\made" }), (uint)Commands.CmdCreateDir);
        _channel.Send(Wire.Encode(new RenameObject { ShareId = _workShare.Id, FromName = @"\a.txt", ToName = @"\docs\b.txt" }), (uint)Commands.CmdRenameFile);
        await TestClients.Until(() => Directory.Exists(Path.Combine(_work, "docs", "made")) && File.Exists(Path.Combine(_work, "docs", "b.txt")));
        _channel.Send(Wire.Encode(new DeleteObject { ShareId = _workShare.Id, DirsToDelete = [@"\docs\made"], FilesToDelete = [@"\docs\b.txt"] }), (uint)Commands.CmdDelete);
        await TestClients.Until(() => Directory.GetFileSystemEntries(Path.Combine(_work, "docs")).Length == 0);

        // Nothing is written to a read-only share, and nothing outside a share is shown.
        var refused = await TestClients.AskAsync(_channel, (uint)Commands.CmdCreateDir,
            new RemotePath { ShareId = _archiveShare.Id, Path = @"\new", RoundtripReference = 9 });
        Assert.Equal((uint)Commands.NotAllowedShareIsReadOnly, refused.CommandId);
        var refusal = Wire.Decode<RequestRefusal>(refused);
        Assert.Equal(9, refusal.Reference);
        Assert.Contains("read-only", refusal.Reason);
        Assert.False(Directory.Exists(Path.Combine(_archive, "new")));

        var outside = await TestClients.AskAsync(_channel, (uint)Commands.GetFolderItemList,
            new RemotePath { ShareId = _workShare.Id, Path = @"\..\..", RoundtripReference = 11 });
        Assert.Equal((uint)Commands.BadPath, outside.CommandId);
    }

    [Fact]
    public async Task AShareAtTheFileSystemRoot_ListsItsRootAndTheFoldersBelow()
    {
        File.WriteAllText(Path.Combine(_work, "a.txt"), "hello");
        var user = TestClients.CreateUser("disk", false, ("Disk", "/", true));
        using var client = await TestClients.ConnectAsync(_fixture, user, false, Services.FileServer);
        var channel = client.Channel(Services.FileServer);
        var disk = Assert.Single(await TestClients.SharesAsync(channel, 1));

        var root = Wire.Decode<FolderItems>(await TestClients.AskAsync(channel, (uint)Commands.GetFolderItemList,
            new RemotePath { ShareId = disk.Id, Path = @"\", RoundtripReference = 1 }));
        Assert.Contains(@"\tmp", root.Directories.Select(d => d.FullName));
        var work = @"\" + WirePath.ToWire(Path.GetRelativePath("/", _work));
        var listing = Wire.Decode<FolderItems>(await TestClients.AskAsync(channel, (uint)Commands.GetFolderItemList,
            new RemotePath { ShareId = disk.Id, Path = work, RoundtripReference = 2 }));
        Assert.Equal(work + @"\a.txt", Assert.Single(listing.Files).FullName);
    }

    [Fact]
    public async Task AFailedRename_IsRefusedWithAReasonThatNamesNoServerPath()
    {
        var failed = await TestClients.AskAsync(_channel, (uint)Commands.CmdRenameFile,
            new RenameObject { ShareId = _workShare.Id, FromName = @"\nosuch.txt", ToName = @"\other.txt", RoundtripReference = 4 });
        Assert.Equal((uint)Commands.BadPath, failed.CommandId);
        var refusal = Wire.Decode<RequestRefusal>(failed);
        Assert.Equal("The file was not found on the server.", refusal.Reason);
    }

    [Fact]
    public async Task AFolderWatcher_ReportsChanges_AndStopsWhenRemoved()
    {
        var files = new Inbox();
        var tree = new Inbox();
        _channel.SubscribeMessages(files);
        _channel.SubscribeMessages(tree);
        var root = Wire.Encode(new RemotePath { ShareId = _workShare.Id, Path = @"\" });
        _channel.Send(root, (uint)Commands.AddFileSystemEventMonitor, files.RoundtripId);
        _channel.Send(root, (uint)Commands.AddDirectoryEventMonitor, tree.RoundtripId);
        _channel.Send(root, (uint)Commands.RemoveDirectoryEventMonitor, tree.RoundtripId);
        // An answered request after them: the server has taken the three in order.
        await TestClients.AskAsync(_channel, (uint)Commands.GetDriveList, Array.Empty<byte>());

        File.WriteAllText(Path.Combine(_work, "watched.txt"), "12345");
        var created = Assert.IsType<Message>(files.Next((uint)Commands.FileSystemEventFilesCreated));
        var item = Assert.Single(Wire.Decode<List<ChangedFolderItem>>(created));
        Assert.Equal((_workShare.Id, @"\", @"\watched.txt", "watched.txt"), (item.ShareId, item.Path, item.FullPath, item.Name));

        // The folder tree's watcher was removed: a new folder reaches the file list only.
        Directory.CreateDirectory(Path.Combine(_work, "sub"));
        var folder = Assert.IsType<Message>(files.Next((uint)Commands.FileSystemEventDirectoriesCreated));
        Assert.Equal(@"\sub", Assert.Single(Wire.Decode<List<ChangedFolderItem>>(folder)).Directory.FullName);
        Assert.Null(tree.Next((uint)Commands.FileSystemEventDirectoriesCreated, 1500));

        _channel.Send(root, (uint)Commands.RemoveFileSystemEventMonitor, files.RoundtripId);
        await TestClients.AskAsync(_channel, (uint)Commands.GetDriveList, Array.Empty<byte>());
        File.Delete(Path.Combine(_work, "watched.txt"));
        Assert.Null(files.Next((uint)Commands.FileSystemEventFilesDeleted, 1500));
    }

    [Fact]
    public async Task RemoteEdit_SavesOverTheVersionItRead_RefusesAStaleSave_AndScansABigFile()
    {
        var notes = Path.Combine(_work, "notes.txt");
        File.WriteAllText(notes, "first");
        var read = Wire.Decode<EditFileContent>(await TestClients.AskAsync(_channel, (uint)Commands.CmdEditRead,
            new EditFileRequest { ShareId = _workShare.Id, Path = @"\notes.txt", RoundtripReference = 1 }));
        Assert.Equal("first", Encoding.UTF8.GetString(read.Content));

        var saved = Wire.Decode<EditFileSaved>(await TestClients.AskAsync(_channel, (uint)Commands.CmdEditWrite,
            new EditFileSave { ShareId = _workShare.Id, Path = @"\notes.txt", Content = "second"u8.ToArray(), ExpectedVersion = read.Version }));
        Assert.False(saved.Conflict);
        Assert.Equal("second", File.ReadAllText(notes));

        // Someone else changes the file: a save over the version read before is a conflict.
        File.WriteAllText(notes, "theirs");
        var stale = Wire.Decode<EditFileSaved>(await TestClients.AskAsync(_channel, (uint)Commands.CmdEditWrite,
            new EditFileSave { ShareId = _workShare.Id, Path = @"\notes.txt", Content = "mine"u8.ToArray(), ExpectedVersion = saved.Version }));
        Assert.True(stale.Conflict);
        Assert.Equal("theirs", File.ReadAllText(notes));

        // A search over a file bigger than the scanner's block finds a match split across blocks.
        var big = new byte[3_000_000];
        Array.Fill(big, (byte)'x');
        long[] at = [100, BigFileScanner.BlockBytes - 3, 2_500_000];
        foreach (var offset in at) "needle"u8.CopyTo(big.AsSpan((int)offset));
        File.WriteAllBytes(Path.Combine(_work, "big.log"), big);
        var scanned = Wire.Decode<BigScanResult>(await TestClients.AskAsync(_channel, (uint)Commands.CmdBigScan,
            new BigScanRequest
            {
                ShareId = _workShare.Id, Path = @"\big.log", Kind = BigScanKind.Search, Length = big.Length,
                Patterns = [new BigScanPattern { Bytes = "needle"u8.ToArray() }], RoundtripReference = 3
            }));
        Assert.Equal(at, scanned.Starts);
        Assert.Equal(big.Length, scanned.Size);
    }
}
