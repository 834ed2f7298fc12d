using System.Collections.Concurrent;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models.UserModels;

namespace belmetro.server.tests;

/// <summary>
/// Uploads and downloads as the client makes them: the client's side of the wire is the same
/// FileSendManager (sending) and FileReceiveManager/FileReceiver (receiving) the server uses, on
/// core's ClientManager against the server on 127.0.0.1.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class TransferTests : IDisposable
{
    private readonly ServerFixture _fixture;
    private readonly string _share = TestClients.TempFolder("share");
    private readonly string _local = TestClients.TempFolder("local");
    private readonly string _readOnly = TestClients.TempFolder("readonly");

    public TransferTests(ServerFixture fixture) => _fixture = fixture;

    public void Dispose()
    {
        Directory.Delete(_share, true);
        Directory.Delete(_local, true);
        Directory.Delete(_readOnly, true);
    }

    [Fact]
    public async Task UploadsAndDownloads_ArriveByteForByte_ResumingWhatIsAlreadyThere()
    {
        var user = TestClients.CreateUser("tx", false, ("Work", _share, false), ("Archive", _readOnly, true));
        using var client = await TestClients.ConnectAsync(_fixture, user, false, Services.FileServer);
        var channel = client.Channel(Services.FileServer);
        var shares = await TestClients.SharesAsync(channel, 2);
        var share = shares.Single(s => s.Name == "Work");

        // Up: a few files, one of them already partly on the server; one more, to the read-only
        // share, is refused.
        var up = new[] { ("a.bin", 300_000), ("b.bin", 5_000_000), ("empty.bin", 0), ("resumed.bin", 2_000_000) }
            .Select(f => (Name: f.Item1, Bytes: Random(f.Item2))).ToArray();
        foreach (var (name, bytes) in up) File.WriteAllBytes(Path.Combine(_local, name), bytes);
        Directory.CreateDirectory(Path.Combine(_share, "up"));
        File.WriteAllBytes(Path.Combine(_share, "up", "resumed.bin"), up[3].Bytes[..700_000]);

        var sent = new ConcurrentDictionary<uint, FileTransferItem>();
        var sender = new FileSendManager { MaxParallelUploads = 2 };
        sender.FileDone += item => sent[item.FileObject.FileId] = item;
        channel.SubscribeMessages(sender);
        sender.AddFileToUpload(up.Select((f, i) => new FileReceiverInit
        {
            ShareId = share.Id, FileId = (uint)(1 + i), SrcFilePath = Path.Combine(_local, f.Name),
            DestFilePath = @"\up\" + f.Name, Intent = FileExcistIntent.Resume
        }).Append(new FileReceiverInit
        {
            ShareId = shares.Single(s => s.IsReadOnly).Id, FileId = 5, SrcFilePath = Path.Combine(_local, "a.bin"), DestFilePath = @"\a.bin"
        }).ToArray());
        await TestClients.Until(() => sent.Count == up.Length + 1, 60);

        Assert.All(up.Select((_, i) => sent[(uint)(1 + i)]), item => Assert.True(item.Landed, item.ErrorText));
        Assert.Equal((false, "Destination write protected"), (sent[5].Landed, sent[5].ErrorText));
        Assert.Empty(Directory.GetFiles(_readOnly));
        foreach (var (name, bytes) in up) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_share, "up", name)));
        Assert.Equal(700_000, sent[4].Offset);

        // Down: a file whose partial copy is the start of it is resumed, one whose partial copy
        // is not is sent whole.
        var down = new[] { ("d1.bin", 1_000_000), ("kept.bin", 3_000_000), ("wrong.bin", 2_000_000) }
            .Select(f => (Name: f.Item1, Bytes: Random(f.Item2))).ToArray();
        Directory.CreateDirectory(Path.Combine(_share, "down"));
        foreach (var (name, bytes) in down) File.WriteAllBytes(Path.Combine(_share, "down", name), bytes);
        File.WriteAllBytes(Path.Combine(_local, "kept.bin"), down[1].Bytes[..1_200_000]);
        File.WriteAllBytes(Path.Combine(_local, "wrong.bin"), Random(900_000));

        var received = new ConcurrentDictionary<uint, FileReceiver>();
        var receivers = new FileReceiveManager();
        receivers.FileStatusUpdated += (id, receiver) => received[id] = receiver;
        var asker = new Inbox();
        channel.SubscribeMessages(asker);
        var wanted = down.Select((f, i) =>
        {
            var init = new FileReceiverInit
            {
                ShareId = share.Id, FileId = (uint)(10 + i), SrcFilePath = @"\down\" + f.Name,
                DestFilePath = Path.Combine(_local, f.Name), Size = f.Bytes.Length, Intent = FileExcistIntent.ResumeMd5
            };
            init.ReceiverRoundtripId = receivers.Prepare(init, channel);
            init.ReceiverReady = true;
            Assert.NotEqual(0u, init.ReceiverRoundtripId);
            return init;
        }).ToArray();
        channel.Send(Wire.Encode(wanted), (uint)Commands.FileReceiverServerInit, asker.RoundtripId);
        // A receiver is off the manager's list once its file has landed or failed.
        await TestClients.Until(() => received.Count == down.Length && wanted.All(f => !receivers.IsReceiving(f.FileId)), 60);

        Assert.All(received.Values, receiver => Assert.False(receiver.HasError));
        foreach (var (name, bytes) in down) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_local, name)));
        Assert.Equal(1_200_000, received[11].Offset);
        Assert.Equal(0, received[12].Offset);
    }

    [Fact]
    public async Task AUserLimitBelowOneDataFrame_StillLetsDataThrough()
    {
        // 1 Mbit/s is 125,000 bytes a second, less than one 153,600-byte data frame.
        var user = TestClients.CreateUser("slow", false, ("Work", _share, false));
        UserController.UpdateUserSpeedSettings(new UserSpeedLimitSettings { UserId = UserController.GetUser(user)!.UserId, HasDlSpeedLimit = true, DlSpeedLimit = 1 });
        using var client = await TestClients.ConnectAsync(_fixture, user, false, Services.FileServer);
        var channel = client.Channel(Services.FileServer);
        var share = Assert.Single(await TestClients.SharesAsync(channel, 1));
        var bytes = Random(300_000);
        File.WriteAllBytes(Path.Combine(_share, "slow.bin"), bytes);

        var read = Wire.Decode<EditFileContent>(await TestClients.AskAsync(channel, (uint)Commands.CmdEditRead,
            new EditFileRequest { ShareId = share.Id, Path = @"\slow.bin" }));
        Assert.Equal(bytes, read.Content);
    }

    private static byte[] Random(int length)
    {
        var bytes = new byte[length];
        System.Random.Shared.NextBytes(bytes);
        return bytes;
    }
}
