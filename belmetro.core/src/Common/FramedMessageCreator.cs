using System.Buffers;
using System.Runtime.ExceptionServices;
using belmetro.core.Utils;
using belmetro.core.Utils.Compression;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Common;

/// <summary>
/// Generates framed message for send over any protocol based on byte streams.
/// </summary>
internal class FramedMessageCreator : IFramedMessageCreator
{
    /// <summary>
    /// Gets the command reference for the message.
    /// </summary>
    public uint CommandId { get; private set; } = 0x1;

    /// <summary>
    /// Gets the data size of the message to receive.
    /// </summary>
    public ulong TotalDataSize => _totalDataSize.GetValueOrDefault();

    /// <summary>
    /// Gets the data size of the received message until now.
    /// </summary>
    public ulong ActualDataSize { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the message is sent in multiple packages.
    /// </summary>
    public bool IsMultiPackage { get; private set; }

    /// <summary>
    /// Gets the unique message id.
    /// </summary>
    public uint MessageId { get; private set; }

    /// <summary>
    /// Gets the unique reference package number.
    /// </summary>
    public uint? MessageReference { get; set; }

    /// <summary>
    /// Gets a value indicating whether the receiver should confirm the message.
    /// </summary>
    public bool DoConfirmMessage { get; private set; }

    /// <summary>
    /// Gets the client roundtrip id.
    /// </summary>
    public uint? ClientRoundTripId { get; private set; }

    /// <summary>
    /// Gets the server roundtrip id.
    /// </summary>
    public uint? ServerRoundTripId { get; private set; }

    /// <summary>
    /// Gets or sets the service id for the service the message is meant for.
    /// </summary>
    public ushort ServiceId { get; set; }

    private readonly byte[] _restBytes = [];
    private readonly ByteBuffer _restBuffer = new();

    private bool _isStream = true;

    private Stream? _readStream;
    private readonly long _length;
    private readonly bool _hasData = true;
    private bool _disposed;
    private readonly object _disposeLock = new();

    private long _readStreamReadCount;

    private bool _useCompression; // Compress
    private CompressionBuffer _compressionBuffer;

    private bool _useEncryption; // Encrypt
    private EncryptionBuffer _encryptionBuffer;

    private bool _useReadStream;

    private readonly byte[] _inData;

    private bool _isSystemMessage;

    private bool _hasClientRoundtripId;
    private bool _hasServerRoundtripId;

    private bool _isLastMessage;

    private uint _packageNr;

    private readonly ulong? _totalDataSize;

    private uint? _dataSize;

    private bool _isDone;

    /// <summary>
    /// <c>true</c> when the confirmation requests a checksum.
    /// </summary>
    private bool _doConfirmChecksum;

    private int _blockSize;

    private readonly bool _isFile;

    private ResendSource? _source;
    private bool _sourceHeld;
    private long _startOffset;
    private bool _lastHandedOut;

    private readonly object _prepareLock = new();
    private bool _hasPreparedMessage;
    private CreatedMessage? _preparedMessage;

    // --- bounded read-ahead ----------------------------------------------------------------
    // Frames of large files sent without compression or encryption are built on the thread pool,
    // up to eight ahead of the sender; the reader is started again once four or fewer are left.

    private const int ReadAheadFrames = 8;
    private const int RefillAt = 4;
    private const long ReadAheadMinLength = 1 << 20;

    private readonly Queue<CreatedMessage> _ready = new();

    private int _readerRunning;
    private int _readAheadSize;
    private Action? _onReady;
    private Exception? _readError;

    // --------------------------------------------------------------------------------------

    private CreatedMessage? HandOut(CreatedMessage? frame)
    {
        if (frame is not null && frame.Msg.IsLastMessage)
            Volatile.Write(ref _lastHandedOut, true);
        return frame;
    }

    /// <summary>
    /// Gets a value indicating whether all messages are generated.
    /// </summary>
    public bool IsDone => Volatile.Read(ref _lastHandedOut) ||
        (Volatile.Read(ref _readerRunning) == 0 && _isDone && !_hasPreparedMessage && ReadyCount == 0);

    /// <summary>
    /// Throws once the stream is gone: it is set to null after the last frame and on dispose, so
    /// every frame path checks for the stream case before touching it.
    /// </summary>
    private Stream ReadStream =>
        _readStream ?? throw new InvalidOperationException("This message was not made from a stream.");

    private int ReadyCount
    {
        get
        {
            lock (_ready) return _ready.Count;
        }
    }

    /// <summary>
    /// Whether this instance builds its frames a few ahead on the thread pool: only for large files
    /// read without compression or encryption, once the first package has been built.
    /// </summary>
    private bool ReadsAhead => _useReadStream && !_useCompression && !_useEncryption && _isFile && _length >= ReadAheadMinLength && _packageNr != 0;

    /// <summary>
    /// Gets the next framed message, if there is one ready.
    /// </summary>
    public bool TryGetNextFramedMessage(int socketBufferSize, Action ready, out CreatedMessage? message)
    {
        // Small files, memory data and compressed or encrypted streams are built on the caller's
        // thread, so a frame is always available and the result is always true.
        if (!ReadsAhead)
        {
            message = HandOut(GetNextFramedMessage(socketBufferSize));
            return true;
        }

        // The buffer size and callback of the latest call are the ones the background reader uses
        // for the frames it builds next.
        _readAheadSize = socketBufferSize;
        _onReady = ready;

        lock (_ready)
        {
            // A failure on the reader thread is thrown here on the sender's thread with its
            // original stack, and only once, because it is cleared first.
            if (_readError is not null)
            {
                var error = _readError;
                _readError = null;
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            if (_ready.Count > 0)
            {
                message = HandOut(_ready.Dequeue());
                // Four or fewer frames left: start the reader again so the queue refills before
                // the sender runs dry.
                if (_ready.Count <= RefillAt)
                    KickReader();
                return true;
            }

            // Nothing queued, all read and no reader running: the message is finished, so true
            // with a null frame, unlike false, which means a frame is still coming.
            if (_isDone && Volatile.Read(ref _readerRunning) == 0)
            {
                message = null;
                return true;
            }
        }

        // Nothing queued yet: start the reader, which invokes the ready callback once it queues a
        // frame into an empty queue.
        KickReader();
        message = null;
        return false;
    }

    private void KickReader()
    {
        // The compare-exchange lets only one reader run at a time; a second call while one runs
        // does nothing.
        if (_isDone || _disposed || Interlocked.CompareExchange(ref _readerRunning, 1, 0) != 0)
            return;

        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            ReadAhead();
            return;
        }, null);
    }

