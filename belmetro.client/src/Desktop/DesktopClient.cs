using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading.Channels;
using belmetro.client.Rdp.Audio;
using belmetro.client.Rdp.Channels;
using belmetro.client.RemoteDesktop;
using belmetro.core.Desktop;
using belmetro.core.Utils;
using belmetro.server.Desktop;
using Capability = belmetro.core.Utils.VideoCodecInfo.Capability;

namespace belmetro.client.Desktop;

/// <summary>
/// A viewer of a BelmeTro server's own desktop, over the desktop channel (belmetro.server
/// <see cref="DesktopProtocol"/>): it asks for the features it wants and the video it decodes, keeps
/// the picture the server sends (lossless tiles, or video once both ends have a codec), and sends
/// keys, pointer, clipboard and files back.
/// </summary>
public sealed class DesktopClient : IRemoteDesktop, IDesktopStats
{
    /// <summary>What this viewer asks for; it gets what the server has too.</summary>
    private const DesktopFeatures Wanted = DesktopFeatures.Sound | DesktopFeatures.Resize | DesktopFeatures.Stats
        | DesktopFeatures.Clipboard | DesktopFeatures.RichClipboard | DesktopFeatures.CursorStream | DesktopFeatures.Monitors
        | DesktopFeatures.FileDrop | DesktopFeatures.PhysicalKeys | DesktopFeatures.RelativePointer | DesktopFeatures.LosslessRefine;

    private static readonly TimeSpan WelcomeTimeout = TimeSpan.FromSeconds(15);
    /// <summary>Files are read ahead of the link by at most this much.</summary>
    private const long FilesAhead = 4 << 20;
    private const int FileChunk = 256 << 10;

    private readonly Stream _stream;
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _closing = new();
    private readonly object _frameLock = new();
    private DesktopFeatures _features;
    private byte[] _pixels = [];
    private IVideoDecoder? _decoder;
    private long _bytesReceived;
    private long _queued;
    private int _buttons;
    private uint _fileId;
    private bool _sound;
    private bool _disposed;
    private int _ended;

    // The pointer as the server last said it.
    private RemoteCursor? _shape;
    private (int X, int Y, bool Visible) _pointer;

    // Clocks: how far behind the server's clock this one reads, at its quickest, over ten seconds.
    private readonly Stopwatch _window = Stopwatch.StartNew();
    private int _quickest = int.MaxValue, _quickestNext = int.MaxValue;
    private long _lastSoundAt;

    // The sound's player, made with the first sound, and the offset already applied to it.
    private readonly object _soundLock = new();
    private IAudioSink? _sink;
    private int _shiftedMs;
    private long _skip;

    /// <summary>Whether keys go by where they are unless the viewer says otherwise.</summary>
    public static bool PhysicalKeysByDefault => true;

    /// <summary>Whether video is asked for at all; off, the picture always comes as lossless tiles.</summary>
    public static bool VideoWanted { get; set; } = true;

    /// <summary>Whether the picture waits for its sound while there is sound, as a video player does.</summary>
    public static bool HoldPictureForSound { get; set; } = true;

    /// <summary>Moves the sound later (positive) or earlier against the picture, in ms.</summary>
    public static int SoundOffsetMs { get; set; }

    private DesktopClient(Stream stream) => _stream = stream;

