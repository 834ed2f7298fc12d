using System.Buffers.Binary;
using System.Diagnostics;
using System.Threading.Channels;
using belmetro.core.Desktop;
using belmetro.core.Utils;
using belmetro.server.Desktop.Video;

namespace belmetro.server.Desktop;

/// <summary>
/// One viewer of a <see cref="DesktopHost"/>, over the desktop channel (<see cref="DesktopProtocol"/>):
/// agrees the features with it, then sends it the picture - lossless tiles, or video once both
/// ends have a codec - with the pointer, the clipboard, the monitors and the sound it asked for,
/// and hands its keys, pointer and files to the desktop.
/// </summary>
public sealed class DesktopServer : IDisposable
{
    /// <summary>What this server does; a viewer gets what both do.</summary>
    private const DesktopFeatures Offered = DesktopFeatures.Sound | DesktopFeatures.Resize | DesktopFeatures.Stats
        | DesktopFeatures.Clipboard | DesktopFeatures.RichClipboard | DesktopFeatures.CursorStream | DesktopFeatures.Monitors
        | DesktopFeatures.FileDrop | DesktopFeatures.PhysicalKeys | DesktopFeatures.RelativePointer | DesktopFeatures.LosslessRefine;

    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(10);
    /// <summary>An unchanged picture this long after video gets one lossless pass.</summary>
    private static readonly TimeSpan RefineAfter = TimeSpan.FromMilliseconds(500);

    private readonly SemaphoreSlim _writing = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly DesktopFrame _frame = new();
    private readonly DesktopFrame _previous = new();
    private readonly Dictionary<uint, FileStream> _files = [];
    private readonly Channel<byte[]> _sound = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly Action<byte[], int, int, uint> _listener;
    private DesktopFeatures _features;
    private IReadOnlyCollection<VideoCodec> _decodes = [];
    private IVideoEncoder? _encoder;
    private bool _videoGivenUp;
    private volatile bool _keyframe = true;
    private DesktopRect? _area;
    private IReadOnlyList<DesktopMonitor> _monitors = [];
    private (byte Kind, uint Id) _shown;
    private long _clipboardVersion = -1;
    private uint _clipboardSequence;
    private long _cursorSerial = -1;
    private (int X, int Y, bool Visible)? _cursorAt;
    private bool _listening;
    private bool _disposed;

    private readonly Stream _stream;
    private readonly DesktopHost _host;

    public DesktopServer(Stream stream, DesktopHost host)
    {
        _stream = stream;
        _host = host;
        _listener = OnSound;
    }

