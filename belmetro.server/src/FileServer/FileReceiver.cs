using System.Security.Cryptography;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.server.FileServer;

/// <summary>
/// The receiving end of one file: it writes what a sender (<see cref="FileSendManager"/>, or the
/// client's uploader) streams to it, on whichever side of the connection it lives.
/// <para>
/// The receiver decides where the data starts: from the destination it finds and the intent it is
/// given it asks for the first byte it still needs with a <see cref="Commands.FileTransferStatusReply"/>
/// (Offset; for <see cref="FileExcistIntent.ResumeMd5"/> the MD5 of what it already holds in
/// CheckSum; ResumeOnFinishedFile when nothing is missing). The sender answers with the rest of the
/// file as one stream under <see cref="Commands.FileReceiverData"/> (an empty message when nothing is
/// left), or with a new <see cref="Commands.FileReceiverInit"/> that starts the file over. When the
/// last byte is on disk the receiver says so with <see cref="Commands.FileReceiverLanded"/>.
/// </para>
/// </summary>
public class FileReceiver : IMessageReceiver
{
    private readonly FileReceiverInit _init;
    private readonly object _lock = new();

    /// <summary>The sender's roundtrip id, which every answer is addressed to; zero until it is known.</summary>
    private uint _peerId;

    private FileStream? _file;
    private long _offset;
    private long _written;
    private bool _done;
    private bool _disposed;
    /// <summary>An existing destination kept as it is (SkipIfExist): nothing is written to it.</summary>
    private bool _keep;
    /// <summary>The sender stopped the file itself, so it need not be told to.</summary>
    private bool _senderStopped;
    /// <summary>The message id of the data stream, so a stop can be sent for it.</summary>
    private uint _messageId;

    /// <param name="init">The file as announced; its DestFilePath is where it is written.</param>
    /// <param name="roundtripId">The sender's roundtrip id; zero when the sender announces itself later.</param>
    public FileReceiver(FileReceiverInit init, uint roundtripId)
    {
        _init = init;
        _peerId = roundtripId;
    }

    /// <summary>
    /// When true (the default) the receiver asks for its first chunk as soon as it is subscribed;
    /// otherwise it waits until the sender's <see cref="Commands.FileReceiverInit"/> reaches it.
    /// </summary>
    public bool ReplyOnInitialize { get; init; } = true;

    /// <summary>Set when the destination could not be prepared or the file failed.</summary>
    public bool HasError { get; private set; }

    public uint RoundtripId { get; set; }
    public IMessageSender Communicator { get; set; }

    public uint FileId => _init.FileId;

    /// <summary>Where this file's data starts: what a resume found already there.</summary>
    public long Offset => _offset;

    /// <summary>Bytes of the file on disk, counting what was there before a resume.</summary>
    public long BytesOnDisk => _offset + _written;

    public delegate void FileIdDelegate(uint fileId);
    public delegate void FileErrorDelegate(uint fileId, string message);

    public event FileIdDelegate? FileReceived;
    public event FileIdDelegate? TransferStopped;
    public event FileIdDelegate? FileReceiveData;
    public event FileErrorDelegate? FileReceiveError;

    public void Initialize()
    {
        // The destination is opened now, so a failure shows in HasError before anything is asked.
        if (!Open())
        {
            if (ReplyOnInitialize) Ask();
            Fail(_init.ErrorMessage);
            return;
        }

        if (ReplyOnInitialize) Ask();
    }

