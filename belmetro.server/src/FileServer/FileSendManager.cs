using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.FileServer.Controllers;

namespace belmetro.server.FileServer;

/// <summary>
/// Sends files to their receivers (<see cref="FileReceiver"/>), at most
/// <see cref="MaxParallelUploads"/> at a time; the rest wait in order.
/// <para>
/// Each file is announced to its receiver with <see cref="Commands.FileReceiverInit"/>: to the
/// file's ReceiverRoundtripId when the receiver is ready, otherwise to the other side's file
/// service, which sets a receiver up (an upload to the server); the receiver's id is then taken
/// from its answer. The receiver answers with a
/// <see cref="Commands.FileTransferStatusReply"/>: an error, or the offset to send from. A
/// ResumeMd5 answer carries the MD5 of what the receiver holds; when it does not match the start of
/// the source the file is announced again as an overwrite. The rest of the file then goes out as one
/// stream under <see cref="Commands.FileReceiverData"/>, or as an empty message when nothing is
/// left, and the file is done when <see cref="Commands.FileReceiverLanded"/> comes back.
/// <see cref="Commands.FileReceiverPause"/> stops a file from either side,
/// <see cref="Commands.FileReceiverError"/> fails it, and
/// <see cref="Commands.FileReceiverSetSpeedLimit"/> changes its speed limit while it runs.
/// </para>
/// </summary>
public class FileSendManager : IMessageReceiver, IDisposable
{
    private readonly object _lock = new();
    private readonly Queue<FileTransferItem> _waiting = new();
    private readonly Dictionary<uint, FileTransferItem> _active = new();
    private bool _disposed;
    private IMessageSender? _communicator;

    /// <summary>The roundtrip id of whoever asked for the files: it hears about files no receiver can be told of.</summary>
    public uint? ResponseId { get; init; }

    /// <summary>How many files are on their way at once.</summary>
    public int MaxParallelUploads { get; init; } = 1;

    public uint RoundtripId { get; set; }

    public IMessageSender Communicator
    {
        get => _communicator!;
        set
        {
            // Progress comes from the transport the files go out on, so the handler follows the
            // communicator.
            if (_communicator is not null) _communicator.SendProgress -= SendProgress;
            _communicator = value;
            if (_communicator is not null) _communicator.SendProgress += SendProgress;
        }
    }

    public delegate void FileDoneDelegate(FileTransferItem item);

    /// <summary>A file has landed, failed or stopped; <see cref="FileTransferItem.HasError"/> and <see cref="FileTransferItem.Landed"/> tell which.</summary>
    public event FileDoneDelegate? FileDone;

    public void Initialize() { }

    /// <summary>Queues the files and starts as many as may run.</summary>
    public void AddFileToUpload(FileReceiverInit[] files)
    {
        lock (_lock)
        {
            if (_disposed) return;
            foreach (var file in files)
            {
                _waiting.Enqueue(new FileTransferItem { FileObject = file });
            }
        }

        Pump();
    }

    /// <summary>Starts waiting files while there is room.</summary>
    private void Pump()
    {
        while (true)
        {
            FileTransferItem? next = null;
            FileTransferItem? replaced = null;
            lock (_lock)
            {
                if (_disposed || _active.Count >= Math.Max(1, MaxParallelUploads) || _waiting.Count == 0) return;
                next = _waiting.Dequeue();
                // The same file asked for again starts over; the earlier one is let go.
                _active.Remove(next.FileObject.FileId, out replaced);
                _active.Add(next.FileObject.FileId, next);
            }

            if (replaced is not null) StopItem(replaced, tellReceiver: false);
            Announce(next);
        }
    }

    /// <summary>Tells the receiver about the file, with its real size, so it can ask for what it needs.</summary>
    private void Announce(FileTransferItem item)
    {
        var file = item.FileObject;
        try
        {
            file.Size = new FileInfo(file.SourceToOpen).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Failed(item, SafeError.For(_communicator, ex), tellReceiver: true);
            return;
        }

        item.StartDownloadTime = DateTime.Now;
        TransferLog.Line("send-mgr", file.FileId, $"announced to receiver {file.ReceiverRoundtripId}, source '{file.SourceToOpen}', size {file.Size}, intent {file.Intent}");
        // Without a receiver id the announcement goes to the other side's file service itself.
        SendTo(file.ReceiverRoundtripId == 0 ? null : file.ReceiverRoundtripId, Commands.FileReceiverInit, file);
    }

