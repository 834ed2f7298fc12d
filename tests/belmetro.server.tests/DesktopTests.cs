using System.Buffers.Binary;
using System.Diagnostics;
using belmetro.client.Desktop;
using belmetro.client.Forwarding;
using belmetro.client.RemoteDesktop;
using belmetro.core.Client;
using belmetro.core.Desktop;
using belmetro.core.Utils;
using belmetro.server.Desktop;
using belmetro.server.Desktop.Linux;
using belmetro.server.Desktop.Video;

namespace belmetro.server.tests;

/// <summary>
/// An X display of its own for the desktop tests: Xvfb on a free display number, gone with the
/// fixture. The tests draw on it with the X tools (xwud, xclip, xset, xdotool) and look at it
/// through the server's own desktop classes.
/// </summary>
public sealed class XvfbFixture : IDisposable
{
    public const uint Width = 640, Height = 480;
    private readonly Process _server;

    public XvfbFixture()
    {
        // Xvfb takes the first free display itself and says which once it is ready.
        _server = Process.Start(new ProcessStartInfo("Xvfb", $"-displayfd 1 -screen 0 {Width}x{Height}x24 -nolisten tcp")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        _server.BeginErrorReadLine();
        var number = _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(number)) throw new InvalidOperationException("Xvfb did not start");
        Display = ":" + number.Trim();
    }

    public string Display { get; }

    /// <summary>Runs an X tool on this display and returns what it printed; given input, it is
    /// left to run on (as xclip does, to keep what it was given).</summary>
    public string Run(string program, string arguments, string? input = null)
    {
        var start = new ProcessStartInfo(program, arguments)
        {
            RedirectStandardOutput = input is null,
            RedirectStandardInput = input is not null,
        };
        start.Environment["DISPLAY"] = Display;
        using var process = Process.Start(start)!;
        if (input is not null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            return string.Empty;
        }
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(10_000)) process.Kill(true);
        return output.Result;
    }

    /// <summary>
    /// Puts a picture on the screen, the whole of it unless told otherwise: an XWD image (TrueColor,
    /// 32 bits a pixel, least significant byte first) shown by xwud. Disposing takes it away.
    /// </summary>
    public IDisposable Show(Func<int, int, int> colour, uint width = Width, uint height = Height, int left = 0, int top = 0)
    {
        var file = Path.Combine(Path.GetTempPath(), $"belmetro-screen-{Guid.NewGuid():N}.xwd");
        using (var writer = new BinaryWriter(File.Create(file)))
        {
            uint[] header = [102, 7, 2, 24, width, height, 0, 0, 32, 0, 32, 32, width * 4, 4, 0xFF0000, 0xFF00, 0xFF, 8, 256, 0, width, height, 0, 0, 0];
            foreach (var field in header) writer.Write(BinaryPrimitives.ReverseEndianness(field));
            writer.Write("p\0"u8);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    writer.Write(colour(x, y));
        }
        var start = new ProcessStartInfo("xwud", $"-in {file} -geometry +{left}+{top}");
        start.Environment["DISPLAY"] = Display;
        var shown = Process.Start(start)!;
        return new Shown(shown, file);
    }

    private sealed class Shown(Process process, string file) : IDisposable
    {
        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit(5_000);
            process.Dispose();
            File.Delete(file);
        }
    }

    /// <summary>Stopped with SIGTERM, so that Xvfb takes its lock file and socket with it.</summary>
    public void Dispose()
    {
        kill(_server.Id, 15);
        if (!_server.WaitForExit(5_000)) _server.Kill(true);
        _server.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int kill(int pid, int signal);
}