    /// <summary>Runs the conversation until the viewer leaves, the desktop ends or
    /// <paramref name="cancellationToken"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        var token = linked.Token;
        try
        {
            await HelloAsync(token).ConfigureAwait(false);
            var reading = ReadLoopAsync(token);
            var sounding = SoundLoopAsync(token);
            try { await PictureLoopAsync(reading, token).ConfigureAwait(false); }
            finally
            {
                linked.Cancel();
                _sound.Writer.TryComplete();
                // The reader ends when the stream does; its failure is the viewer leaving.
                try { await Task.WhenAll(reading, sounding).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (EndOfStreamException) { }
        finally { Leave(); }
    }

    /// <summary>The viewer's Hello, then the Welcome with the first picture's size.</summary>
    private async Task HelloAsync(CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(HelloTimeout);
        var (type, payload) = await DesktopProtocol.ReadMessageAsync(_stream, timeout.Token).ConfigureAwait(false)
            ?? throw new EndOfStreamException();
        if (type != DesktopProtocol.Hello) throw new IOException("the viewer did not open the desktop channel with Hello");
        var reader = new DesktopProtocol.Reader(payload);
        var version = reader.U16();
        if (version != DesktopProtocol.Version) throw new IOException($"the viewer speaks desktop channel {version}, this server {DesktopProtocol.Version}");
        var wanted = (DesktopFeatures)reader.U32();
        var decodes = new List<VideoCodec>();
        for (int i = 0, count = reader.U8(); i < count; i++) decodes.Add((VideoCodec)reader.U8());
        _decodes = decodes;

        var offered = Offered;
        if (_host.DropFolder is null) offered &= ~DesktopFeatures.FileDrop;
        if (!_host.MovesRelative) offered &= ~DesktopFeatures.RelativePointer;
        _features = wanted & offered;
        // A viewer that draws the pointer itself gets it as a stream; otherwise it is in the picture.
        _host.DrawsCursor = !Has(DesktopFeatures.CursorStream);
        _monitors = _host.Monitors;
        _area = Area(_shown);

        // The first picture says the size.
        var deadline = Stopwatch.StartNew();
        long frameVersion;
        while ((frameVersion = _host.Read(_frame, _area, out _)) < 0)
        {
            if (deadline.Elapsed > FirstFrameTimeout) throw new IOException($"{_host.Name} gives no picture");
            await _host.WaitForFrameAsync(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
        }
        _version = frameVersion;

        // What this machine codes, said only to a viewer that decodes video.
        IReadOnlyList<VideoCodecInfo.Capability>? capabilities = decodes.Count > 0 ? VideoEncoders.Capabilities() : null;
        var welcome = new DesktopProtocol.Writer();
        welcome.U16(DesktopProtocol.Version);
        welcome.U32((uint)_features);
        welcome.I32(_frame.Width);
        welcome.I32(_frame.Height);
        welcome.String(_host.Name);
        welcome.U8((byte)(_host.MovesRelative ? 1 : 0));
        welcome.U8((byte)(capabilities?.Count ?? 255));
        foreach (var capability in capabilities ?? [])
        {
            welcome.U8((byte)capability.Codec);
            welcome.U8((byte)(capability.Available ? 1 : 0));
            welcome.U8((byte)(capability.Gpu ? 1 : 0));
            welcome.String(capability.Detail);
        }
        await SendAsync(DesktopProtocol.Welcome, welcome, cancellationToken).ConfigureAwait(false);
        if (Has(DesktopFeatures.Monitors)) await SendMonitorsAsync(cancellationToken).ConfigureAwait(false);
        await ChooseCodecAsync(cancellationToken).ConfigureAwait(false);
    }

    private long _version;

    private bool Has(DesktopFeatures feature) => (_features & feature) == feature;

    /// <summary>
    /// Sends each new picture, the pointer when it moves or changes and the clipboard when it
    /// changes, until the viewer leaves.
    /// </summary>
    private async Task PictureLoopAsync(Task reading, CancellationToken cancellationToken)
    {
        var sent = false;
        var refined = true;
        var unchanged = Stopwatch.StartNew();
        var monitorsChecked = Stopwatch.StartNew();
        while (!cancellationToken.IsCancellationRequested && !reading.IsCompleted)
        {
            if (sent)
            {
                // A source that says when it has a frame is waited for; one read on demand is read
                // at the pace the fastest viewer asked for.
                if (_host.Versioned) await _host.WaitForFrameAsync(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
                else await Task.Delay(_host.MinInterval, cancellationToken).ConfigureAwait(false);
            }

            // The viewer gave video up: from now on tiles, starting with a whole picture.
            if (Interlocked.Exchange(ref _giveUp, null) is { } givenUp)
            {
                await GiveUpVideoAsync(givenUp, cancellationToken).ConfigureAwait(false);
                _keyframe = true;
            }

            var version = _host.Read(_frame, _area, out var takenAt, _version);
            if (Has(DesktopFeatures.CursorStream)) await SendCursorAsync(cancellationToken).ConfigureAwait(false);
            if (Has(DesktopFeatures.Clipboard)) await SendClipboardAsync(cancellationToken).ConfigureAwait(false);
            if (Has(DesktopFeatures.Monitors) && monitorsChecked.Elapsed > TimeSpan.FromSeconds(2))
            {
                monitorsChecked.Restart();
                var monitors = _host.Monitors;
                if (!monitors.SequenceEqual(_monitors))
                {
                    _monitors = monitors;
                    _area = Area(_shown);
                    await SendMonitorsAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var resized = _frame.Width != _previous.Width || _frame.Height != _previous.Height;
            var still = version < 0 || sent && !resized && !_keyframe
                // A source read on demand gives a new version each read, of the same picture when
                // nothing moved.
                && (version == _version || _frame.Pixels.AsSpan().SequenceEqual(_previous.Pixels));
            if (version >= 0) _version = version;
            if (still)
            {
                // A still picture after video is made exact once.
                if (!refined && _encoder is not null && Has(DesktopFeatures.LosslessRefine) && unchanged.Elapsed > RefineAfter)
                {
                    refined = true;
                    await SendTilesAsync(takenAt, null, Stopwatch.StartNew(), cancellationToken).ConfigureAwait(false);
                }
                continue;
            }
            unchanged.Restart();

            if (resized && sent)
            {
                var size = new DesktopProtocol.Writer();
                size.I32(_frame.Width);
                size.I32(_frame.Height);
                await SendAsync(DesktopProtocol.Size, size, cancellationToken).ConfigureAwait(false);
                _keyframe = true;
                if (_decodes.Count > 0 && !_videoGivenUp) await ChooseCodecAsync(cancellationToken).ConfigureAwait(false);
            }

            var coding = Stopwatch.StartNew();
            if (_encoder is { } encoder && encoder.Width == _frame.Width && encoder.Height == _frame.Height)
            {
                byte[] unit;
                var keyframe = _keyframe;
                try
                {
                    unit = encoder.Encode(_frame, keyframe);
                    _keyframe = false;
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
                {
                    // An encoder that fails mid-stream is given up for tiles, which always work.
                    await GiveUpVideoAsync("the server's encoder failed: " + ex.Message, cancellationToken).ConfigureAwait(false);
                    await SendTilesAsync(takenAt, null, coding, cancellationToken).ConfigureAwait(false);
                    _frame.CopyTo(_previous);
                    sent = true;
                    continue;
                }
                var video = new DesktopProtocol.Writer();
                video.U32(takenAt);
                video.U32((uint)(coding.Elapsed.Ticks / 10));
                video.U32(DesktopProtocol.Now() - takenAt);
                video.U8((byte)(keyframe ? 1 : 0));
                video.Bytes(unit);
                await SendAsync(DesktopProtocol.Video, video, cancellationToken).ConfigureAwait(false);
                refined = false;
            }
            else
            {
                await SendTilesAsync(takenAt, sent && !resized && !_keyframe ? _previous : null, coding, cancellationToken).ConfigureAwait(false);
                _keyframe = false;
            }
            _frame.CopyTo(_previous);
            sent = true;
        }
    }

    private async Task SendTilesAsync(uint takenAt, DesktopFrame? previous, Stopwatch coding, CancellationToken cancellationToken)
    {
        var bands = ZrleEncoder.Encode(_frame, previous);
        if (bands.Length == 0) return;
        var tiles = new DesktopProtocol.Writer();
        tiles.U32(takenAt);
        tiles.U32((uint)(coding.Elapsed.Ticks / 10));
        tiles.U32(DesktopProtocol.Now() - takenAt);
        tiles.U16((ushort)bands.Length);
        foreach (var band in bands)
        {
            tiles.U16((ushort)band.Rects.Count);
            foreach (var rect in band.Rects)
            {
                tiles.I32(rect.X);
                tiles.I32(rect.Y);
                tiles.I32(rect.Width);
                tiles.I32(rect.Height);
            }
            tiles.U32((uint)band.Deflated.Length);
            tiles.Bytes(band.Deflated);
        }
        await SendAsync(DesktopProtocol.Tiles, tiles, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Video when the viewer decodes a codec this machine codes at this size, otherwise
    /// tiles; the viewer is told which, with the encoder and why.</summary>
    private async Task ChooseCodecAsync(CancellationToken cancellationToken)
    {
        _encoder?.Dispose();
        _encoder = null;
        string why;
        if (_decodes.Count == 0) why = "the viewer asks for no video";
        else if (_videoGivenUp) why = "video was given up";
        // 4:2:0 takes even sizes.
        else if (_frame.Width % 2 != 0 || _frame.Height % 2 != 0) why = $"{_frame.Width} x {_frame.Height} is not an even size";
        else
        {
            var rate = (int)Math.Round(TimeSpan.FromSeconds(1) / _host.MinInterval * 0.75);
            _encoder = VideoEncoders.Create(_decodes, _frame.Width, _frame.Height, Math.Clamp(rate, 1, 240), 30, out why);
        }
        _keyframe = true;
        var codec = new DesktopProtocol.Writer();
        codec.String(_encoder is null ? DesktopProtocol.LosslessTiles : VideoCodecInfo.NameOf(_encoder.Codec));
        codec.String(_encoder?.Name ?? string.Empty);
        codec.String(why ?? string.Empty);
        await SendAsync(DesktopProtocol.Codec, codec, cancellationToken).ConfigureAwait(false);
    }

    private async Task GiveUpVideoAsync(string why, CancellationToken cancellationToken)
    {
        _videoGivenUp = true;
        _encoder?.Dispose();
        _encoder = null;
        var codec = new DesktopProtocol.Writer();
        codec.String(DesktopProtocol.LosslessTiles);
        codec.String(string.Empty);
        codec.String(why);
        await SendAsync(DesktopProtocol.Codec, codec, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>What a monitor choice shows: kind 1 the whole desktop, kind 2 one monitor by id,
    /// kind 0 the primary monitor when there are several.</summary>
    private DesktopRect? Area((byte Kind, uint Id) shown)
    {
        if (_monitors.Count < 2 || shown.Kind == 1) return null;
        var monitor = shown.Kind == 2 ? _monitors.FirstOrDefault(m => (uint)m.Id == shown.Id) : null;
        monitor ??= _monitors.FirstOrDefault(m => m.Primary) ?? _monitors[0];
        return monitor.Bounds;
    }

    private async Task SendMonitorsAsync(CancellationToken cancellationToken)
    {
        var monitors = new DesktopProtocol.Writer();
        monitors.U16((ushort)_monitors.Count);
        foreach (var monitor in _monitors)
        {
            monitors.U32((uint)monitor.Id);
            monitors.I32(monitor.Bounds.Width);
            monitors.I32(monitor.Bounds.Height);
            monitors.I32(monitor.ScalePercent);
            monitors.U8((byte)(monitor.Primary ? 1 : 0));
            monitors.String(monitor.Name);
        }
        await SendAsync(DesktopProtocol.Monitors, monitors, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendCursorAsync(CancellationToken cancellationToken)
    {
        if (_host.Cursor(_cursorSerial) is not { } cursor) return;
        // Where the pointer is, in the picture this viewer is shown.
        var x = cursor.X - (_area?.X ?? 0);
        var y = cursor.Y - (_area?.Y ?? 0);
        var shape = cursor.Pixels is not null && cursor.Serial != _cursorSerial;
        if (!shape && _cursorAt == (x, y, cursor.Visible)) return;
        _cursorAt = (x, y, cursor.Visible);
        var message = new DesktopProtocol.Writer();
        message.I32(x);
        message.I32(y);
        message.U8((byte)(cursor.Visible ? 1 : 0));
        message.I64(cursor.Serial);
        message.U8((byte)(shape ? 1 : 0));
        if (shape)
        {
            _cursorSerial = cursor.Serial;
            message.I32(cursor.Width);
            message.I32(cursor.Height);
            message.I32(cursor.HotX);
            message.I32(cursor.HotY);
            message.Bytes(cursor.Pixels!);
        }
        await SendAsync(DesktopProtocol.Cursor, message, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendClipboardAsync(CancellationToken cancellationToken)
    {
        var (version, content) = _host.ReadClipboard();
        // The first read only notes where the desktop is: what was on it before the viewer came is
        // not pushed at it.
        if (_clipboardVersion < 0) { _clipboardVersion = version; return; }
        if (version == _clipboardVersion || content is null) return;
        _clipboardVersion = version;
        if (!Has(DesktopFeatures.RichClipboard)) content = new ClipboardContent(content.Text);
        if (content.IsEmpty) return;
        var message = new DesktopProtocol.Writer();
        message.U32(++_clipboardSequence);
        DesktopProtocol.WriteClipboard(message, content);
        await SendAsync(DesktopProtocol.Clipboard, message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The viewer's messages, handed to the desktop as they come.</summary>
    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        while (await DesktopProtocol.ReadMessageAsync(_stream, cancellationToken).ConfigureAwait(false) is var (type, payload))
        {
            var reader = new DesktopProtocol.Reader(payload);
            switch (type)
            {
                case DesktopProtocol.Key:
                    _host.Key(reader.U32(), reader.U8() != 0);
                    break;
                case DesktopProtocol.KeyScancode:
                {
                    var scancode = reader.U16();
                    var keysym = reader.U32();
                    var down = reader.U8() != 0;
                    // A desktop that cannot go by position gets the key's symbol.
                    if (!(Has(DesktopFeatures.PhysicalKeys) && _host.KeyScancode(scancode, down)) && keysym != 0) _host.Key(keysym, down);
                    break;
                }
                case DesktopProtocol.Pointer:
                    _host.Pointer(reader.I32() + (_area?.X ?? 0), reader.I32() + (_area?.Y ?? 0), reader.I32());
                    break;
                case DesktopProtocol.PointerRelative:
                    _host.PointerRelative(reader.I32(), reader.I32(), reader.I32());
                    break;
                case DesktopProtocol.Scroll:
                    _host.Scroll(reader.I32(), reader.I32());
                    break;
                case DesktopProtocol.Locks:
                    _host.Locks(reader.U8() != 0, reader.U8() != 0, reader.U8() != 0);
                    break;
                case DesktopProtocol.Clipboard when Has(DesktopFeatures.Clipboard):
                {
                    reader.U32();
                    var content = DesktopProtocol.ReadClipboard(reader);
                    if (!Has(DesktopFeatures.RichClipboard)) content = new ClipboardContent(content.Text);
                    _host.Clipboard(content);
                    // What this viewer sent is not sent back to it.
                    _clipboardVersion = _host.ReadClipboard().Version;
                    break;
                }
                case DesktopProtocol.FrameRate:
                    _host.SetFrameRate(this, reader.U16());
                    break;
                case DesktopProtocol.Resize when Has(DesktopFeatures.Resize):
                {
                    var done = _host.Resize(reader.I32(), reader.I32());
                    var answer = new DesktopProtocol.Writer();
                    answer.U8((byte)(done ? 0 : 1));
                    await SendAsync(DesktopProtocol.ResizeAnswer, answer, cancellationToken).ConfigureAwait(false);
                    break;
                }
                case DesktopProtocol.ShowMonitor when Has(DesktopFeatures.Monitors):
                    _shown = (reader.U8(), reader.U32());
                    _area = Area(_shown);
                    _host.SetArea(this, _area);
                    break;
                case DesktopProtocol.Sound when Has(DesktopFeatures.Sound):
                {
                    var on = reader.U8() != 0;
                    if (on && !_listening) _listening = _host.Listen(_listener);
                    else if (!on && _listening)
                    {
                        _host.StopListening(_listener);
                        _listening = false;
                    }
                    break;
                }
                case DesktopProtocol.FileStart when Has(DesktopFeatures.FileDrop):
                    await StartFileAsync(reader.U32(), reader.String(), cancellationToken).ConfigureAwait(false);
                    break;
                case DesktopProtocol.FileData when Has(DesktopFeatures.FileDrop):
                {
                    var id = reader.U32();
                    if (_files.TryGetValue(id, out var file))
                    {
                        try { await file.WriteAsync(reader.Rest(), cancellationToken).ConfigureAwait(false); }
                        catch (IOException ex) { await EndFileAsync(id, ex.Message, cancellationToken).ConfigureAwait(false); }
                    }
                    break;
                }
                case DesktopProtocol.FileEnd when Has(DesktopFeatures.FileDrop):
                    await EndFileAsync(reader.U32(), null, cancellationToken).ConfigureAwait(false);
                    break;
                case DesktopProtocol.VideoFailed:
                    // Taken up by the picture loop, which owns the encoder.
                    Volatile.Write(ref _giveUp, "the viewer gave video up: " + reader.String());
                    break;
                // Anything else is a later viewer's, and passed over.
            }
        }
    }

    private string? _giveUp;

    /// <summary>A dropped file goes to the desktop's drop folder under its own name, or a free
    /// one like it.</summary>
    private async Task StartFileAsync(uint id, string name, CancellationToken cancellationToken)
    {
        var folder = _host.DropFolder;
        var leaf = Path.GetFileName(name.Replace('\\', '/'));
        if (folder is null || leaf.Length == 0 || leaf is "." or "..")
        {
            await SavedAsync(id, false, folder is null ? "this desktop takes no files" : "a file without a name", cancellationToken).ConfigureAwait(false);
            return;
        }
        var path = Path.Combine(folder, leaf);
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(leaf)} ({n}){Path.GetExtension(leaf)}");
        try { _files[id] = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await SavedAsync(id, false, ex.Message, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task EndFileAsync(uint id, string? failed, CancellationToken cancellationToken)
    {
        if (!_files.Remove(id, out var file)) return;
        var path = file.Name;
        await file.DisposeAsync().ConfigureAwait(false);
        if (failed is not null)
        {
            try { File.Delete(path); } catch (IOException) { }
            await SavedAsync(id, false, failed, cancellationToken).ConfigureAwait(false);
        }
        else await SavedAsync(id, true, path, cancellationToken).ConfigureAwait(false);
    }

    private async Task SavedAsync(uint id, bool saved, string text, CancellationToken cancellationToken)
    {
        var message = new DesktopProtocol.Writer();
        message.U32(id);
        message.U8((byte)(saved ? 1 : 0));
        message.String(text);
        await SendAsync(DesktopProtocol.FileSaved, message, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sound comes on the capture's thread: it is queued, the oldest dropped when the
    /// viewer cannot keep up, and sent from here.</summary>
    private async Task SoundLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var block in _sound.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                await SendAsync(DesktopProtocol.Audio, block, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private void OnSound(byte[] pcm, int channels, int rate, uint at)
    {
        var message = new DesktopProtocol.Writer();
        message.U32(at);
        message.U8((byte)channels);
        message.U32((uint)rate);
        message.Bytes(pcm);
        _sound.Writer.TryWrite(message.ToArray());
    }

    private Task SendAsync(byte type, DesktopProtocol.Writer payload, CancellationToken cancellationToken) =>
        SendAsync(type, payload.ToArray(), cancellationToken);

    private async Task SendAsync(byte type, byte[] payload, CancellationToken cancellationToken)
    {
        var header = new byte[5];
        header[0] = type;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), payload.Length);
        await _writing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await _stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _writing.Release(); }
    }

    /// <summary>What this viewer asked of the desktop is withdrawn as it goes.</summary>
    private void Leave()
    {
        if (_listening) _host.StopListening(_listener);
        _listening = false;
        _host.SetFrameRate(this, 0);
        _host.SetArea(this, null);
        _encoder?.Dispose();
        _encoder = null;
        foreach (var file in _files.Values)
        {
            var path = file.Name;
            file.Dispose();
            try { File.Delete(path); } catch (IOException) { }
        }
        _files.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _stream.Dispose();
        _stop.Dispose();
    }
}