    public void ReceiveMessage(Message msg)
    {
        try
        {
            switch ((Commands)msg.CommandId)
            {
                case Commands.FileTransferStatusReply:
                    Asked(Wire.Decode<FileTransferStatusReply>(msg), PeerIdOf(msg));
                    break;

                case Commands.FileReceiverLanded:
                {
                    var status = Wire.Decode<FileTransferStatusReply>(msg);
                    var item = TakeFrom(status.FileId, msg);
                    if (item is null) break;
                    item.Landed = true;
                    item.IsDone = true;
                    item.EndDownloadTime = DateTime.Now;
                    TransferLog.Line("send-mgr", item.FileObject.FileId, $"landed, {status.Offset} bytes");
                    Done(item);
                    break;
                }

                case Commands.FileReceiverPause:
                {
                    // The receiver stopped taking the file.
                    var item = TakeFrom(Wire.Decode<FileTransferStatusReply>(msg).FileId, msg);
                    if (item is not null) StopItem(item, tellReceiver: false);
                    break;
                }

                case Commands.FileReceiverError:
                {
                    var status = Wire.Decode<FileTransferStatusReply>(msg);
                    var item = TakeFrom(status.FileId, msg);
                    if (item is not null) Failed(item, status.ErrorText ?? "The receiver failed", tellReceiver: false, taken: true);
                    break;
                }

                case Commands.FileReceiverSetSpeedLimit:
                {
                    var limit = Wire.Decode<SetSpeedLimitObject>(msg);
                    FileTransferItem? item;
                    lock (_lock) _active.TryGetValue(limit.FileId, out item);
                    if (item is null) break;
                    item.FileObject.HasSpeedLimit = limit.HasSpeedLimit;
                    item.FileObject.SpeedLimit = limit.SpeedLimit;
                    if (item.SendId != 0) _communicator?.SetSpeedLimit(item.SendId, limit.HasSpeedLimit, limit.SpeedLimit);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            TransferLog.Error("send-mgr", 0, "message " + msg.CommandId, ex);
        }
    }

    /// <summary>The receiver's answer to an announcement: start the data where it asks, or start over.</summary>
    private void Asked(FileTransferStatusReply status, uint? receiverId)
    {
        FileTransferItem? item;
        lock (_lock) _active.TryGetValue(status.FileId, out item);
        if (item is null || item.SendId != 0) return;

        var file = item.FileObject;
        // A receiver the other side set up on the announcement is known from here on.
        if (file.ReceiverRoundtripId == 0 && receiverId is uint id) file.ReceiverRoundtripId = id;

        if (status.HasError)
        {
            // The receiver has already given up on the file itself.
            if (Take(status.FileId) is { } failed) Failed(failed, status.ErrorText ?? "The receiver cannot take the file", tellReceiver: false, taken: true);
            return;
        }

        Stream source;
        try
        {
            source = FileManager.GetFileStream(file.SourceToOpen, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            if (Take(status.FileId) is { } failed) Failed(failed, SafeError.For(_communicator, ex), tellReceiver: true, taken: true);
            return;
        }

        long offset = Math.Clamp(status.Offset, 0, source.Length);

        if (status.CheckSum is not null && offset > 0
            && !string.Equals(FileReceiver.Md5Of(source, offset), status.CheckSum, StringComparison.OrdinalIgnoreCase))
        {
            // What the receiver holds is not the start of this file: it is sent whole.
            source.Dispose();
            TransferLog.Line("send-mgr", file.FileId, $"checksum of the first {offset} bytes differs - sending the whole file");
            file.Intent = FileExcistIntent.Overwrite;
            SendTo(file.ReceiverRoundtripId, Commands.FileReceiverInit, file);
            return;
        }

        item.Offset = offset;
        item.FileStream = source;
        TransferLog.Line("send-mgr", file.FileId, $"sending from {offset} of {source.Length}");

        if (offset >= source.Length)
        {
            // Nothing is missing: an empty message tells the receiver so.
            source.Dispose();
            item.FileStream = null;
            item.AllSent = true;
            item.AllSentAt = DateTime.Now;
            SendTo(file.ReceiverRoundtripId, Commands.FileReceiverData, (byte[]?)null);
            return;
        }

        var communicator = _communicator!;
        // The stream is the send queue's from here on: it closes it when the data is out or stopped.
        uint sendId = communicator.Role == SenderRole.Server
            ? communicator.Send(source, offset, (uint)Commands.FileReceiverData, file.ReceiverRoundtripId, RoundtripId, true, false, false, true, false, file.FileId)
            : communicator.Send(source, offset, (uint)Commands.FileReceiverData, RoundtripId, file.ReceiverRoundtripId, true, false, false, true, false, file.FileId);
        item.SendId = sendId;
        if (file.HasSpeedLimit) communicator.SetSpeedLimit(sendId, true, file.SpeedLimit);
    }

    private void SendProgress(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone)
    {
        FileTransferItem? item;
        lock (_lock) _active.TryGetValue(messageReference, out item);
        if (item is null || item.SendId == 0) return;

        item.SentBytes = sentBytes;
        item.LastSendBytes = lastMessageDataSize;
        item.Speed.AddByteCount(lastMessageDataSize);
        item.CurrentBytesPerSecond = item.Speed.GetBandwith();
        if (isDone && !item.AllSent)
        {
            item.AllSent = true;
            item.AllSentAt = DateTime.Now;
            item.FileStream = null;
        }
    }

    /// <summary>The core stopped one of the streams on the receiver's word.</summary>
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId)
    {
        FileTransferItem? item;
        lock (_lock)
        {
            item = _active.Values.FirstOrDefault(i => i.SendId == sendId && sendId != 0);
            if (item is not null) _active.Remove(item.FileObject.FileId);
        }
        if (item is not null) StopItem(item, tellReceiver: false);
    }

    /// <summary>
    /// Takes the file off the list when the message is about it: from its receiver, or from whoever
    /// asked for the files. A receiver the file was started over without (the same file announced
    /// again) is not heard any more.
    /// </summary>
    private FileTransferItem? TakeFrom(uint fileId, Message msg)
    {
        uint? from = PeerIdOf(msg);
        lock (_lock)
        {
            if (!_active.TryGetValue(fileId, out var item)) return null;
            if (from is not null && from != ResponseId && from != item.FileObject.ReceiverRoundtripId) return null;
            _active.Remove(fileId);
            return item;
        }
    }

    private FileTransferItem? Take(uint fileId)
    {
        lock (_lock)
        {
            return _active.Remove(fileId, out var item) ? item : null;
        }
    }

    private void Failed(FileTransferItem item, string message, bool tellReceiver, bool taken = false)
    {
        if (!taken) Take(item.FileObject.FileId);
        if (item.SendId != 0) _communicator?.StopSending(item.SendId);
        item.FileStream?.Dispose();
        item.HasError = true;
        item.ErrorText = message;
        item.EndDownloadTime = DateTime.Now;
        TransferLog.Line("send-mgr", item.FileObject.FileId, "error: " + message);

        if (tellReceiver)
        {
            // Without a receiver the one who asked for the file hears of it instead.
            uint? to = item.FileObject.ReceiverRoundtripId != 0 ? item.FileObject.ReceiverRoundtripId : ResponseId;
            if (to is uint id) SendTo(id, Commands.FileReceiverError,
                new FileTransferStatusReply { FileId = item.FileObject.FileId, HasError = true, ErrorText = message });
        }

        Done(item);
    }

    /// <summary>Stops a file that is under way; what the receiver has stays with it.</summary>
    private void StopItem(FileTransferItem item, bool tellReceiver)
    {
        if (item.SendId != 0 && !item.AllSent) _communicator?.StopSending(item.SendId);
        else item.FileStream?.Dispose();
        item.EndDownloadTime = DateTime.Now;
        TransferLog.Line("send-mgr", item.FileObject.FileId, $"stopped after {item.SentBytes} bytes");

        if (tellReceiver && item.FileObject.ReceiverRoundtripId != 0)
        {
            SendTo(item.FileObject.ReceiverRoundtripId, Commands.FileReceiverPause,
                new FileTransferStatusReply { FileId = item.FileObject.FileId, Offset = item.Offset + (long)item.SentBytes });
        }

        Done(item);
    }

    private void Done(FileTransferItem item)
    {
        try
        {
            FileDone?.Invoke(item);
        }
        catch (Exception e)
        {
            TransferLog.Error("send-mgr", item.FileObject.FileId, "done handler", e);
        }

        Pump();
    }

    /// <summary>Stops every file, running or waiting, and tells the receivers.</summary>
    public void StopAll()
    {
        List<FileTransferItem> running;
        lock (_lock)
        {
            running = _active.Values.ToList();
            _active.Clear();
            _waiting.Clear();
        }

        foreach (var item in running)
        {
            try
            {
                StopItem(item, tellReceiver: true);
            }
            catch (Exception ex)
            {
                // The connection may already be gone.
                TransferLog.Error("send-mgr", item.FileObject.FileId, "stop", ex);
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }

        StopAll();
        var communicator = _communicator;
        if (communicator is not null)
        {
            communicator.SendProgress -= SendProgress;
            communicator.UnSubscribeMessages(this);
        }
    }

    /// <summary>The other side's roundtrip id in a message, which sits in the slot of the other role.</summary>
    private uint? PeerIdOf(Message msg) =>
        _communicator?.Role == SenderRole.Server ? msg.ClientRoundtripId : msg.ServerRoundtripId;

    private void SendTo<T>(uint? receiverId, Commands command, T data)
    {
        var communicator = _communicator;
        if (communicator is null) return;

        byte[]? bytes = data is null ? null : Wire.Encode(data);
        // The receiver's id goes in its role's slot and this manager's in the other, so the
        // receiver can answer back to it.
        if (communicator.Role == SenderRole.Server)
            communicator.Send(bytes, (uint)command, receiverId, RoundtripId, false, false, false, true, false, null);
        else
            communicator.Send(bytes, (uint)command, RoundtripId, receiverId, false, false, false, true, false, null);
    }
}
