using System.Collections.Concurrent;
using ProtoBuf;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.client.Remote;

/// <summary>The client end of the file server's protocol. Every method sends a request and waits for the
/// server's answer; <see cref="IMessageReceiver"/> is how the reply lands here.</summary>
public sealed class RemoteFileSystem : IMessageReceiver, IDisposable
{
    /// <summary>How long to wait for the server to answer a request.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a change is watched for its refusal — see <see cref="ChangeAsync"/>.</summary>
    public TimeSpan RefusalWindow { get; set; } = TimeSpan.FromMilliseconds(400);

    // Requests are strictly one at a time: a second request waits until the first one is finished.
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);
    private readonly object _lock = new();

    private TaskCompletionSource<Message>? _waiting;
    private string? _lost;
    private Commands _expected;
    private long _expectedReference;
    private int _nextReference;

    /// <summary>The roundtrip id every request is sent with.</summary>
    public uint RoundtripId { get; set; }

    public IMessageSender? Communicator { get; set; }
    public void Dispose() => _oneAtATime.Dispose();

    // --- IMessageReceiver --------------------------------------------------

    public void Initialize() { }

    /// <summary>The link ended before the answer came.</summary>
    public void ConnectionLost(string reason = "The server closed the connection.")
    {
        TaskCompletionSource<Message>? waiting;
        lock (_lock)
        {
            // Once set, this is never cleared, so every later request fails straight away with
            // ConnectionLostException.
            _lost = reason;
            waiting = _waiting;
        }
        // Completion happens outside the lock. The waiting slot is not cleared here, because
        // RequestAsync clears it in its finally block.
        waiting?.TrySetException(new ConnectionLostException(reason));
    }

    public void ReceiveMessage(Message msg)
    {
        var id = (Commands)msg.CommandId;
        TaskCompletionSource<Message>? waiting;
        long reference;
        lock (_lock)
        {
            waiting = _waiting;
            reference = _expectedReference;
            // When expected is zero, as for changes, only a refusal can complete the wait. Any
            // ordinary answer is ignored.
            var isExpected = _expected != 0 && id == _expected;
            var isRefusal = id is Commands.BadPath
                                or Commands.NotAllowedShareIsReadOnly;
            // Messages that arrive while nothing is waiting, or that are neither the expected
            // answer nor a refusal, are dropped without a reply.
            if (waiting == null || (!isExpected && !isRefusal)) return;
        }

        // An answer or refusal only counts when it carries the number of the request being waited on.
        if ((ReferenceOf(msg) ?? 0) != reference) return;

        // Another thread may have cleared or replaced the waiting slot after the first lock was
        // released, so only the caller whose slot is still current finishes it. This stops a stale
        // reply from completing a newer request.
        lock (_lock) { if (ReferenceEquals(_waiting, waiting)) _waiting = null; else return; }
        waiting.TrySetResult(msg);
    }

    /// <summary>Nothing is streamed to this client, so there is nothing to stop.</summary>
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

    // --- the server's part --------------------------------------------------

    /// <summary>The shares the server offers this client.</summary>
    public async Task<List<ShareRootItem>> GetSharesAsync()
    {
        var reply = await RequestAsync(Commands.GetDriveList, null,
            Commands.GetDriveList, Timeout, 0);
        using var stream = new MemoryStream(reply.Data ?? Array.Empty<byte>());
        // An empty or missing payload comes back as an empty list rather than null.
        return Serializer.Deserialize<List<ShareRootItem>>(stream) ?? new();
    }

    /// <summary>One directory's entries: its folders and files.</summary>
    public async Task<FolderItems> ListAsync(string shareId, string path)
    {
        var reference = NextReference();
        var reply = await RequestAsync(Commands.GetFolderItemList,
            Proto(new RemotePath { ShareId = shareId, Path = path, RoundtripReference = reference }),
            Commands.GetFolderItemList, Timeout, reference);
        var items = Wire.Decode<FolderItems>(reply);
        // Null collections are replaced with empty ones, so callers can enumerate without
        // checking.
        items.Directories ??= new();
        items.Files ??= new();
        return items;
    }

    /// <summary>Everything beneath a selection, for a download or an upload.</summary>
    public async Task<FileDirectoriesToTransfer> ExpandAsync(IEnumerable<RemoteObject> objects)
    {
        var reference = NextReference();
        var wire = objects.ToList();
        // Every object in the selection carries the same reference. The caller's objects are
        // modified in place.
        foreach (var item in wire) item.RoundtripReference = reference;
        var reply = await RequestAsync(Commands.GetRemotePaths,
            Proto(wire), Commands.GetRemotePaths, Timeout, reference);
        using var stream = new MemoryStream(reply.Data ?? Array.Empty<byte>());
        return Serializer.Deserialize<FileDirectoriesToTransfer>(stream) ?? new FileDirectoriesToTransfer();
    }

    /// <summary>Creates a folder.</summary>
    public Task CreateDirectoryAsync(string shareId, string path)
    {
        var reference = NextReference();
        return ChangeAsync(Commands.CmdCreateDir,
            Proto(new RemotePath { ShareId = shareId, Path = path, RoundtripReference = reference }),
            reference);
    }

    /// <summary>Deletes the files and folders a selection covers.</summary>
    public Task DeleteAsync(string shareId, IEnumerable<string>? files, IEnumerable<string>? directories)
    {
        var reference = NextReference();
        var request = new DeleteObject
        {
            ShareId = shareId,
            FilesToDelete = files?.ToList() ?? new(),
            DirsToDelete = directories?.ToList() ?? new(),
            RoundtripReference = reference
        };
        return ChangeAsync(Commands.CmdDelete, Proto(request), reference);
    }

    /// <summary>Renames (or moves) one file or folder inside a share.</summary>
    public Task RenameAsync(string shareId, string from, string to, bool isDirectory)
    {
        var reference = NextReference();
        return ChangeAsync(isDirectory ? Commands.CmdRenameDir : Commands.CmdRenameFile,
            Proto(new RenameObject { ShareId = shareId, FromName = from, ToName = to,
                RoundtripReference = reference }), reference);
    }

    /// <summary>A fresh reference for a request; never zero.</summary>
    private int NextReference()
    {
        var reference = Interlocked.Increment(ref _nextReference);
        // The counter can wrap to zero after about 4.29 billion increments. Zero means "no
        // reference" to ReceiveMessage, so it is skipped and the next value is used.
        return reference != 0 ? reference : Interlocked.Increment(ref _nextReference);
    }

    // A change answers with nothing on success; only a refusal comes back, so the change is watched for
    // a refusal for a short while.
    private async Task ChangeAsync(Commands command, byte[] request, int reference)
    {
        try
        {
            // Passing zero as the expected command means success never arrives as a message. Only
            // a refusal inside RefusalWindow can end the wait early and raise
            // RemoteOperationException.
            await RequestAsync(command, request, 0, RefusalWindow, reference);
        }
        catch (TimeoutException)
        {
            // Nothing came back to refuse the change.
        }
    }

    /// <summary>Sends one request and waits for its answer, but only for the reference this one is checked
    /// against — a late answer to one already abandoned is buried.</summary>
    private async Task<Message> RequestAsync(Commands command, byte[]? request, Commands expected,
        TimeSpan timeout, long reference)
    {
        // The sender is read once here, so a later change to Communicator does not affect this
        // request.
        var sender = Communicator ?? throw new InvalidOperationException("Not connected.");
        await _oneAtATime.WaitAsync();
        try
        {
            // Continuations run asynchronously so that TrySetResult, called inside ReceiveMessage,
            // does not run the caller's code on the receiving thread.
            var waiting = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                // This check happens after the semaphore is taken. A loss reported while this
                // request was queued is therefore seen before anything is sent.
                if (_lost != null) throw new ConnectionLostException(_lost);
                // The slot is set before Send so that a reply arriving immediately still finds
                // someone waiting.
                _waiting = waiting;
                _expected = expected;
                _expectedReference = reference;
            }

            sender.Send(request, (uint)command, RoundtripId, null, false, false, false, true, false, null);

            // After a timeout the slot is cleared in the finally block. A late reply then finds no
            // waiter and is dropped.
            var finished = await Task.WhenAny(waiting.Task, Task.Delay(timeout));
            if (finished != waiting.Task)
                throw new TimeoutException($"No answer from the server to {command} within {timeout.TotalSeconds:0.#}s.");

            var reply = await waiting.Task;

            // A refusal comes back in place of the answer.
            return (Commands)reply.CommandId switch
            {
                Commands.BadPath =>
                    throw new RemoteOperationException(RefusalOf(reply)?.Reason ?? "The server refused the path."),
                Commands.NotAllowedShareIsReadOnly =>
                    throw new RemoteOperationException(RefusalOf(reply)?.Reason ?? "The share is read-only."),
                _ => reply
            };
        }
        finally
        {
            // The slot is cleared before Release so the next request starts with no leftover
            // waiter.
            lock (_lock) { _waiting = null; }
            _oneAtATime.Release();
        }
    }

    // --- helpers -----------------------------------------------------------

    private static RequestRefusal? RefusalOf(Message reply)
    {
        try
        {
            using var stream = new MemoryStream(reply.Data ?? Array.Empty<byte>());
            return Serializer.Deserialize<RequestRefusal>(stream);
        }
        catch (Exception) { return null; }
    }

    /// <summary>The reference an answer carries, or nothing when it carries none.</summary>
    private static long? ReferenceOf(Message msg)
    {
        try
        {
            switch ((Commands)msg.CommandId)
            {
                case Commands.BadPath:
                case Commands.NotAllowedShareIsReadOnly:
                    // A refusal carries its request's reference inside RequestRefusal. ReferenceOf
                    // decodes the payload a second time, apart from the decode done by the caller.
                    return RefusalOf(msg)?.Reference;
                case Commands.GetFolderItemList:
                    return Wire.Decode<FolderItems>(msg)?.RoundtripReference;
                case Commands.GetRemotePaths:
                    using (var stream = new MemoryStream(msg.Data ?? Array.Empty<byte>()))
                        return Serializer.Deserialize<FileDirectoriesToTransfer>(stream)?.RoundtripReference;
                default:
                    return null;
            }
        }
        catch (Exception) { return null; }
    }

    // Serializes a value in the wire's protobuf format.
    private static byte[] Proto<T>(T value)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, value);
        return stream.ToArray();
    }
}