    /// <summary>Opens the desktop channel on <paramref name="stream"/>: Hello, and the server's
    /// Welcome with the size and what was agreed. <see cref="RunAsync"/> then runs it.</summary>
    public static async Task<DesktopClient> ConnectAsync(Stream stream, CancellationToken cancellationToken)
    {
        var client = new DesktopClient(stream);
        try
        {
            await client.HelloAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private async Task HelloAsync(CancellationToken cancellationToken)
    {
        OfferedCodecs = VideoWanted ? VideoDecoders.Available : [];
        var hello = new DesktopProtocol.Writer();
        hello.U16(DesktopProtocol.Version);
        hello.U32((uint)Wanted);
        hello.U8((byte)OfferedCodecs.Count);
        foreach (var codec in OfferedCodecs) hello.U8((byte)codec);
        await WriteAsync(Frame(DesktopProtocol.Hello, hello), cancellationToken).ConfigureAwait(false);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(WelcomeTimeout);
        var (type, payload) = await ReadMessageAsync(timeout.Token).ConfigureAwait(false)
            ?? throw new IOException("the server closed the desktop channel before it answered");
        if (type != DesktopProtocol.Welcome) throw new DesktopProtocolException("The server's desktop did not answer Hello with Welcome");
        var welcome = new DesktopProtocol.Reader(payload);
        var version = welcome.U16();
        if (version != DesktopProtocol.Version) throw new DesktopProtocolException($"The server speaks desktop channel {version}, this viewer {DesktopProtocol.Version}");
        _features = (DesktopFeatures)welcome.U32();
        Width = welcome.I32();
        Height = welcome.I32();
        Name = welcome.String();
        MovesRelative = welcome.U8() != 0;
        var count = welcome.U8();
        if (count != 255)
        {
            var capabilities = new List<Capability>();
            for (var i = 0; i < count; i++)
                capabilities.Add(new Capability((VideoCodec)welcome.U8(), welcome.U8() != 0, welcome.U8() != 0, welcome.String()));
            ServerCapabilities = capabilities;
        }
        if (Width <= 0 || Height <= 0 || (long)Width * Height > 1 << 26) throw new DesktopProtocolException($"The server's desktop is {Width} x {Height}");
        _pixels = new byte[Width * Height * 4];
    }

    // ---- what the window reads ----

    public int Width { get; private set; }
    public int Height { get; private set; }
    public string Name { get; private set; } = string.Empty;

    public byte[] Pixels => _pixels;
    public object FrameLock => _frameLock;
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>The features both ends have.</summary>
    public DesktopFeatures Features => _features;

    private bool Has(DesktopFeatures feature) => (_features & feature) == feature;

    public bool CanResize => Has(DesktopFeatures.Resize);
    public bool TakesFiles => Has(DesktopFeatures.FileDrop);
    public bool SoundAvailable => Has(DesktopFeatures.Sound);
    public bool MovesRelative { get; private set; }

    /// <summary>The codecs this viewer said it decodes, best first; empty for tiles only.</summary>
    public IReadOnlyCollection<VideoCodec> OfferedCodecs { get; private set; } = [];

    /// <summary>What the server codes, or null while it has not said (it says only to a viewer that decodes video).</summary>
    public IReadOnlyList<Capability>? ServerCapabilities { get; private set; }

    /// <summary>What the picture comes as: "Lossless tiles", or the video codec's name.</summary>
    public string Codec { get; private set; } = DesktopProtocol.LosslessTiles;

    /// <summary>The server's encoder, when the picture is video.</summary>
    public string? ServerCoder { get; private set; }

    /// <summary>Which decoder here decodes the video, or null for tiles.</summary>
    public string? VideoDecoder { get; private set; }

    /// <summary>Why the server chose what it sends.</summary>
    public string? CodecWhy { get; private set; }

    public int RequestedFrameRate { get; private set; } = 60;

    public IReadOnlyList<RemoteMonitor> Monitors { get; private set; } = [];

    /// <summary>What is shown: kind 0 the primary monitor, 1 all of them, 2 the one with the id.</summary>
    public (byte kind, uint id) ShownMonitor { get; private set; }

    public (RemoteCursor? Shape, int X, int Y, bool Visible) RemotePointer => (_shape, _pointer.X, _pointer.Y, _pointer.Visible);

    public bool PhysicalKeys { get; set; } = PhysicalKeysByDefault;

    /// <summary>Whether the desktop's sound is wanted; the server is asked when it changes.</summary>
    public bool Sound
    {
        get => _sound;
        set
        {
            if (_sound == value) return;
            _sound = value;
            if (SoundAvailable) Send(DesktopProtocol.Sound, m => m.U8((byte)(value ? 1 : 0)));
            if (!value)
                lock (_soundLock)
                {
                    _sink?.Dispose();
                    _sink = null;
                }
        }
    }

    // ---- stats ----

    public long Frames { get; private set; }
    public double DecodeMs { get; private set; }
    public double? PictureDelayMs { get; private set; }
    public double? SoundDelayMs { get; private set; }
    public double? ServerCodeMs { get; private set; }
    public double? ServerFrameAgeMs { get; private set; }

    /// <summary>How far the sound runs behind the picture, and the picture behind the sound.</summary>
    public (double SoundBehindMs, double PictureBehindMs) Sync =>
        SoundDelayMs is { } sound && PictureDelayMs is { } picture
            ? (Math.Max(0, sound - picture), Math.Max(0, picture - sound))
            : (0, 0);

    /// <summary>The speakers' own delay, when the player says.</summary>
    public double? SpeakerDelayMs { get; private set; }

    /// <summary>Sound dropped because it came too late to be in step.</summary>
    public double SoundCutMs { get; private set; }

    /// <summary>How long the last picture waited for its sound.</summary>
    public double PictureHeldMs { get; private set; }

    // ---- events ----

    public event Action<int, int, int, int>? Updated;
    public event Action? Resized;
    public event Action<string>? ClipboardReceived;
    public event Action<uint, ClipboardContent>? ClipboardContentReceived;
    public event Action<RemoteCursor>? CursorChanged;
    public event Action<int, int>? CursorMoved;
    public event Action<string>? Ended;
    public event Action? MonitorsChanged;
    public event Action<int>? ResizeRefused;
    public event Action<uint, bool, string>? FileSaved;

    // ---- the conversation ----

    /// <summary>Reads the server's messages until it closes the channel or this viewer is disposed;
    /// <see cref="Ended"/> says why (null when disposed).</summary>
    public async Task RunAsync()
    {
        var token = _closing.Token;
        var writing = WriteLoopAsync(token);
        string? why = null;
        try
        {
            while (await ReadMessageAsync(token).ConfigureAwait(false) is var (type, payload))
                await HandleAsync(type, new DesktopProtocol.Reader(payload)).ConfigureAwait(false);
            why = "the server closed the desktop";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException)
        {
            if (!_disposed) why = ex.Message;
        }
        finally
        {
            _outgoing.Writer.TryComplete();
            try { await writing.ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
            if (Interlocked.Exchange(ref _ended, 1) == 0) Ended?.Invoke(_disposed ? null! : why!);
        }
    }

    private async Task HandleAsync(byte type, DesktopProtocol.Reader message)
    {
        switch (type)
        {
            case DesktopProtocol.Size:
            {
                var width = message.I32();
                var height = message.I32();
                if (width <= 0 || height <= 0 || (long)width * height > 1 << 26) throw new DesktopProtocolException($"The server's desktop is {width} x {height}");
                lock (_frameLock)
                {
                    Width = width;
                    Height = height;
                    _pixels = new byte[width * height * 4];
                }
                Resized?.Invoke();
                break;
            }
            case DesktopProtocol.Tiles:
                Tiles(message);
                break;
            case DesktopProtocol.Video:
                await VideoAsync(message).ConfigureAwait(false);
                break;
            case DesktopProtocol.Codec:
                Choose(message.String(), message.String(), message.String());
                break;
            case DesktopProtocol.Cursor:
                Cursor(message);
                break;
            case DesktopProtocol.Monitors:
            {
                var monitors = new List<RemoteMonitor>();
                for (int i = 0, count = message.U16(); i < count; i++)
                    monitors.Add(new RemoteMonitor(message.U32(), message.I32(), message.I32(), message.I32(), message.U8() != 0, message.String()));
                Monitors = monitors;
                MonitorsChanged?.Invoke();
                break;
            }
            case DesktopProtocol.ResizeAnswer:
            {
                var status = message.U8();
                if (status != 0) ResizeRefused?.Invoke(status);
                break;
            }
            case DesktopProtocol.Clipboard:
            {
                var sequence = message.U32();
                var content = DesktopProtocol.ReadClipboard(message);
                if (content.Text is { } text) ClipboardReceived?.Invoke(text);
                ClipboardContentReceived?.Invoke(sequence, content);
                break;
            }
            case DesktopProtocol.Audio:
            {
                var at = message.U32();
                var channels = message.U8();
                var rate = (int)message.U32();
                var pcm = message.Rest().ToArray();
                Heard(at, pcm, channels, rate);
                break;
            }
            case DesktopProtocol.FileSaved:
                FileSaved?.Invoke(message.U32(), message.U8() != 0, message.String());
                break;
            // Anything else is a later server's, and passed over.
        }
    }

    /// <summary>Bands of ZRLE tiles, each deflated on its own, drawn on several cores at once.</summary>
    private void Tiles(DesktopProtocol.Reader message)
    {
        var taken = message.U32();
        var code = message.U32();
        var age = message.U32();
        var count = message.U16();
        var bands = new (DesktopRect[] Rects, byte[] Deflated)[count];
        for (var i = 0; i < count; i++)
        {
            var rects = new DesktopRect[message.U16()];
            for (var r = 0; r < rects.Length; r++) rects[r] = new DesktopRect(message.I32(), message.I32(), message.I32(), message.I32());
            var length = (int)message.U32();
            bands[i] = (rects, message.Bytes(length));
        }
        var decoding = Stopwatch.StartNew();
        lock (_frameLock)
        {
            foreach (var (rects, _) in bands)
                foreach (var rect in rects)
                    if (rect.X < 0 || rect.Y < 0 || rect.Width <= 0 || rect.Height <= 0 || rect.Right > Width || rect.Bottom > Height)
                        throw new DesktopProtocolException($"The server's desktop sent tiles outside its {Width} x {Height}");
            var pixels = _pixels;
            var stride = Width * 4;
            Parallel.ForEach(bands, band =>
            {
                using var inflated = new MemoryStream();
                using (var zlib = new ZLibStream(new MemoryStream(band.Deflated), CompressionMode.Decompress))
                    zlib.CopyTo(inflated);
                var tiles = new ZrleTiles(inflated.GetBuffer(), (int)inflated.Length, pixels, stride);
                foreach (var rect in band.Rects) tiles.Decode(rect.X, rect.Y, rect.Width, rect.Height);
            });
        }
        Drawn(taken, code, age, decoding, DesktopProtocol.LosslessTiles);
        foreach (var (rects, _) in bands)
            foreach (var rect in rects) Updated?.Invoke(rect.X, rect.Y, rect.Width, rect.Height);
    }

    private async Task VideoAsync(DesktopProtocol.Reader message)
    {
        var taken = message.U32();
        var code = message.U32();
        var age = message.U32();
        message.U8(); // keyframe
        var unit = message.Rest().ToArray();
        if (_decoder is not { } decoder) return;
        await HoldForSoundAsync(taken).ConfigureAwait(false);
        var decoding = Stopwatch.StartNew();
        bool shown;
        try
        {
            lock (_frameLock) shown = decoder.Decode(unit, _pixels, Width, Height);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or OutOfMemoryException)
        {
            // Video that does not decode is given up: the server sends tiles from now on.
            GiveUpVideo(ex.Message);
            return;
        }
        if (!shown) return;
        Drawn(taken, code, age, decoding, Codec);
        Updated?.Invoke(0, 0, Width, Height);
    }

    /// <summary>The server's choice of what the picture comes as; video needs a decoder here.</summary>
    private void Choose(string codec, string encoder, string why)
    {
        _decoder?.Dispose();
        _decoder = null;
        VideoDecoder = null;
        Codec = codec;
        ServerCoder = encoder.Length > 0 ? encoder : null;
        CodecWhy = why;
        if (codec == DesktopProtocol.LosslessTiles) return;
        var video = VideoCodecInfo.Codecs.FirstOrDefault(c => VideoCodecInfo.NameOf(c) == codec);
        if (VideoCodecInfo.NameOf(video) != codec || VideoDecoders.Create(video, out var missing) is not { } decoder)
        {
            GiveUpVideo($"no {codec} decoder here");
            return;
        }
        _decoder = decoder;
        VideoDecoder = decoder.Name;
    }

    private void GiveUpVideo(string why)
    {
        _decoder?.Dispose();
        _decoder = null;
        VideoDecoder = null;
        Codec = DesktopProtocol.LosslessTiles;
        Send(DesktopProtocol.VideoFailed, m => m.String(why));
    }

    /// <summary>Counts a picture drawn, and when it was taken against how quickly pictures come.</summary>
    private void Drawn(uint taken, uint codeMicros, uint ageMs, Stopwatch decoding, string codec)
    {
        Frames++;
        DecodeMs = decoding.Elapsed.TotalMilliseconds;
        ServerCodeMs = codeMicros / 1000.0;
        ServerFrameAgeMs = ageMs;
        PictureDelayMs = Behind(taken);
        if (Codec != DesktopProtocol.LosslessTiles && codec == DesktopProtocol.LosslessTiles) return;
        Codec = codec;
    }

    /// <summary>How much later than the quickest a message stamped <paramref name="at"/> by the
    /// server arrived; the quickest is kept over the last ten to twenty seconds.</summary>
    private double Behind(uint at)
    {
        var now = DesktopProtocol.Now();
        var lag = unchecked((int)(now - at));
        if (_window.Elapsed > TimeSpan.FromSeconds(10))
        {
            _window.Restart();
            _quickest = _quickestNext;
            _quickestNext = int.MaxValue;
        }
        _quickest = Math.Min(_quickest, lag);
        _quickestNext = Math.Min(_quickestNext, lag);
        return lag - (double)_quickest;
    }

    /// <summary>Sound: how late it came against the picture (too late to be in step, it is cut),
    /// moved by the offset the user set, and played.</summary>
    private void Heard(uint at, byte[] pcm, int channels, int rate)
    {
        _lastSoundAt = Environment.TickCount64;
        channels = Math.Max(1, channels);
        var frame = 2 * channels;
        var bytesPerMs = frame * Math.Max(1, rate) / 1000.0;
        lock (_soundLock)
        {
            SpeakerDelayMs = _sink?.DelayMs;
            var delay = Behind(at) + SoundOffsetMs + (SpeakerDelayMs ?? 0);
            SoundDelayMs = delay;
            if (delay > 500 + Math.Max(0, SoundOffsetMs))
            {
                SoundCutMs += pcm.Length / bytesPerMs;
                return;
            }
            if (!_sound) return;
            var sink = _sink ??= AudioSink.Create();
            if (!sink.CanPlay) return;
            var format = new AudioFormat((ushort)channels, (uint)rate, 16);
            // Later is silence ahead of the sound; earlier is sound left out.
            var shift = SoundOffsetMs - _shiftedMs;
            _shiftedMs = SoundOffsetMs;
            if (shift > 0) sink.Play(new AudioBlock(format, new byte[(int)(shift * bytesPerMs) / frame * frame], 0, 0));
            else if (shift < 0) _skip += (long)(-shift * bytesPerMs) / frame * frame;
            if (_skip > 0)
            {
                var cut = (int)Math.Min(_skip, pcm.Length) / frame * frame;
                _skip -= cut;
                pcm = pcm[cut..];
            }
            if (pcm.Length > 0) sink.Play(new AudioBlock(format, pcm, 0, 0));
        }
    }

    /// <summary>While sound plays, a picture waits until its sound would be heard.</summary>
    private async Task HoldForSoundAsync(uint taken)
    {
        PictureHeldMs = 0;
        if (!HoldPictureForSound || !_sound || Environment.TickCount64 - _lastSoundAt > 1000) return;
        var picture = Behind(taken);
        var wait = (SoundDelayMs ?? 0) - picture;
        if (wait < 1) return;
        PictureHeldMs = Math.Min(wait, 500);
        await Task.Delay(TimeSpan.FromMilliseconds(PictureHeldMs), _closing.Token).ConfigureAwait(false);
    }

    private void Cursor(DesktopProtocol.Reader message)
    {
        var x = message.I32();
        var y = message.I32();
        var visible = message.U8() != 0;
        message.I64(); // serial
        var shapeChanged = false;
        if (message.U8() != 0)
        {
            int width = message.I32(), height = message.I32(), hotX = message.I32(), hotY = message.I32();
            var pixels = message.Rest().ToArray();
            if (width < 0 || height < 0 || pixels.Length != width * height * 4) throw new DesktopProtocolException("The server's desktop sent a pointer of the wrong size");
            _shape = new RemoteCursor(width, height, hotX, hotY, pixels);
            shapeChanged = true;
        }
        var was = _pointer;
        _pointer = (x, y, visible);
        // A shown pointer is its shape; a hidden one is none.
        if (shapeChanged || was.Visible != visible) CursorChanged?.Invoke(visible ? _shape! : null!);
        if (was.X != x || was.Y != y) CursorMoved?.Invoke(x, y);
    }

    // ---- input ----

    public void Pointer(int x, int y, int buttons)
    {
        _buttons = buttons;
        Send(DesktopProtocol.Pointer, m => { m.I32(x); m.I32(y); m.I32(buttons); });
    }

    public void PointerRelative(int dx, int dy, int buttons)
    {
        _buttons = buttons;
        Send(DesktopProtocol.PointerRelative, m => { m.I32(dx); m.I32(dy); m.I32(buttons); });
    }

    /// <summary>Scrolls by 120 a notch, fractions carried by the server.</summary>
    public void Scroll(int dx, int dy) => Send(DesktopProtocol.Scroll, m => { m.I32(dx); m.I32(dy); });

    public void Wheel(int x, int y, bool up)
    {
        Pointer(x, y, _buttons);
        Scroll(0, up ? -120 : 120);
    }

    /// <summary>By position when <see cref="PhysicalKeys"/> is on and both ends can, with the symbol
    /// for a desktop that cannot; by symbol otherwise.</summary>
    public void Key(RemoteKey key, bool down)
    {
        if (PhysicalKeys && Has(DesktopFeatures.PhysicalKeys) && key.Scancode != 0)
        {
            var scancode = (ushort)((key.Extended ? 0xE000 : 0) | (key.Scancode & 0xFF));
            Send(DesktopProtocol.KeyScancode, m => { m.U16(scancode); m.U32(key.KeySym); m.U8((byte)(down ? 1 : 0)); });
        }
        else if (key.KeySym != 0) Send(DesktopProtocol.Key, m => { m.U32(key.KeySym); m.U8((byte)(down ? 1 : 0)); });
    }

    /// <summary>Types <paramref name="text"/> as its characters' keys.</summary>
    public void Text(string text)
    {
        foreach (var rune in text.EnumerateRunes())
        {
            var keysym = KeySyms.ForChar(rune.Value);
            Send(DesktopProtocol.Key, m => { m.U32(keysym); m.U8(1); });
            Send(DesktopProtocol.Key, m => { m.U32(keysym); m.U8(0); });
        }
    }

    public void SyncLocks(bool capsLock, bool numLock, bool scrollLock) =>
        Send(DesktopProtocol.Locks, m => { m.U8((byte)(capsLock ? 1 : 0)); m.U8((byte)(numLock ? 1 : 0)); m.U8((byte)(scrollLock ? 1 : 0)); });

    public void Clipboard(string text) => Clipboard(new ClipboardContent(text), null);

    /// <summary>This machine's clipboard to the desktop's; files copied here are carried to where
    /// the desktop keeps dropped files.</summary>
    public void Clipboard(ClipboardContent content, IReadOnlyList<string>? files)
    {
        if (!Has(DesktopFeatures.Clipboard)) return;
        if (!Has(DesktopFeatures.RichClipboard)) content = new ClipboardContent(content.Text);
        else if (files is { Count: > 0 })
        {
            content = content with { Files = files.Select(path => new ClipboardFile(Path.GetFileName(path), new FileInfo(path).Length)).ToList() };
            if (TakesFiles) _ = SendFilesAsync(files, new Progress<(long, long)>());
        }
        Send(DesktopProtocol.Clipboard, m =>
        {
            m.U32(0);
            DesktopProtocol.WriteClipboard(m, content);
        });
    }

    public void RequestFrameRate(int fps)
    {
        RequestedFrameRate = fps;
        Send(DesktopProtocol.FrameRate, m => m.U16((ushort)Math.Clamp(fps, 1, 1000)));
    }

    public void RequestSize(int width, int height)
    {
        if (!CanResize || width <= 0 || height <= 0) return;
        Send(DesktopProtocol.Resize, m => { m.I32(width); m.I32(height); });
    }

    public void ShowMonitor(byte kind, uint id)
    {
        ShownMonitor = (kind, id);
        if (Has(DesktopFeatures.Monitors)) Send(DesktopProtocol.ShowMonitor, m => { m.U8(kind); m.U32(id); });
    }

    /// <summary>Sends files to the desktop's drop folder; the answers come as <see cref="FileSaved"/>
    /// with the ids returned.</summary>
    public async Task<IReadOnlyList<uint>> SendFilesAsync(IReadOnlyList<string> paths, IProgress<(long done, long total)> progress)
    {
        if (!TakesFiles) throw new IOException("this desktop takes no files");
        var total = paths.Sum(path => new FileInfo(path).Length);
        var done = 0L;
        var ids = new List<uint>();
        var buffer = new byte[FileChunk];
        foreach (var path in paths)
        {
            var id = Interlocked.Increment(ref _fileId);
            ids.Add(id);
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileChunk, useAsync: true);
            Send(DesktopProtocol.FileStart, m => { m.U32(id); m.String(Path.GetFileName(path)); m.I64(file.Length); });
            int read;
            while ((read = await file.ReadAsync(buffer, _closing.Token).ConfigureAwait(false)) > 0)
            {
                var chunk = buffer.AsSpan(0, read).ToArray();
                Send(DesktopProtocol.FileData, m => { m.U32(id); m.Bytes(chunk); });
                done += read;
                progress.Report((done, total));
                // The link sets the pace: reading runs no further ahead than this.
                while (Interlocked.Read(ref _queued) > FilesAhead) await Task.Delay(10, _closing.Token).ConfigureAwait(false);
            }
            Send(DesktopProtocol.FileEnd, m => m.U32(id));
        }
        return ids;
    }

    // ---- the wire ----

    private void Send(byte type, Action<DesktopProtocol.Writer> build)
    {
        var payload = new DesktopProtocol.Writer();
        build(payload);
        var message = Frame(type, payload);
        Interlocked.Add(ref _queued, message.Length);
        // After the end there is nobody to send to: what is left is dropped.
        if (!_outgoing.Writer.TryWrite(message)) Interlocked.Add(ref _queued, -message.Length);
    }

    private static byte[] Frame(byte type, DesktopProtocol.Writer payload)
    {
        var body = payload.ToArray();
        var message = new byte[5 + body.Length];
        message[0] = type;
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(1), body.Length);
        body.CopyTo(message, 5);
        return message;
    }

    private async Task WriteLoopAsync(CancellationToken cancellationToken)
    {
        var reader = _outgoing.Reader;
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (reader.TryRead(out var message))
            {
                await _stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
                Interlocked.Add(ref _queued, -message.Length);
            }
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task WriteAsync(byte[] message, CancellationToken cancellationToken)
    {
        await _stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<(byte Type, byte[] Payload)?> ReadMessageAsync(CancellationToken cancellationToken)
    {
        var message = await DesktopProtocol.ReadMessageAsync(_stream, cancellationToken).ConfigureAwait(false);
        if (message is { } read) Interlocked.Add(ref _bytesReceived, 5 + read.Payload.Length);
        return message;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _closing.Cancel();
        _outgoing.Writer.TryComplete();
        _stream.Dispose();
        lock (_frameLock)
        {
            _decoder?.Dispose();
            _decoder = null;
        }
        lock (_soundLock)
        {
            _sink?.Dispose();
            _sink = null;
        }
    }
}