    /// <summary>
    /// Opens the destination as the intent says and works out the first byte still needed.
    /// </summary>
    /// <returns>False when the destination cannot be written; the reason is in the init's ErrorMessage.</returns>
    private bool Open()
    {
        lock (_lock)
        {
            _file?.Dispose();
            _file = null;
            _written = 0;
            _keep = false;
            _init.HasError = false;
            _init.ErrorMessage = null;

            try
            {
                string path = _init.DestFilePath;
                bool exists = File.Exists(path);

                if (exists && _init.Intent == FileExcistIntent.ShowUserOptions)
                {
                    // Nobody is here to ask: the sender's side asks and starts over with its choice.
                    // The code (ERROR_ALREADY_EXISTS) lets SafeError tell the sender what it was.
                    throw new IOException("The file already exists", unchecked((int)0x800700B7));
                }

                string? folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

                _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, System.IO.FileShare.Read);

                long onDisk = _file.Length;

                switch (_init.Intent)
                {
                    case FileExcistIntent.SkipIfExist when exists:
                        // What is there stays as it is; nothing is asked for.
                        _keep = true;
                        _offset = _init.Size;
                        break;
                    case FileExcistIntent.Resume:
                    case FileExcistIntent.ResumeMd5:
                        // A destination longer than the file cannot be its beginning, so it starts over.
                        _offset = onDisk <= _init.Size ? onDisk : 0;
                        break;
                    default:
                        _offset = 0;
                        break;
                }

                TransferLog.Line("receiver", FileId, $"open '{path}', intent {_init.Intent}, size {_init.Size}, on disk {onDisk}, from {_offset}");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                _file?.Dispose();
                _file = null;
                HasError = true;
                _init.HasError = true;
                _init.ErrorMessage = SafeError.For(Communicator, ex);
                TransferLog.Error("receiver", FileId, "open", ex);
                return false;
            }
        }
    }

    /// <summary>Asks the sender for the first byte this receiver still needs, or tells it why it cannot take the file.</summary>
    private void Ask()
    {
        lock (_lock)
        {
            // Only now, with the size the sender gave, is the destination cut to what is kept: a
            // receiver set up before the sender spoke must not lose a part it could resume.
            if (_file is not null && !_keep)
            {
                _file.SetLength(Math.Min(_file.Length, _offset));
                _file.Position = _offset;
            }
        }

        var status = new FileTransferStatusReply
        {
            FileId = FileId,
            HasError = _init.HasError,
            ErrorText = _init.ErrorMessage,
            Offset = _offset,
            ResumeOnFinishedFile = !_init.HasError && _offset >= _init.Size
        };

        if (!status.HasError && _init.Intent == FileExcistIntent.ResumeMd5 && _offset > 0)
        {
            status.CheckSum = Md5Of(_file!, _offset);
        }

        Reply(Commands.FileTransferStatusReply, status);
    }

    /// <summary>MD5 of the first <paramref name="length"/> bytes, as upper-case hex; both ends compute it alike.</summary>
    public static string Md5Of(Stream stream, long length)
    {
        long position = stream.Position;
        stream.Position = 0;
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[1 << 16];
        long left = length;
        while (left > 0)
        {
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0) break;
            md5.AppendData(buffer, 0, read);
            left -= read;
        }
        stream.Position = position;
        return Convert.ToHexString(md5.GetHashAndReset());
    }

    public void ReceiveMessage(Message msg)
    {
        try
        {
            switch ((Commands)msg.CommandId)
            {
                case Commands.FileReceiverInit:
                {
                    // The sender announces itself, or starts the file over. Only what the sender
                    // may choose is taken from it; where the file goes stays this side's decision.
                    var init = Wire.Decode<FileReceiverInit>(msg);
                    _peerId = PeerIdOf(msg) ?? _peerId;
                    _init.Intent = init.Intent;
                    _init.Size = init.Size;
                    _init.HasSpeedLimit = init.HasSpeedLimit;
                    _init.SpeedLimit = init.SpeedLimit;

                    bool opened = Open();
                    Ask();
                    if (!opened) Fail(_init.ErrorMessage);
                    break;
                }

                case Commands.FileReceiverData:
                    Write(msg);
                    break;

                case Commands.FileReceiverError:
                {
                    // The sender cannot go on, for example because its source went away.
                    var status = Wire.Decode<FileTransferStatusReply>(msg);
                    Fail(status.ErrorText ?? "The sender stopped with an error");
                    break;
                }

                case Commands.FileReceiverPause:
                    // The sender stopped; what arrived stays on disk for a resume.
                    Stopped();
                    break;
            }
        }
        catch (Exception ex)
        {
            TransferLog.Error("receiver", FileId, "message " + msg.CommandId, ex);
            Fail(SafeError.For(Communicator, ex));
        }
    }

    private void Write(Message msg)
    {
        bool finished;
        lock (_lock)
        {
            if (_disposed || _done || _file is null) return;

            // A kept file takes no data; the sender only says it has nothing to send.
            if (_keep && msg.Payload.Count > 0) throw new IOException("Data for a file that is to be left as it is");

            if (msg.IsFirstMessage) _messageId = msg.MessageId;

            var payload = msg.Payload;
            if (payload.Count > 0)
            {
                _file.Write(payload.Array!, payload.Offset, payload.Count);
                _written += payload.Count;
            }

            finished = msg.IsLastMessage;
        }

        FileReceiveData?.Invoke(FileId);

        if (finished) Finish();
    }

    private void Finish()
    {
        long length;
        lock (_lock)
        {
            if (_done || _file is null) return;
            _file.Flush(flushToDisk: true);
            length = _file.Length;
            _file.Dispose();
            _file = null;
        }

        // A skipped file is left as it was found; anything else must have come to its full size.
        if (!_keep && length != _init.Size)
        {
            Fail($"The file arrived with {length} bytes instead of {_init.Size}");
            return;
        }

        lock (_lock) _done = true;
        TransferLog.Line("receiver", FileId, $"landed, {length} bytes ({_written} this time)");
        Reply(Commands.FileReceiverLanded, new FileTransferStatusReply { FileId = FileId, Offset = length });
        FileReceived?.Invoke(FileId);
    }

    /// <summary>Asks the sender to hold this file to the given rate (bytes per second).</summary>
    public void SetSpeedLimit(bool hasSpeedLimit, int speedLimit)
    {
        _init.HasSpeedLimit = hasSpeedLimit;
        _init.SpeedLimit = speedLimit;
        Reply(Commands.FileReceiverSetSpeedLimit,
            new SetSpeedLimitObject { FileId = FileId, HasSpeedLimit = hasSpeedLimit, SpeedLimit = speedLimit });
    }

    /// <summary>The core stopped the data stream on the sender's word.</summary>
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId)
    {
        Stopped();
    }

    private void Stopped()
    {
        lock (_lock)
        {
            if (_done || _disposed) return;
            _senderStopped = true;
        }
        TransferLog.Line("receiver", FileId, $"stopped by the sender after {_written} bytes");
        TransferStopped?.Invoke(FileId);
    }

    private void Fail(string? message)
    {
        lock (_lock)
        {
            if (_done || _disposed) return;
            HasError = true;
        }
        var text = message ?? "The file could not be received";
        TransferLog.Line("receiver", FileId, "error: " + text);
        FileReceiveError?.Invoke(FileId, text);
    }

    /// <summary>
    /// Lets the file go: closes the destination, leaves the connection, and, when the file is not
    /// complete, tells the sender to stop (a resume can pick up what arrived).
    /// </summary>
    public void Dispose(string reason)
    {
        bool unfinished;
        uint messageId;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            unfinished = !_done && !HasError && !_senderStopped;
            messageId = _messageId;
            try { _file?.Dispose(); } catch (IOException) { }
            _file = null;
        }

        TransferLog.Line("receiver", FileId, $"released ({reason})");

        var communicator = Communicator;
        if (communicator is null) return;

        if (unfinished)
        {
            try
            {
                if (messageId != 0) communicator.StopReceiving(messageId);
                Reply(Commands.FileReceiverPause, new FileTransferStatusReply { FileId = FileId, Offset = BytesOnDisk });
            }
            catch (Exception ex)
            {
                // The connection may be gone already; there is nobody left to tell.
                TransferLog.Error("receiver", FileId, "stop", ex);
            }
        }

        communicator.UnSubscribeMessages(this);
    }

    /// <summary>The other side's roundtrip id in a message, which sits in the slot of the other role.</summary>
    private uint? PeerIdOf(Message msg) =>
        Communicator?.Role == SenderRole.Server ? msg.ClientRoundtripId : msg.ServerRoundtripId;

    private void Reply<T>(Commands command, T data)
    {
        var communicator = Communicator;
        if (communicator is null || _peerId == 0) return;

        byte[] bytes = Wire.Encode(data);
        // The sender's id goes in its own role's slot and this receiver's in the other, so the
        // sender's side routes the answer to the sender and can address this receiver back.
        if (communicator.Role == SenderRole.Server)
            communicator.Send(bytes, (uint)command, _peerId, RoundtripId, false, false, false, true, false, null);
        else
            communicator.Send(bytes, (uint)command, RoundtripId, _peerId, false, false, false, true, false, null);
    }
}