    private void ReadAhead()
    {
        try
        {
            // Builds until eight frames are queued; frames go out in order, because only one
            // reader runs and it holds the dispose lock while building each frame.
            while (ReadyCount < ReadAheadFrames)
            {
                var frame = GetNextFramedMessageInternal(_readAheadSize);
                if (frame is null)
                    break;

                bool wasEmpty;
                lock (_ready)
                {
                    wasEmpty = _ready.Count == 0;
                    _ready.Enqueue(frame);
                }
                // The callback fires only when the queue goes from empty to non-empty, which is
                // when a sender that got false is waiting.
                if (wasEmpty)
                    _onReady?.Invoke();
            }
        }
        catch (Exception ex)
        {
            lock (_ready)
                _readError = ex;
            _onReady?.Invoke();
            return;
        }
        finally
        {
            // Cleared in finally so a failed or finished reader can be started again, and so
            // IsDone can become true.
            Volatile.Write(ref _readerRunning, 0);
        }

        // Checked after clearing the running flag, so frames the sender took while the reader was
        // finishing still get the queue refilled.
        if (ReadyCount <= RefillAt)
            KickReader();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FramedMessageCreator"/> class.
    /// </summary>
    /// <param name="data">The data for the message.</param>
    /// <param name="commandId">The command id of the message.</param>
    /// <param name="clientRoundtripId">An optional client roundtrip id.</param>
    /// <param name="serverRoundtripId">An optional server roundtrip id.</param>
    /// <param name="isStream">Indicates whether this message is stream oriented.</param>
    /// <param name="isSystemMessage">Indicates whether this message is a system message.</param>
    /// <param name="useCompression">Indicates whether to use compression.</param>
    /// <param name="useEncryption">Indicates whether to use encryption.</param>
    /// <param name="confirmMessage">Indicates whether the receiving client should confirm the message.</param>
    /// <param name="confirmWithChecksum">The confirmation requests a checksum instead of a plain receipt.</param>
    /// <param name="password">The password to encrypt the data with.</param>
    /// <param name="blockSize">Block size for padding out individual datagram.</param>
    public FramedMessageCreator(
        byte[] data,
        uint commandId,
        uint? clientRoundtripId,
        uint? serverRoundtripId,
        bool isStream,
        bool isSystemMessage,
        bool useCompression,
        bool useEncryption,
        bool confirmMessage,
        bool confirmWithChecksum,
        string password,
        int blockSize)
    {
        _inData = data;
        // With null or empty data no data field is written and compression and encryption are
        // turned off in Initialize.
        if (_inData == null || _inData.Length == 0)
        {
            _hasData = false;
            _totalDataSize = null;
        }
        else
            _totalDataSize = (ulong)_inData.Length;

        Initialize(
            commandId,
            clientRoundtripId,
            serverRoundtripId,
            isStream,
            isSystemMessage,
            useCompression,
            useEncryption,
            confirmMessage,
            confirmWithChecksum,
            password,
            blockSize);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FramedMessageCreator"/> class.
    /// </summary>
    /// <param name="dataStream">Stream for the data for the data blocks.</param>
    /// <param name="offset">Offset for how much data to read from the stream.</param>
    /// <param name="length">Length of data to read from the stream.</param>
    /// <param name="commandId">The command id of the message.</param>
    /// <param name="clientRoundtripId">An optional client roundtrip id.</param>
    /// <param name="serverRoundtripId">An optional server roundtrip id.</param>
    /// <param name="isStream">Indicates whether this message is stream oriented.</param>
    /// <param name="isSystemMessage">Indicates whether this message is a system message.</param>
    /// <param name="useCompression">Indicates whether to use compression.</param>
    /// <param name="useEncryption">Indicates whether to use encryption.</param>
    /// <param name="confirmMessage">Indicates whether the receiving client should confirm the message.</param>
    /// <param name="confirmWithChecksum">The confirmation requests a checksum instead of a plain receipt.</param>
    /// <param name="password">The password to encrypt the data with.</param>
    /// <param name="blockSize">Block size for padding out individual datagram.</param>
    public FramedMessageCreator(
        Stream dataStream,
        long offset,
        long length,
        uint commandId,
        uint? clientRoundtripId,
        uint? serverRoundtripId,
        bool isStream,
        bool isSystemMessage,
        bool useCompression,
        bool useEncryption,
        bool confirmMessage,
        bool confirmWithChecksum,
        string password,
        int blockSize)
    {
        if (!dataStream.CanRead)
            throw new Exception("Data stream has to support Read");

        if (!dataStream.CanSeek)
            throw new Exception("Data stream has to support Seek");

        dataStream.Seek(offset, SeekOrigin.Begin);

        // Clamped to what the stream holds past the offset and never negative: an offset past the
        // end gives a length of zero.
        _length = Math.Max(0, Math.Min(length, dataStream.Length - offset));
        _readStream = dataStream;
        _startOffset = offset;

        if (_readStream == null)
        {
            _hasData = false;
            _totalDataSize = null;
        }
        else
        {
            _useReadStream = true;
            _isFile = dataStream is FileStream;
            _readStreamReadCount = 0;
            _totalDataSize = (ulong)_length;
        }

        Initialize(
            commandId,
            clientRoundtripId,
            serverRoundtripId,
            isStream,
            isSystemMessage,
            useCompression,
            useEncryption,
            confirmMessage,
            confirmWithChecksum,
            password,
            blockSize);
    }

    private void Initialize(
        uint commandId,
        uint? clientRoundtripId,
        uint? serverRoundtripId,
        bool isStream,
        bool isSystemMessage,
        bool useCompression,
        bool useEncryption,
        bool confirmMessage,
        bool confirmWithChecksum,
        string password,
        int blockSize)
    {
        MessageId = MessageIdManager.GetNewMessageId();

        if (_hasData)
        {
            if (useEncryption)
            {
                _useEncryption = true;
                _encryptionBuffer = new EncryptionBuffer(
                    password,
                    AutoSaltSizes.Salt32,
                    SymmetricCryptoAlgorithm.AES_256_CBC,
                    PaddingMode.PKCS7);
            }

            if (useCompression)
            {
                _useCompression = true;
                _compressionBuffer = new CompressionBuffer();
            }
        }
        else
        {
            _useEncryption = false;
            _useCompression = false;
        }

        // A checksum is only asked for together with a confirmation.
        if (confirmWithChecksum && !confirmMessage)
            confirmWithChecksum = false;

        DoConfirmMessage = confirmMessage;
        _doConfirmChecksum = confirmWithChecksum;

        CommandId = commandId;

        _hasClientRoundtripId = clientRoundtripId.HasValue;
        _hasServerRoundtripId = serverRoundtripId.HasValue;
        ClientRoundTripId = clientRoundtripId;
        ServerRoundTripId = serverRoundtripId;

        _isStream = isStream;
        _isSystemMessage = isSystemMessage;

        _blockSize = blockSize;

        // Confirmed plain stream data is resent straight from the stream.
        if (_useReadStream && confirmMessage && !confirmWithChecksum && !_useCompression && !_useEncryption)
        {
            // Only plain confirmed stream data keeps a resend source; compressed or encrypted
            // bytes cannot be read back from the file at an offset.
            _source = new ResendSource(ReadStream);
            _sourceHeld = true;
        }
    }

    private int NextPayloadSize(bool isFirstPackage, int socketBufferSize)
    {
        // Same header counting as in NextPooledFrame; the two must stay in step, or a frame read
        // without compression or encryption would exceed the socket buffer size.
        var remainingHeaderSize = 10;

        if (isFirstPackage)
        {
            remainingHeaderSize += 4; // CommandId
            remainingHeaderSize += 2; // ServiceId
            remainingHeaderSize += _hasClientRoundtripId ? 4 : 0; // ClientroundTrip
            remainingHeaderSize += _hasServerRoundtripId ? 4 : 0; // ServerRoundTrip
            remainingHeaderSize += 12; // TotalDataLength + DataLength
        }
        else if (IsMultiPackage)
        {
            remainingHeaderSize += 4; // Datalength
        }

        // At least one payload byte, so a buffer smaller than the header still makes progress.
        return Math.Max(1, socketBufferSize - remainingHeaderSize);
    }

    private void AddDataToRestBuffer(byte[] data, bool isLastData)
    {
        if (data == null)
            return;

        if (_useCompression)
        {
            // The last-data flag is passed down so the compressor and the encryptor flush their
            // final block together with the last chunk.
            _compressionBuffer.AddData(data, isLastData);

            if (_useEncryption)
            {
                _encryptionBuffer.AddData(_compressionBuffer.GetData(), isLastData);
                _restBuffer.AddBytes(_encryptionBuffer.GetData());
            }
            else
                _restBuffer.AddBytes(_compressionBuffer.GetData());
        }
        else
        {
            if (_useEncryption)
            {
                _encryptionBuffer.AddData(data, isLastData);
                _restBuffer.AddBytes(_encryptionBuffer.GetData());
            }
            else
                _restBuffer.AddBytes(data);
        }
    }

    /// <summary>
    /// Builds the next frame ahead of time, so the sending loop gets its frame without waiting for it to be built.
    /// An instance keeps its order when <see cref="PrepareMessage"/> and
    /// <see cref="GetNextFramedMessage"/> run from different threads.
    /// </summary>
    public void PrepareMessage(int socketBufferSize)
    {
        lock (_prepareLock)
        {
            // At most one frame is held ready; after the last frame nothing more is built.
            if (_hasPreparedMessage || _isDone)
                return;

            _preparedMessage = GetNextFramedMessageInternal(socketBufferSize);
            _hasPreparedMessage = true;
        }
    }

    public CreatedMessage? GetNextFramedMessage(int socketBufferSize)
    {
        lock (_prepareLock)
        {
            if (_hasPreparedMessage)
            {
                _hasPreparedMessage = false;
                return _preparedMessage;
            }

            return GetNextFramedMessageInternal(socketBufferSize);
        }
    }

    private CreatedMessage? GetNextFramedMessageInternal(int socketBufferSize)
    {
        lock (_disposeLock)
        {
            if (_disposed)
                return null;

            if (_isDone)
                return null;

            var isFirstPackage = _packageNr == 0;

            // The common case, handled without the general machinery.
            if (_useReadStream && !_useCompression && !_useEncryption && _restBuffer.Length == 0 && _length > _readStreamReadCount)
                return NextPooledFrame(socketBufferSize, isFirstPackage);

            if (_useReadStream)
            {
                // Read the data from the stream, compressed and encrypted if wanted
                var remainingFileLength = _length - _readStreamReadCount;

                // With encryption or compression a larger chunk is read at once
                var maxReadLength = !_useCompression && !_useEncryption
                    ? NextPayloadSize(isFirstPackage, socketBufferSize)
                    : 5 * socketBufferSize;

                while (remainingFileLength > 0 && _restBuffer.Length < maxReadLength)
                {
                    var readLength = Math.Min(remainingFileLength, maxReadLength - _restBuffer.Length);
                    var tempData = new byte[readLength];

                    // The stream is shared with resends
                    if (_source != null)
                        lock (_source.Gate) ReadStream.ReadExactly(tempData, 0, (int)readLength);
                    else
                        ReadStream.ReadExactly(tempData, 0, (int)readLength);
                    _readStreamReadCount += readLength;
                    remainingFileLength -= readLength;

                    // The last chunk is flagged when the read count reaches the length, so the
                    // last frame also carries the final compressed or encrypted bytes.
                    AddDataToRestBuffer(tempData, _readStreamReadCount == _length);
                }
            }
            else if (isFirstPackage)
            {
                // Just the unencrypted/uncompressed data
                AddDataToRestBuffer(_inData, true);
            }

            // Calculate header size for building message

            var headerSize = 6; // Always present

            // This header count ends up as the space left for data; the frame length itself comes
            // from FrameLength.
            headerSize += isFirstPackage ? 4 : 0; // CommandId on first package
            headerSize += isFirstPackage ? 2 : 0; // ServiceId on first package
            headerSize += _hasClientRoundtripId && isFirstPackage ? 4 : 0; // ClientroundTrip on firstpackage
            headerSize += _hasServerRoundtripId && isFirstPackage ? 4 : 0; // ServerRoundTrip on first package
            headerSize += _restBuffer.Length > 0 ? 4 : 0; // DataLength

            if (isFirstPackage)
            {
                headerSize += 12; // TotalDataLength + DataLength

                // Not everything fits: continue with PackageNr (multipackage)
                if (_restBuffer.Length + _restBytes.Length + (_useReadStream ? _length - _readStreamReadCount : 0) >
                    socketBufferSize - headerSize)
                {
                    IsMultiPackage = true;
                }

                if (!IsMultiPackage)
                {
                    // If the complete rest will fit into the current message, set the confirm flags to false, don't confirm it.
                    DoConfirmMessage = false;
                    _doConfirmChecksum = false;
                }
            }
            else if (IsMultiPackage)
                headerSize += 4; // Datalength is there too for multimessages

            // Without confirmation nothing is resent from the stream
            if (_source != null && !DoConfirmMessage)
            {
                // The source is dropped but not released, so the stream is disposed with the last
                // frame as if there had never been a source.
                _source = null;
                _sourceHeld = false;
            }

            byte[]? dataBytes = null;
            _dataSize = null;
            long messageDataOffset = -1;

            if (_hasData)
            {
                var dataLength = Math.Min(socketBufferSize - headerSize, _restBuffer.Length);
                _dataSize = (uint)dataLength;

                dataBytes = _restBuffer.GetBytes(dataLength);

                // File offset of this frame's data, taken before ActualDataSize grows; only used
                // for resends from the stream.
                messageDataOffset = _startOffset + (long)ActualDataSize;
                ActualDataSize += (ulong)dataLength;
            }

            if (_useReadStream)
            {
                // The stream is done only when the file has been read to its end and the rest
                // buffer is empty; then it is released to the source or disposed.
                if (_restBuffer.Length == 0 && _readStreamReadCount == _length)
                {
                    _isLastMessage = true;
                    _isDone = true;

                    if (_source != null)
                        ReleaseSource();
                    else
                        ReadStream.Dispose();
                    _readStream = null;
                }
            }
            else
            {
                if (_restBuffer.Length == 0)
                {
                    _isLastMessage = true;
                    _isDone = true;
                }
            }

            var msg = new Message(
                IsMultiPackage,
                _isStream,
                _isSystemMessage,
                _hasClientRoundtripId,
                _hasServerRoundtripId,
                _hasData,
                _isLastMessage,
                _useCompression,
                _useEncryption,
                isFirstPackage,
                DoConfirmMessage,
                _doConfirmChecksum,
                CommandId,
                MessageId,
                _packageNr,
                ClientRoundTripId,
                ServerRoundTripId,
                _totalDataSize,
                _dataSize,
                dataBytes,
                _blockSize)
            { ServiceId = ServiceId };

            var msgBytes = FramedMessageParser.CreateDatagram(
                IsMultiPackage,
                _isStream,
                _isSystemMessage,
                _hasClientRoundtripId,
                _hasServerRoundtripId,
                _hasData,
                _isLastMessage,
                _useCompression,
                _useEncryption,
                DoConfirmMessage,
                _doConfirmChecksum,
                CommandId,
                ServiceId,
                MessageId,
                _packageNr,
                ClientRoundTripId,
                ServerRoundTripId,
                _totalDataSize,
                _dataSize,
                dataBytes,
                _blockSize);

            // Padding up to the block size, as CreateDatagram added it to msgBytes
            FramedMessageParser.FrameLength(IsMultiPackage, _hasClientRoundtripId, _hasServerRoundtripId, _hasData, _packageNr, _dataSize, _blockSize, out var remainder);

            msg.Padding = remainder == 0 ? [] : new byte[remainder];

            // Where the file bytes resend from, when the sender asks for it
            if (_source is not null && messageDataOffset >= 0)
            {
                msg.Source = _source;
                msg.SourceOffset = messageDataOffset;
            }

            _packageNr++;

            // The key puts the package number, counted after the increment, into the upper 32 bits
            // and the message id into the lower 32 bits, so it is unique per frame of a message.
            var key = ((long)_packageNr << 32) | MessageId;
            return new CreatedMessage
            {
                MessageData = msgBytes,
                Msg = msg,
                Key = key,
                HasKey = true,
                MessageReference = MessageReference
            };
        }
    }

    /// <summary>
    /// Builds the next frame straight into a frame rented from the shared array pool, instead of
    /// through the byte counting and copying of the general case.
    /// Equivalent to it wherever encryption and compression are off.
    /// </summary>
    private CreatedMessage NextPooledFrame(int socketBufferSize, bool isFirstPackage)
    {
        var remainingFileLength = _length - _readStreamReadCount;

        // Header size: a fixed part, and what the first package and a multipackage carry
        var headerSize = 10;

        if (isFirstPackage)
        {
            headerSize += 4; // CommandId
            headerSize += 2; // ServiceId
            headerSize += _hasClientRoundtripId ? 4 : 0;
            headerSize += _hasServerRoundtripId ? 4 : 0;
            headerSize += 12; // TotalDataLength + DataLength

            // Only the unread file length counts here, because this path runs only with an empty
            // rest buffer.
            if (remainingFileLength > socketBufferSize - headerSize)
                IsMultiPackage = true;

            if (!IsMultiPackage)
            {
                // The rest fits into this message: don't confirm it
                DoConfirmMessage = false;
                _doConfirmChecksum = false;
            }
        }
        else if (IsMultiPackage)
        {
            headerSize += 4; // Datalength
        }

        // Without confirmation nothing is resent from the stream
        if (_source is not null && !DoConfirmMessage)
        {
            _source = null;
            _sourceHeld = false;
        }

        // At least one byte, and never more than the file has left.
        var dataLength = (int)Math.Min(Math.Max(1, socketBufferSize - headerSize), remainingFileLength);
        _dataSize = (uint)dataLength;

        var isLastMessage = _readStreamReadCount + dataLength == _length;

        // The header is written first, then the file bytes are read in right behind it.
        // The file read can fail, so a rented frame gives its bytes back in every case.
        var frameLength = FramedMessageParser.FrameLength(IsMultiPackage, _hasClientRoundtripId, _hasServerRoundtripId, true, _packageNr, _dataSize, _blockSize, out var padding);
        // The shared pool may hand out a longer array, so frameLength is kept with the lease and
        // marks the bytes that count.
        var frame = ArrayPool<byte>.Shared.Rent(frameLength);
        int headerBytes;

        try
        {
            headerBytes = FramedMessageParser.WriteHeader(
                frame,
                IsMultiPackage,
                _isStream,
                _isSystemMessage,
                _hasClientRoundtripId,
                _hasServerRoundtripId,
                true,
                isLastMessage,
                false,
                false,
                DoConfirmMessage,
                _doConfirmChecksum,
                CommandId,
                ServiceId,
                MessageId,
                _packageNr,
                ClientRoundTripId,
                ServerRoundTripId,
                _totalDataSize,
                _dataSize);

            if (_source != null)
                lock (_source.Gate) ReadStream.ReadExactly(frame, headerBytes, dataLength);
            else
                ReadStream.ReadExactly(frame, headerBytes, dataLength);
        }
        catch
        {
            // Returned only on failure; on success the frame is owned by the lease set below.
            ArrayPool<byte>.Shared.Return(frame, false);
            throw;
        }

        FramedMessageParser.WritePadding(frame.AsSpan(headerBytes + dataLength, padding));

        _readStreamReadCount += dataLength;

        // Where the file bytes resend from, when the sender asks for it; otherwise a copy of them for confirmation
        var messageDataOffset = _startOffset + (long)ActualDataSize;
        ActualDataSize += (ulong)dataLength;
        // With a resend source the bytes are read back from the file; without one a copy is kept
        // for the confirmation, and only when one was asked for.
        var copy = DoConfirmMessage && _source is null ? frame.AsSpan(headerBytes, dataLength).ToArray() : null;

        if (isLastMessage)
        {
            _isLastMessage = true;
            _isDone = true;

            if (_source != null)
                ReleaseSource();
            else
                ReadStream.Dispose();
            _readStream = null;
        }

        var msg = new Message(
            IsMultiPackage,
            _isStream,
            _isSystemMessage,
            _hasClientRoundtripId,
            _hasServerRoundtripId,
            true,
            _isLastMessage,
            false,
            false,
            isFirstPackage,
            DoConfirmMessage,
            _doConfirmChecksum,
            CommandId,
            MessageId,
            _packageNr,
            ClientRoundTripId,
            ServerRoundTripId,
            _totalDataSize,
            _dataSize,
            copy,
            _blockSize)
        { ServiceId = ServiceId };
        msg.Padding = padding == 0 ? [] : new byte[padding];

        if (_source != null)
        {
            msg.Source = _source;
            msg.SourceOffset = messageDataOffset;
        }

        _packageNr++;

        var prepared = new CreatedMessage
        {
            Msg = msg,
            Key = ((long)_packageNr << 32) | MessageId,
            HasKey = true,
            MessageReference = MessageReference
        };
        prepared.SetLease(frame, frameLength);
        return prepared;
    }

    private void ReleaseSource()
    {
        if (!_sourceHeld)
            return;
        _sourceHeld = false;
        // Released at most once, through the held flag, whether the last frame or dispose comes
        // first.
        _source!.Release();
    }

    /// <summary>
    /// Peeks the next package number.
    /// </summary>
    public uint PeekNextPackageNr()
    {
        // Queued read-ahead frames hold the lower numbers, so the oldest queued one gives the next
        // number to go out.
        lock (_ready)
            return _ready.Count > 0 ? _ready.Peek().Msg.PackageNr : _packageNr;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Holds the same lock as frame building, so the stream is not disposed in the middle of a
        // read.
        lock (_disposeLock)
            Dispose(true);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // A source that was dropped for lack of confirmation still owns the stream, so the
                // stream is disposed only where no source was ever set.
                if (_sourceHeld)
                    ReleaseSource();
                else if (_source is null)
                    _readStream?.Dispose();
            }

            _readStream = null;

            _disposed = true;
        }
    }
}