public sealed class DesktopTests(XvfbFixture x) : IClassFixture<XvfbFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>A built-in desktop of the Xvfb display, as the server makes one for this session.</summary>
    private BuiltInDesktop Desktop(Action? created = null) => new((out string? why) =>
    {
        why = null;
        created?.Invoke();
        return new X11DesktopSource(x.Display);
    }, () => true);

    private static async Task<DesktopClient> ViewAsync(BuiltInDesktop desktop)
    {
        var stream = desktop.Open(out var why) ?? throw new InvalidOperationException(why);
        var client = await DesktopClient.ConnectAsync(stream, CancellationToken.None).WaitAsync(Wait);
        _ = client.RunAsync();
        return client;
    }

    /// <summary>The colour at (x, y) of what the viewer holds, as 0xRRGGBB.</summary>
    private static int ColourAt(DesktopClient client, int px, int py)
    {
        lock (client.FrameLock)
        {
            var at = (py * client.Width + px) * 4;
            var pixels = client.Pixels;
            return pixels[at + 2] << 16 | pixels[at + 1] << 8 | pixels[at];
        }
    }

    private static async Task Until(Func<bool> condition, string what)
    {
        var deadline = Stopwatch.StartNew();
        while (!condition())
        {
            if (deadline.Elapsed > Wait) throw new TimeoutException("waited in vain for " + what);
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task A_viewer_sees_the_screen_and_its_changes_and_a_second_viewer_shares_the_host()
    {
        // Squares of 4 pixels, red and blue, and a green bottom row.
        static int Pattern(int px, int py) => py == XvfbFixture.Height - 1 ? 0x00ff00 : (px / 4 + py / 4) % 2 == 0 ? 0xff0000 : 0x0000ff;
        var sources = 0;
        using var desktop = Desktop(() => Interlocked.Increment(ref sources));
        using (x.Show(Pattern))
        {
            using var first = await ViewAsync(desktop);
            Assert.Equal((XvfbFixture.Width, XvfbFixture.Height), ((uint)first.Width, (uint)first.Height));
            Assert.Equal("X11 display " + x.Display, first.Name);
            Assert.Equal(DesktopProtocol.LosslessTiles, first.Codec);

            // Every pixel of the pattern, exactly: lossless tiles.
            await Until(() => first.Frames > 0 && ColourAt(first, 639, 479) == 0x00ff00 && ColourAt(first, 4, 0) == 0x0000ff, "the pattern");
            for (var py = 0; py < XvfbFixture.Height; py++)
                for (var px = 0; px < XvfbFixture.Width; px++)
                    Assert.Equal(Pattern(px, py), ColourAt(first, px, py));

            // A change (a window across some tiles) reaches the viewer that is watching, the rest
            // left as it was, and a second viewer gets the same desktop from the same source.
            using (x.Show((_, _) => 0x00ff00, 100, 60, 203, 101))
            {
                await Until(() => ColourAt(first, 203, 101) == 0x00ff00 && ColourAt(first, 302, 160) == 0x00ff00, "the changed screen");
                for (var py = 90; py < 170; py++)
                    for (var px = 190; px < 320; px++)
                        Assert.Equal(px is >= 203 and < 303 && py is >= 101 and < 161 ? 0x00ff00 : Pattern(px, py), ColourAt(first, px, py));
                using var second = await ViewAsync(desktop);
                await Until(() => second.Frames > 0 && ColourAt(second, 250, 130) == 0x00ff00 && ColourAt(second, 4, 0) == 0x0000ff, "the second viewer's picture");
                Assert.Equal(1, sources);
                Assert.Equal(2, desktop.Viewers);
                second.Dispose();
                await Until(() => desktop.Viewers == 1, "the second viewer to leave");
            }
        }
    }

    [Fact]
    public async Task Keys_and_pointer_reach_the_X_server()
    {
        using var desktop = Desktop();
        using var client = await ViewAsync(desktop);

        client.Pointer(123, 234, 0);
        await Until(() => x.Run("xdotool", "getmouselocation").StartsWith("x:123 y:234", StringComparison.Ordinal), "the pointer to move");

        // Caps Lock's light shows a key went in: once by its symbol, once by its place on the keyboard.
        client.PhysicalKeys = false;
        client.Key(new RemoteKey(0xFFE5, 0x3A, false, false), true);
        client.Key(new RemoteKey(0xFFE5, 0x3A, false, false), false);
        await Until(() => x.Run("xset", "q").Contains("Caps Lock:   on", StringComparison.Ordinal), "Caps Lock by keysym");
        client.PhysicalKeys = true;
        client.Key(new RemoteKey(0, 0x3A, false, false), true);
        client.Key(new RemoteKey(0, 0x3A, false, false), false);
        await Until(() => x.Run("xset", "q").Contains("Caps Lock:   off", StringComparison.Ordinal), "Caps Lock by scancode");
    }

    [Fact]
    public async Task Clipboard_text_goes_both_ways_and_a_resize_is_answered()
    {
        using var desktop = Desktop();
        using var client = await ViewAsync(desktop);
        await Until(() => client.Frames > 0, "the first picture");

        client.Clipboard("from the viewer");
        await Until(() => x.Run("xclip", "-selection clipboard -o") == "from the viewer", "the desktop's clipboard");

        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ClipboardReceived += text => received.TrySetResult(text);
        x.Run("xclip", "-selection clipboard -i", "from the desktop");
        Assert.Equal("from the desktop", await received.Task.WaitAsync(Wait));

        // Xvfb keeps the size it started with: the answer says so.
        var refused = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ResizeRefused += status => refused.TrySetResult(status);
        Assert.True(client.CanResize);
        client.RequestSize(800, 600);
        Assert.Equal(1, await refused.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Features_and_codecs_are_agreed_and_dropped_files_are_saved()
    {
        using var desktop = Desktop();
        using var client = await ViewAsync(desktop);

        // What both ends do: an X display moves the pointer absolutely, so no relative pointer.
        var both = DesktopFeatures.Sound | DesktopFeatures.Resize | DesktopFeatures.Stats | DesktopFeatures.Clipboard
            | DesktopFeatures.RichClipboard | DesktopFeatures.CursorStream | DesktopFeatures.Monitors | DesktopFeatures.FileDrop
            | DesktopFeatures.PhysicalKeys | DesktopFeatures.LosslessRefine;
        Assert.Equal(both, client.Features);
        Assert.False(client.MovesRelative);
        await Until(() => client.Monitors.Count == 1, "the monitors");
        Assert.Equal((XvfbFixture.Width, XvfbFixture.Height, true), ((uint)client.Monitors[0].Width, (uint)client.Monitors[0].Height, client.Monitors[0].Primary));

        // A viewer that decodes video hears what the server codes; with no encoder for it here the
        // picture stays lossless, and says why.
        if (client.OfferedCodecs.Count > 0)
        {
            Assert.NotNull(client.ServerCapabilities);
            Assert.Equal(VideoCodecInfo.Codecs, client.ServerCapabilities!.Select(c => c.Codec));
            await Until(() => client.CodecWhy is not null, "the codec choice");
            using var expected = VideoEncoders.Create(client.OfferedCodecs, 640, 480, 60, 30, out _);
            Assert.Equal(expected is null ? DesktopProtocol.LosslessTiles : VideoCodecInfo.NameOf(expected.Codec), client.Codec);
        }

        var file = Path.Combine(Path.GetTempPath(), $"belmetro-drop-{Guid.NewGuid():N}.txt");
        File.WriteAllText(file, "dropped");
        string? saved = null;
        try
        {
            var answer = new TaskCompletionSource<(uint, bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.FileSaved += (id, ok, text) => answer.TrySetResult((id, ok, text));
            var ids = await client.SendFilesAsync([file], new Progress<(long, long)>()).WaitAsync(Wait);
            var (savedId, ok, path) = await answer.Task.WaitAsync(Wait);
            saved = path;
            Assert.Equal((ids[0], true), (savedId, ok));
            Assert.Equal("dropped", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(file);
            if (saved is not null) File.Delete(saved);
        }
    }

    [Fact]
    public async Task Video_goes_when_both_ends_have_a_codec_and_a_still_picture_is_then_made_exact()
    {
        // H.264 in software (FFmpeg's libx264) is the one encoder this machine has; this viewer
        // says it decodes H.264, and speaks the channel by hand.
        VideoEncoders.AllowSoftwareH264 = true;
        try
        {
            using var desktop = Desktop();
            using var shown = x.Show((px, py) => px * 7 ^ py * 13);
            using var stream = desktop.Open(out var why) ?? throw new InvalidOperationException(why);
            var hello = new DesktopProtocol.Writer();
            hello.U16(DesktopProtocol.Version);
            hello.U32((uint)DesktopFeatures.LosslessRefine);
            hello.U8(1);
            hello.U8((byte)VideoCodec.H264);
            await Send(stream, DesktopProtocol.Hello, hello.ToArray());

            var codec = new DesktopProtocol.Reader(await Next(stream, DesktopProtocol.Codec));
            Assert.Equal(("H.264", "libx264 (CPU)"), (codec.String(), codec.String()));
            var video = new DesktopProtocol.Reader(await Next(stream, DesktopProtocol.Video));
            video.U32(); video.U32(); video.U32();
            Assert.Equal(1, video.U8());
            // Annex B, its keyframe led by the sequence parameter set.
            var unit = video.Rest().ToArray();
            Assert.Equal([0, 0, 0, 1], unit[..4]);
            Assert.Equal(7, unit[4] & 0x1F);
            // Once the picture stands still, tiles make it exact.
            await Next(stream, DesktopProtocol.Tiles);
        }
        finally { VideoEncoders.AllowSoftwareH264 = false; }

        static async Task Send(Stream stream, byte type, byte[] payload)
        {
            var header = new byte[5];
            header[0] = type;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), payload.Length);
            await stream.WriteAsync(header);
            await stream.WriteAsync(payload);
        }

        // The payload of the next message of this type; others are passed over.
        static async Task<byte[]> Next(Stream stream, byte type)
        {
            using var timeout = new CancellationTokenSource(Wait);
            while (true)
            {
                var (got, payload) = await DesktopProtocol.ReadMessageAsync(stream, timeout.Token) ?? throw new EndOfStreamException();
                if (got == type) return payload;
            }
        }
    }

    [Fact]
    public async Task A_viewer_of_another_protocol_version_is_refused()
    {
        using var desktop = Desktop();
        using var stream = desktop.Open(out var why) ?? throw new InvalidOperationException(why);
        var hello = new byte[5 + 7];
        hello[0] = DesktopProtocol.Hello;
        BinaryPrimitives.WriteInt32LittleEndian(hello.AsSpan(1), 7);
        BinaryPrimitives.WriteUInt16LittleEndian(hello.AsSpan(5), DesktopProtocol.Version + 1);
        await stream.WriteAsync(hello);
        // The server hangs up without a Welcome.
        Assert.Equal(0, await stream.ReadAsync(new byte[16]).AsTask().WaitAsync(Wait));
        await Until(() => desktop.Viewers == 0, "the refused viewer to be let go");
    }

    [Fact]
    public async Task DBus_calls_properties_errors_and_signals_reach_a_bus_and_come_back()
    {
        // A bus of the test's own, as GNOME's session has one.
        using var daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--session --nofork --print-address=1") { RedirectStandardOutput = true })!;
        var address = await daemon.StandardOutput.ReadLineAsync().WaitAsync(Wait);
        var saved = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address);
        try
        {
            using var bus = DBusConnection.Session();
            const string Bus = "org.freedesktop.DBus", Path = "/org/freedesktop/DBus";
            Assert.Contains(Bus, (List<object>)bus.Call(Bus, Path, Bus, "ListNames", "")[0]);
            Assert.Equal(true, bus.Call(Bus, Path, Bus, "NameHasOwner", "s", Bus)[0]);
            Assert.Contains("HeaderFiltering", (List<object>)bus.GetProperty(Bus, Path, Bus, "Features"));
            bus.Call(Bus, Path, Bus, "UpdateActivationEnvironment", "a{ss}", new Dictionary<string, string> { ["BELMETRO"] = "1" });
            Assert.Equal("org.freedesktop.DBus.Error.NameHasNoOwner",
                Assert.Throws<DBusException>(() => bus.Call(Bus, Path, Bus, "GetNameOwner", "s", "no.such.name")).Name);

            // A signal with a dictionary of variants and an array of structs, as Mutter sends them.
            bus.Call(Bus, Path, Bus, "AddMatch", "s", "type='signal',interface='org.belmetro.Test',member='Said'");
            var emit = new ProcessStartInfo("gdbus", "emit --session --object-path /org/belmetro --signal org.belmetro.Test.Said \"{'mode': <uint32 2>}\" \"[(1, 2.5)]\"");
            emit.Environment["DBUS_SESSION_BUS_ADDRESS"] = address;
            Process.Start(emit)!.WaitForExit(10_000);
            var said = bus.WaitForSignal("/org/belmetro", "org.belmetro.Test", "Said", Wait);
            Assert.NotNull(said);
            Assert.Equal(2u, ((Dictionary<object, object>)said[0])["mode"]);
            Assert.Equal(new object[] { 1, 2.5 }, (object[])((List<object>)said[1])[0]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", saved);
            daemon.Kill();
            daemon.WaitForExit(5_000);
        }
    }

    [Fact]
    public void FFmpeg_codes_a_picture_that_dav1d_decodes()
    {
        Assert.True(Dav1dDecoder.Available(out var why), why);
        // FFmpeg's own AV1 encoder, by name, as the server's encoders are made.
        using var encoder = new FfmpegVideoEncoder("libaom-av1", VideoCodec.Av1, 64, 48, 30);
        var frame = new DesktopFrame();
        frame.Resize(64, 48);
        for (var i = 0; i < 64 * 48; i++)
        {
            var left = i % 64 < 32;
            frame.Pixels[i * 4] = (byte)(left ? 0 : 200);      // B
            frame.Pixels[i * 4 + 1] = (byte)(left ? 160 : 40);  // G
            frame.Pixels[i * 4 + 2] = (byte)(left ? 220 : 20);  // R
        }
        var unit = encoder.Encode(frame, keyframe: true);
        Assert.NotEmpty(unit);

        using var decoder = new Dav1dDecoder();
        var bgra = new byte[64 * 48 * 4];
        Assert.True(decoder.Decode(unit, bgra, 64, 48));
        // Lossy, but close: a pixel well inside each half.
        foreach (var (px, expected) in new[] { (8, (b: 0, g: 160, r: 220)), (56, (b: 200, g: 40, r: 20)) })
        {
            var at = (24 * 64 + px) * 4;
            Assert.InRange(bgra[at], expected.b - 12, expected.b + 12);
            Assert.InRange(bgra[at + 1], expected.g - 12, expected.g + 12);
            Assert.InRange(bgra[at + 2], expected.r - 12, expected.r + 12);
        }
    }
}

/// <summary>The built-in desktop through its agent, as a service shows it: the server of the
/// collection (started as the program starts it) showing the desktop its agent offers through a
/// desktop tunnel (service 6), opened by the client library's ForwardClient over a real core
/// ClientManager and viewed by a DesktopClient. The agent runs in an Xvfb display of its own, named
/// by DISPLAY, so this test runs one at a time with the server's.</summary>
[Collection(ServerCollection.Name)]
public sealed class DesktopTunnelTests(ServerFixture fixture)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task A_desktop_tunnel_shows_the_server_display_to_a_user_given_the_desktop()
    {
        using var x = new XvfbFixture();
        using var shown = x.Show((px, _) => px < 320 ? 0x123456 : 0xabcdef);
        var name = TestClients.CreateUser("desk");
        Assert.Equal(0, TestClients.Cli(null, "config", "set", "desktop-enabled", "yes"));
        Assert.Equal(0, TestClients.Cli(null, "user", "desktop", name, "yes"));
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", x.Display);
        Environment.SetEnvironmentVariable("BELMETRO_DESKTOP_NO_LOCK", "1");
        using var stop = new CancellationTokenSource();
        Task<int>? agent = null;
        var client = new ClientManager("127.0.0.1", fixture.Server.FilePort, 3, name, TestClients.Password) { TrustedServerFingerprint = fixture.Server.Fingerprint };
        try
        {
            Assert.Null(await TestClients.LogIn(client, Services.Forwarding));
            using var tunnels = new ForwardClient(client.Channel(Services.Forwarding));
            // With no agent, the tunnel is refused with why.
            Assert.Contains("no desktop agent is running", (await Assert.ThrowsAsync<IOException>(() =>
                tunnels.OpenAsync(DesktopSources.BuiltInTunnelPrefix + "Desktop").WaitAsync(Wait))).Message);

            // The agent dials the server's socket (BELMETRO_DESKTOP_SOCKET), as desktop-agent does;
            // the tunnel opens once it has come.
            agent = Task.Run(() => LinuxDesktopAgent.Run(null, stop.Token));
            Stream? stream = null;
            await TestClients.Until(() =>
            {
                try { stream = tunnels.OpenAsync(DesktopSources.BuiltInTunnelPrefix + "Desktop").WaitAsync(Wait).GetAwaiter().GetResult(); }
                catch (IOException) { }
                return stream is not null;
            });
            using var viewer = await DesktopClient.ConnectAsync(stream!, CancellationToken.None).WaitAsync(Wait);
            _ = viewer.RunAsync();
            Assert.Equal("X11 display " + x.Display, viewer.Name);
            await TestClients.Until(() =>
            {
                lock (viewer.FrameLock)
                    return viewer.Frames > 0
                        && BitConverter.ToUInt32(viewer.Pixels, (10 * viewer.Width + 10) * 4) == 0xFF123456
                        && BitConverter.ToUInt32(viewer.Pixels, (400 * viewer.Width + 600) * 4) == 0xFFABCDEF;
            });
        }
        finally
        {
            client.Dispose();
            stop.Cancel();
            if (agent is not null) Assert.Equal(0, await agent.WaitAsync(Wait));
            Environment.SetEnvironmentVariable("DISPLAY", display);
            Environment.SetEnvironmentVariable("BELMETRO_DESKTOP_NO_LOCK", null);
            TestClients.Cli(null, "config", "set", "desktop-enabled", "no");
        }
    }
}
