using System.Collections.ObjectModel;
using belmetro.client.Transfers;
using belmetro.core.Client;
using belmetro.server;
using belmetro.server.FileServer;
using belmetro.server.tests;

namespace belmetro.avalonia.client.tests;

/// <summary>
/// The client's transfer queue against a real server on 127.0.0.1: uploads and downloads arrive
/// byte for byte, a stopped file goes on from where it stopped, and an existing file is asked about.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class TransferTests : IDisposable
{
    private readonly ServerFixture _fixture;
    private readonly string _share = TestClients.TempFolder("share");
    private readonly string _local = TestClients.TempFolder("local");
    private readonly ObservableCollection<TransferItem> _items = new();
    private readonly object _ui = new();
    private readonly TransferEngine _engine;
    private ClientManager? _client;

    public TransferTests(ServerFixture fixture)
    {
        _fixture = fixture;
        // One lock stands in for the UI thread the program posts to.
        _engine = new TransferEngine(_items, action => { lock (_ui) action(); });
    }

    public void Dispose()
    {
        _client?.Dispose();
        Directory.Delete(_share, true);
        Directory.Delete(_local, true);
    }

    /// <summary>Logs in with a share and puts the engine on the file service's channel, as RestartAfterLogin does.</summary>
    private async Task<string> ConnectAsync()
    {
        var user = TestClients.CreateUser("ui-tx", false, ("Work", _share, false));
        _client = await TestClients.ConnectAsync(_fixture, user, false, Services.FileServer);
        var share = (await TestClients.SharesAsync(_client.Channel(Services.FileServer), 1)).Single();
        _client.Channel(Services.FileServer).SubscribeMessages(_engine);
        return share.Id;
    }

    private TransferItem Item(string shareId, TransferDirection direction, string source, string destination, long size, FileExcistIntent intent) => new()
    {
        SendDirection = direction, ShareId = shareId, SourceFile = source, DestinationFile = destination,
        FileName = source[(source.LastIndexOfAny(['\\', '/']) + 1)..], ActualSize = size, Intent = intent,
    };

    private void OnUi(Action action)
    {
        lock (_ui) action();
    }

    private static byte[] Random(int length)
    {
        var bytes = new byte[length];
        System.Random.Shared.NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public async Task UploadsAndDownloads_ArriveByteForByte_AndAnUnreadableFileFailsWithItsReason()
    {
        string shareId = await ConnectAsync();
        // over 1 MiB each, so both ends read the file ahead as they do a big one
        var up = Random(1_500_000);
        var down = Random(1_500_000);
        File.WriteAllBytes(Path.Combine(_local, "up.bin"), up);
        Directory.CreateDirectory(Path.Combine(_share, "in"));
        File.WriteAllBytes(Path.Combine(_share, "in", "down.bin"), down);

        var items = new[]
        {
            Item(shareId, TransferDirection.Upload, Path.Combine(_local, "up.bin"), @"\sub\up.bin", up.Length, FileExcistIntent.Overwrite),
            Item(shareId, TransferDirection.Download, @"\in\down.bin", Path.Combine(_local, "got", "down.bin"), down.Length, FileExcistIntent.Overwrite),
            Item(shareId, TransferDirection.Upload, Path.Combine(_local, "missing.bin"), @"\missing.bin", 10, FileExcistIntent.Overwrite),
        };
        OnUi(() => _engine.Add(items));
        await TestClients.Until(() => items.All(i => i.Status is TransferStatus.Finished or TransferStatus.Error), 60);

        Assert.Equal(new[] { TransferStatus.Finished, TransferStatus.Finished, TransferStatus.Error }, items.Select(i => i.Status));
        Assert.Equal(up, File.ReadAllBytes(Path.Combine(_share, "sub", "up.bin")));
        Assert.Equal(down, File.ReadAllBytes(Path.Combine(_local, "got", "down.bin")));
        Assert.False(string.IsNullOrEmpty(items[2].StatusDetail));
        Assert.False(File.Exists(Path.Combine(_share, "missing.bin")));
    }

    [Fact]
    public async Task AStoppedUpload_GoesOnFromWhereItStopped()
    {
        string shareId = await ConnectAsync();
        var bytes = Random(2_000_000);
        File.WriteAllBytes(Path.Combine(_local, "big.bin"), bytes);
        var item = Item(shareId, TransferDirection.Upload, Path.Combine(_local, "big.bin"), @"\big.bin", bytes.Length, FileExcistIntent.Overwrite);
        // 2 Mbit/s: a quarter of a megabyte a second, so it is caught under way.
        OnUi(() => _engine.SpeedLimitMbit = 2);
        OnUi(() => _engine.Add([item]));
        await TestClients.Until(() => item.TransferredBytes > 500_000, 30);

        OnUi(() => _engine.Stop([item]));
        Assert.Equal(TransferStatus.Stopped, item.Status);
        long kept = 0;
        await TestClients.Until(() => (kept = new FileInfo(Path.Combine(_share, "big.bin")).Length) > 0);

        OnUi(() => _engine.SetSpeedLimit([item], 0));
        OnUi(() => _engine.Resume([item]));
        await TestClients.Until(() => item.Status is TransferStatus.Finished or TransferStatus.Error, 60);

        Assert.Equal(TransferStatus.Finished, item.Status);
        Assert.Equal(FileExcistIntent.Resume, item.Intent);
        Assert.True(item.Offset > 0 && item.Offset <= kept + 1_000_000, $"went on from {item.Offset}, {kept} were there");
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_share, "big.bin")));
    }

    [Fact]
    public async Task AnExistingFile_IsAskedAbout_AndTheAnswerIsFollowed()
    {
        string shareId = await ConnectAsync();
        var fresh = Random(200_000);
        var old = Random(50_000);
        File.WriteAllBytes(Path.Combine(_local, "a.bin"), fresh);
        File.WriteAllBytes(Path.Combine(_share, "a.bin"), old);
        File.WriteAllBytes(Path.Combine(_share, "b.bin"), fresh);
        File.WriteAllBytes(Path.Combine(_local, "b.bin"), old);
        File.WriteAllBytes(Path.Combine(_share, "c.bin"), fresh);
        File.WriteAllBytes(Path.Combine(_local, "d.bin"), fresh);
        File.WriteAllBytes(Path.Combine(_share, "d.bin"), old);
        File.WriteAllBytes(Path.Combine(_share, "e.bin"), fresh);
        File.WriteAllBytes(Path.Combine(_local, "e.bin"), old);

        var asked = new List<string>();
        // a.bin goes up over the old one; b.bin is left alone (no answer stops it); d.bin and e.bin
        // are skipped; a file that is not there yet is not asked about.
        _engine.Ask = item =>
        {
            asked.Add(item.FileName);
            return Task.FromResult<FileExcistIntent?>(item.FileName switch { "a.bin" => FileExcistIntent.Overwrite, "b.bin" => null, _ => FileExcistIntent.SkipIfExist });
        };
        var upload = Item(shareId, TransferDirection.Upload, Path.Combine(_local, "a.bin"), @"\a.bin", fresh.Length, FileExcistIntent.ShowUserOptions);
        var download = Item(shareId, TransferDirection.Download, @"\b.bin", Path.Combine(_local, "b.bin"), fresh.Length, FileExcistIntent.ShowUserOptions);
        var fresher = Item(shareId, TransferDirection.Download, @"\c.bin", Path.Combine(_local, "c.bin"), fresh.Length, FileExcistIntent.ShowUserOptions);
        var skips = new[]
        {
            Item(shareId, TransferDirection.Upload, Path.Combine(_local, "d.bin"), @"\d.bin", fresh.Length, FileExcistIntent.ShowUserOptions),
            Item(shareId, TransferDirection.Download, @"\e.bin", Path.Combine(_local, "e.bin"), fresh.Length, FileExcistIntent.ShowUserOptions),
        };
        OnUi(() => _engine.Add([upload, download, fresher, .. skips]));
        await TestClients.Until(() => upload.Status == TransferStatus.Finished && download.Status == TransferStatus.Stopped
            && fresher.Status is TransferStatus.Finished or TransferStatus.Error && skips.All(s => s.Status is TransferStatus.Finished or TransferStatus.Stopped or TransferStatus.Error), 30);

        Assert.Equal(new[] { "a.bin", "b.bin", "d.bin", "e.bin" }, asked.Order());
        // A skip is no transfer: stopped, with nothing counted, and the file there as it was.
        Assert.All(skips, s => Assert.Equal((TransferStatus.Stopped, "Skipped", 0L), (s.Status, s.StatusText, s.TransferredBytes)));
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(_share, "d.bin")));
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(_local, "e.bin")));
        Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(_share, "a.bin")));
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(_local, "b.bin")));
        Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(_local, "c.bin")));
    }
}
