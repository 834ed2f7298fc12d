using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common.Threading;
using belmetro.client.Desktop;
using belmetro.client.RemoteDesktop;
using belmetro.client.Rdp;
using belmetro.client.Rdp.Security;
using belmetro.client.Rdp.Wire;
using belmetro.core.Desktop;
using belmetro.core.Utils;

namespace belmetro.avalonia.client.Controls;

/// <summary>A remote desktop window. The stream it is handed is already the tunnel: the desktop protocol (or RDP) runs over the same
/// channel TCP forwarding does, so there is no extra listener and no new firewall opening.</summary>
/// <remarks>
/// The window can reconnect. <c>open</c> is asked for a fresh stream each time, and when one drops the window retries on a growing
/// wait while it shows that it is doing so and what the last attempt said. <paramref name="hostName"/> is
/// the name the certificate has to be good for: a raw address only checks when the certificate carries the address too.
/// </remarks>
public sealed partial class RemoteDesktopWindow : Window, IDisposable
{
    private readonly Func<CancellationToken, Task<Stream>>? _open;
    private readonly string _tunnel;
    private readonly RemoteDesktopKind _kind;
    private readonly string _trustKey;
    private readonly string? _hostName;
    private readonly string? _user;
    private readonly ActivityLog? _log;
    private readonly CancellationTokenSource _closing = new();
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0), Foreground = Brushes.Gray, FontSize = 12 };
    private readonly ScrollViewer _scroller;
    private readonly Control _bar;
    private readonly Canvas _overlay = new();
    private readonly DesktopNotice _notice = new();
    private readonly DispatcherTimer _retryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _retryIn, _attempt;
    private bool _connecting;
    private string? _baseTitle;
    private readonly FullScreenTab _tab;
    private readonly DispatcherTimer _sizeSettled = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly ToggleButton _fit, _resize, _share, _shareOnTab, _sound, _soundOnTab, _stats, _statsOnTab, _fast, _fastOnTab, _keys, _hold;
    /// <summary>Whether up to 120 frames a second are asked of the server rather than 60. Remembered for the session.</summary>
    public static bool HighFrameRate { get; set; } = false;
    /// <summary>The numbers panel - codec, frames a second, bit rate, decode time, delays - shown over the desktop, refreshed twice
    /// a second, and remembered for the session.</summary>
    public static bool ShowStats { get; set; } = false;
    private readonly StatsPanel _statsPanel = new() { IsVisible = false };
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private DesktopMeter? _meter;
    private IRemoteDesktop? _client;
    private readonly Button _monitors;
    private (byte kind, uint id) _monitorChoice;
    private Cursor? _cursor;
    private RemoteCursor? _latestCursor;
    private int _cursorPending;
    /// <summary>The cursor the window last showed - its shape arrives once and is positioned many times, so a position is not a
    /// reason to build a bitmap and a cursor again.</summary>
    private RemoteCursor? _shownCursor;
    private bool _cursorShown;
    private string? _latestClipboard;
    private int _clipboardPending;
    private string? _remoteClipboard; // what the desktop said last, so what we hold isn't sent straight back
    private long _leftAt = long.MinValue / 2; // when the window last lost its focus - paste after that and it's still wanted
    private const int LateClipboardMs = 3000;
    private Tuple<uint, ClipboardContent>? _latestContent; // the desktop's last rich clipboard, with its sequence
    /// <summary>The most bytes of files carried across with a clipboard; more than this and the files are left out.</summary>
    public const long MaxClipboardFiles = 64L * 1024 * 1024;
    private string? _sentSignature;

    /// <summary>Whether the keys go by where they are on the keyboard (the server's layout makes the characters, and shortcuts and games
    /// go by key) rather than by the characters this keyboard's layout types. Remembered for the rest of the session.</summary>
    public static bool PhysicalKeys { get; set; } = DesktopClient.PhysicalKeysByDefault;
    /// <summary>Whether the window re-asks for the desktop's size as it changes - making the remote virtual screen match ours
    /// (belmetro's always-on desktop answers; a real monitor refuses, which is what Fit is for).
    /// Remembered for the session, like the rest. Off, the desktop stays at the size it is and Fit scales it to the window.</summary>
    public static bool ResizeDesktop { get; set; } = true;
    /// <summary>Whether the remote desktop's sound is played here - on by default. Remembered for the session, like the rest.</summary>
    public static bool PlaySound { get; set; } = true;
    /// <summary>Whether the clipboards are carried between the remote desktop and this one, in whatever form each carries - text,
    /// formatting, an image, or files. Off, neither is read nor written. Remembered for the session,
    /// as the rest of these are, and shared between a desktop and its full-screen tab.</summary>
    public static bool ShareClipboard { get; set; } = true;

    public RemoteDesktopWindow(Func<CancellationToken, Task<Stream>> open, string tunnel, string server,
        ActivityLog? log, RemoteDesktopKind kind = RemoteDesktopKind.Desktop,
        string? trustKey = null, string? user = null, string? hostName = null)
    {
        _open = open;
        _tunnel = tunnel;
        _kind = kind;
        // Without a trust key, the name of the tunnel and server is the key the RDP certificate is
        // remembered under.
        _trustKey = trustKey ?? tunnel + " on " + server;
        _hostName = hostName;
        _user = user;
        _log = log;
        Title = tunnel + " on " + server;
        Width = 1024;
        Height = 720;
        View = new DesktopView();
        View.FilesDropped += paths => SendFilesAsync(paths);

        _scroller = new ScrollViewer
        {
            Content = View,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Brushes.Black
        };
        _fit = DesktopIcons.Toggle(
            "M3,5 H21 V19 H3 Z M7,9 V7.5 H8.5 M17,9 V7.5 H15.5 M7,15 V16.5 H8.5 M17,15 V16.5 H15.5",
            "M3,5 H21 V19 H3 Z M7,9 V7.5 H8.5 M17,9 V7.5 H15.5 M7,15 V16.5 H8.5 M17,15 V16.5 H15.5",
            "Fit to window: the remote screen scaled to the window. Click to show it at its own size, scrolling",
            "Shown at its own size, scrolling. Click to scale it to the window", true);
        _fit.IsCheckedChanged += (_, _) =>
        {
            var fit = _fit.IsChecked == true;
            View.Fit = fit;
            // Scrolling arrows only when there is something to scroll: fit to the window there are none
            _scroller.HorizontalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            _scroller.VerticalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            // The click takes the focus from the desktop: put it back, or the keys stop going to it
            View.Focus();
        };
        _resize = DesktopIcons.Toggle(
            "M3,4 H21 V16 H3 Z M9,20 H15 M12,16 V20 M7,10 H17 M7,10 L9,8 M7,10 L9,12 M17,10 L15,8 M17,10 L15,12", // a screen: the desktop takes its size
            "M3,4 H21 V16 H3 Z M9,20 H15 M12,16 V20 M7,10 H17 M7,10 L9,8 M7,10 L9,12 M17,10 L15,8 M17,10 L15,12",
            "Resize desktop: on - the remote desktop is made this window's size where its screen is a virtual one (belmetro's " +
                "always-on desktop). A real monitor keeps its size",
            "Resize desktop: off - the remote desktop keeps its size, scaled to the window",
            ResizeDesktop);
        _resize.IsCheckedChanged += (_, _) =>
        {
            ResizeDesktop = _resize.IsChecked == true;
            if (ResizeDesktop) AskForSize();
            View.Focus();
        };
        // The desktop is asked to match the window, but a window is resized a pixel at a time: the asks wait while it is,
        // then one is made once it has settled.
        _scroller.SizeChanged += (_, _) => { _sizeSettled.Stop(); _sizeSettled.Start(); };
        _sizeSettled.Tick += (_, _) => { _sizeSettled.Stop(); AskForSize(); };
        _share = DesktopIcons.Toggle(
            "M9,3.5 H15 V6.5 H9 Z M9,5 H5.5 V21 H18.5 V5 H15 M9,11 H15 M9,15 H13",
            "M9,3.5 H15 V6.5 H9 Z M9,5 H5.5 V21 H18.5 V5 H15 M9,11 H15 M9,15 H13 M3,3 L21,21",
            "Clipboard shared: copy here and paste there, or copy there and paste here. Click to stop sharing",
            "Clipboard not shared. Click to share it both ways", ShareClipboard);
        _shareOnTab = DesktopIcons.Toggle(
            "M9,3.5 H15 V6.5 H9 Z M9,5 H5.5 V21 H18.5 V5 H15 M9,11 H15 M9,15 H13",
            "M9,3.5 H15 V6.5 H9 Z M9,5 H5.5 V21 H18.5 V5 H15 M9,11 H15 M9,15 H13 M3,3 L21,21",
            "Clipboard shared: copy here and paste there, or copy there and paste here. Click to stop sharing",
            "Clipboard not shared. Click to share it both ways", ShareClipboard);
        foreach (var toggle in new[] { _share, _shareOnTab })
            toggle.IsCheckedChanged += (_, _) => SetShareClipboard(toggle.IsChecked == true);
        _sound = DesktopIcons.Toggle(
            "M4,9.5 H7.5 L12,5.5 V18.5 L7.5,14.5 H4 Z M15.5,9 A4,4 0 0 1 15.5,15 M18,6.5 A7.5,7.5 0 0 1 18,17.5",
            "M4,9.5 H7.5 L12,5.5 V18.5 L7.5,14.5 H4 Z M16,9.5 L21,14.5 M21,9.5 L16,14.5",
            "Sound on: the remote desktop's sound plays here, in step with its picture. Click to mute; right-click to adjust its timing",
            "Sound off (the server stops recording it). Click to play the remote desktop's sound here; right-click to adjust its timing", PlaySound);
        _soundOnTab = DesktopIcons.Toggle(
            "M4,9.5 H7.5 L12,5.5 V18.5 L7.5,14.5 H4 Z M15.5,9 A4,4 0 0 1 15.5,15 M18,6.5 A7.5,7.5 0 0 1 18,17.5",
            "M4,9.5 H7.5 L12,5.5 V18.5 L7.5,14.5 H4 Z M16,9.5 L21,14.5 M21,9.5 L16,14.5",
            "Sound on: the remote desktop's sound plays here, in step with its picture. Click to mute; right-click to adjust its timing",
            "Sound off (the server stops recording it). Click to play the remote desktop's sound here; right-click to adjust its timing", PlaySound);
        foreach (var toggle in new[] { _sound, _soundOnTab })
        {
            toggle.IsCheckedChanged += (_, _) => SetPlaySound(toggle.IsChecked == true);
            toggle.ContextFlyout = SoundTimingFlyout();
        }
        _stats = DesktopIcons.Toggle(
            "M4,20 H20 M7,20 V14 M12,20 V9 M17,20 V5",
            "M4,20 H20 M7,20 V14 M12,20 V9 M17,20 V5",
            "Stats shown: frames a second, bit rate, codec, decode time and delays. Click to hide them",
            "Show stats: frames a second, bit rate, codec, decode time and delays", ShowStats);
        _statsOnTab = DesktopIcons.Toggle("M4,20 H20 M7,20 V14 M12,20 V9 M17,20 V5",
            "M4,20 H20 M7,20 V14 M12,20 V9 M17,20 V5",
            "Stats shown: frames a second, bit rate, codec, decode time and delays. Click to hide them",
            "Show stats: frames a second, bit rate, codec, decode time and delays", ShowStats);
        foreach (var toggle in new[] { _stats, _statsOnTab })
            toggle.IsCheckedChanged += (_, _) => SetShowStats(toggle.IsChecked == true);
        _statsTimer.Tick += (_, _) => RefreshStats();
        _fast = DesktopIcons.Toggle(
            "M3.5,17 A8.5,8.5 0 1 1 20.5,17 M12,17 L16.5,10.5 M6,17 H7.5 M16.5,17 H18",
            "M3.5,17 A8.5,8.5 0 1 1 20.5,17 M12,17 L16.5,10.5 M6,17 H7.5 M16.5,17 H18",
            "Up to 120 frames a second, where the server keeps up (the stats show what it does). Click for 60",
            "60 frames a second. Click for up to 120, where the server keeps up", HighFrameRate);
        _fastOnTab = DesktopIcons.Toggle(
            "M3.5,17 A8.5,8.5 0 1 1 20.5,17 M12,17 L16.5,10.5 M6,17 H7.5 M16.5,17 H18",
            "M3.5,17 A8.5,8.5 0 1 1 20.5,17 M12,17 L16.5,10.5 M6,17 H7.5 M16.5,17 H18",
            "Up to 120 frames a second, where the server keeps up (the stats show what it does). Click for 60",
            "60 frames a second. Click for up to 120, where the server keeps up", HighFrameRate);
        foreach (var toggle in new[] { _fast, _fastOnTab })
            toggle.IsCheckedChanged += (_, _) => SetHighFrameRate(toggle.IsChecked == true);
        _keys = DesktopIcons.Toggle(
            "M2.5,12 H21.5 V20 H2.5 Z M6,15 H6.5 M9.5,15 H10 M13,15 H13.5 M16.5,15 H17 M8,17.5 H16 M8,3 H16 V8.5 H8 Z M12,8.5 V10.5", // a keyboard: the server's layout makes the characters
            "M2.5,7 H21.5 V17 H2.5 Z M9,14.5 L11,9.5 L13,14.5 M9.8,12.8 H12.2 M15,10 H17 M15,14 H17",                        // this keyboard's characters are typed
            "Keys by where they are: the server's keyboard layout makes the characters, and shortcuts and games go by key. Click to type this keyboard's characters instead",
            "Keys by this keyboard's characters: what this layout types is typed there, for a keyboard that differs from the server's. Click to go by key, as the server's layout has it",
            PhysicalKeys);
        _keys.IsCheckedChanged += (_, _) =>
        {
            PhysicalKeys = _keys.IsChecked == true;
            if (_client is DesktopClient dc) dc.PhysicalKeys = PhysicalKeys;
            View.Focus();
        };
        _keys.IsVisible = kind == RemoteDesktopKind.Desktop;
        _hold = DesktopIcons.Toggle(
            "M9,6 A3,3 0 0 1 15,6 V13 A3,3 0 0 1 9,13 Z M12,5 V7.5 M3,10 L5,8 M3,10 L5,12 M21,10 L19,8 M21,10 L19,12 M12,21 L10,19 M12,21 L14,19", // a pointer at the middle of something
            "M9,6 A3,3 0 0 1 15,6 V13 A3,3 0 0 1 9,13 Z M12,5 V7.5 M4,19 L20,3",
            "Hold the pointer: on - a click in the screen holds it there, for games and 3D programs that catch it; Ctrl+Alt lets go. Click to turn off",
            // Where the pointer cannot be moved, the toggle is disabled and its tooltip says why
            PointerWarp.Supported
                ? "Hold the pointer: off. Click, then click in the screen, for games and 3D programs that catch the pointer"
                : "Holding the pointer is not possible on this desktop (Wayland lets no program move the pointer)", false);
        _hold.IsEnabled = PointerWarp.Supported;
        _hold.IsVisible = kind == RemoteDesktopKind.Desktop;
        _hold.IsCheckedChanged += (_, _) =>
        {
            View.RelativeMouse = _hold.IsChecked == true;
            if (!View.RelativeMouse) View.StopHolding();            // the one way to let it go besides Ctrl+Alt
            View.Focus();                                           // so that the keys go to where the pointer is
        };
        // Shown in the status line
        View.HoldingChanged += holding => Status = holding ? "The pointer is held: Ctrl+Alt lets go" : _client is { } remote ? $"{remote.Width} x {remote.Height}" : Status;
        // What's on this window's clipboard goes to the desktop when the window is activated. When it was deactivated is
        // remembered as well: a copy in the desktop can arrive just after the window lost its focus, and is still wanted.
        Activated += (_, _) => SendLocalClipboard();
        Deactivated += (_, _) => _leftAt = Environment.TickCount64;
        Button CtrlAltDel()
        {
            var button = DesktopIcons.Button(
                "M2.5,7 H21.5 V17 H2.5 Z M6,10.5 H6.5 M9.5,10.5 H10 M13,10.5 H13.5 M16.5,10.5 H17 M7.5,14 H16.5",
                "Send Ctrl+Alt+Del to the remote desktop (no key here can)");
            button.Click += (_, _) => { View.SendCtrlAltDel(); View.Focus(); };
            return button;
        }
        var full = DesktopIcons.Button("M4,9 V4 H9 M15,4 H20 V9 M20,15 V20 H15 M9,20 H4 V15",
            "Full screen (F11). A tab at the top of the screen shows what is connected, and leaves full screen");
        full.Click += (_, _) => ToggleFullScreen();
        var normal = DesktopIcons.Button("M9,4 V9 H4 M20,9 H15 V4 M15,20 V15 H20 M4,15 H9 V20", "Leave full screen (F11)");
        normal.Click += (_, _) => ToggleFullScreen();
        // Caught on the way down, so F11 goes no further than the window
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; } }, RoutingStrategies.Tunnel);
        // The key-up as well, so the desktop does not get a key-up with no key-down before it
        AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.F11) e.Handled = true; }, RoutingStrategies.Tunnel);
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        _monitors = DesktopIcons.Button("M2,5 H11 V13 H2 Z M13,5 H22 V13 H13 Z M6.5,13 V16 M17.5,13 V16 M4,16 H9 M15,16 H20",
            "Which of the server's monitors is shown");
        _monitors.IsVisible = false; // until the server has said which there are - there may be none, or one
        _monitors.Click += (_, _) => ShowMonitorMenu();
        foreach (Control child in new Control[] { _fit, _resize, full, _monitors, DesktopIcons.Separator(), _share, _sound,
            DesktopIcons.Separator(), CtrlAltDel(), _keys, _hold, DesktopIcons.Separator(), _fast, _stats }) header.Children.Add(child);
        var bar = new DockPanel { Margin = new Thickness(4, 3), LastChildFill = true };
        DockPanel.SetDock(header, Dock.Left);
        bar.Children.Add(header);
        bar.Children.Add(_status);
        _bar = bar;
        // The tab is over the desktop, not part of the bar: the bar goes away in full screen, so
        // leaving full screen would be left with nothing to leave by
        _tab = new FullScreenTab(_shareOnTab, _soundOnTab, _fastOnTab, _statsOnTab, CtrlAltDel(), DesktopIcons.Separator(), normal) { IsVisible = false };
        _overlay.Children.Add(_tab);
        // The numbers panel sits in the top right corner, over the desktop
        Canvas.SetRight(_statsPanel, 10);
        Canvas.SetTop(_statsPanel, 10);
        _overlay.Children.Add(_statsPanel);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var layered = new Grid();
        layered.Children.Add(_scroller);
        // Children later in a Grid are drawn on top, so this order sets what covers what.
        layered.Children.Add(_overlay);   // above the desktop, below the warning
        layered.Children.Add(_notice);
        // Over the desktop rather than in the bar: the warning covers the desktop while there is no desktop
        _notice.TryAgain.Click += (_, _) => RetryNow();
        _notice.CloseWindow.Click += (_, _) => Close();
        // Counting down a second a time, shown in the warning
        _retryTimer.Tick += (_, _) =>
        {
            // With _retryIn at 2, the first tick shows 1 s and the second connects, so the wait
            // lasts as many ticks as _retryIn started at.
            if (--_retryIn > 0) _notice.Next = $"Trying again in {_retryIn} s (attempt {_attempt + 1})";
            else { _retryTimer.Stop(); _ = ConnectAsync(); }
        };
        Closed += (_, _) => _retryTimer.Stop();
        root.Children.Add(layered);
        Content = root;
        Status = "Connecting";
        // Connecting has to happen after the window is on screen - the authentication prompts are shown against it
        Opened += async (_, _) => await ConnectAsync();
    }

    private void SetShareClipboard(bool on)
    {
        _share.IsChecked = on; _shareOnTab.IsChecked = on;
        // Setting IsChecked on the twin toggle raises this method again. Returning when nothing
        // has changed ends that second call, and it keeps the clipboard from being sent twice.
        if (ShareClipboard == on) return;
        ShareClipboard = on;
        if (on) SendLocalClipboard(); // left alone, the first Ctrl+C decides what is carried rather than what is already there
        View.Focus(); // the click left the desktop out of focus
    }

    private void SetHighFrameRate(bool on)
    {
        _fast.IsChecked = on; _fastOnTab.IsChecked = on;
        HighFrameRate = on;
        if (_client is DesktopClient dc) dc.RequestFrameRate(on ? 120 : 60);
        View.Focus();
    }

    private void SetShowStats(bool on)
    {
        _stats.IsChecked = on; _statsOnTab.IsChecked = on;
        ShowStats = on;
        _statsPanel.IsVisible = on;
        if (on) { RefreshStats(); _statsTimer.Start(); } else _statsTimer.Stop();
        View.Focus();
    }

    /// <summary>The numbers panel.</summary>
    internal StatsPanel StatsPanel => _statsPanel;

    /// <summary>What the panel shows, from what is known: the codec (and which decoder runs it on this machine),
    /// the frame rate (against what was asked for), the received bit rate, the time a frame costs to decode next to the
    /// one the server spent coding it, and the two delays - picture and sound.</summary>
    internal void RefreshStats()
    {
        if (_client is not { } client || _meter is not { } meter)
        {
            _statsPanel.Set("Codec", null);
            foreach (var label in new[] { "Decodes", "Encodes", "Why", "Frames", "Received", "Per frame", "Total", "Decode", "Server", "Picture", "Sound", "Desktop" }) _statsPanel.Set(label, null);
            _statsPanel.Set("Connected", IsLive ? "starting" : "not connected");
            return;
        }
        var stats = client as IDesktopStats;
        meter.Sample(Environment.TickCount64, client.BytesReceived, stats?.Frames ?? 0);
        var invariant = CultureInfo.InvariantCulture;
        string Rate(double megabits) => megabits < 1 ? string.Create(invariant, $"{megabits * 1000:0} kbit/s") : string.Create(invariant, $"{megabits:0.0} Mbit/s");
        _statsPanel.Set("Codec", stats?.Codec switch
        {
            // The family is what both ends agreed on; the decoder is which of this machine's decodes its frames,
            // which is what is worth knowing when a viewer is slow though the link is not
            "AV1" or "HEVC" or "H.264" => client is DesktopClient dc && dc.VideoDecoder is { } decoder && !decoder.StartsWith("none", StringComparison.Ordinal)
                ? stats.Codec + " video, decoded by " + decoder
                : stats.Codec + " video",
            "Lossless tiles" => "Lossless tiles (exact)",
            var other => other,
        });
        _statsPanel.Set("Frames", stats is null ? null : string.Create(invariant, $"{meter.FramesPerSecond:0.0} fps"));
        if (client is DesktopClient choice)
        {
            var (decodes, encodes, why) = CodecChoice(choice);
            _statsPanel.Set("Decodes", decodes);
            _statsPanel.Set("Encodes", encodes);
            _statsPanel.Set("Why", why);
        }
        _statsPanel.Set("Received", Rate(meter.MegabitsPerSecond) + " (peak " + Rate(meter.PeakMegabitsPerSecond) + ")");
        _statsPanel.Set("Per frame", stats is null || meter.FramesPerSecond <= 0 ? null : string.Create(invariant, $"{meter.KilobytesPerFrame:0.0} KB"));
        _statsPanel.Set("Total", string.Create(invariant, $"{meter.TotalMegabytes:0.0} MB"));
        _statsPanel.Set("Decode", stats is null || stats.Frames <= 0 ? null : string.Create(invariant, $"{stats.DecodeMs:0.0} ms a frame"));
        var coder = (client as DesktopClient)?.ServerCoder;
        // Lossless tiles are not coded by the server's video coder, so its name is left out of the
        // line then.
        var codeWord = coder is null || stats?.Codec == "Lossless tiles" ? string.Empty : coder + " ";
        _statsPanel.Set("Server", stats?.ServerCodeMs is { } codeMs && stats.ServerFrameAgeMs is { } ageMs
            ? string.Create(invariant, $"{codeWord}codes a frame in {codeMs:0.0} ms; sent {ageMs:0} ms after it was taken")
            : null);
        // The Frames line set above is written again here, now with the rate that was asked for,
        // whenever the client is a DesktopClient.
        if (client is DesktopClient asked) _statsPanel.Set("Frames", string.Create(invariant, $"{meter.FramesPerSecond:0.0} fps (up to {asked.RequestedFrameRate})"));
        _statsPanel.Set("Picture", stats?.PictureDelayMs is { } picture
            ? string.Create(invariant, $"{picture:0} ms behind its quickest") + (client is DesktopClient held && held.PictureHeldMs >= 1 ? string.Create(invariant, $", {held.PictureHeldMs:0} ms of it held for the sound") : string.Empty)
            : null);
        _statsPanel.Set("Sound", stats?.SoundDelayMs is { } sound
            ? SoundLine(client as DesktopClient, sound)
            : client is DesktopClient { SoundAvailable: true } ? "off" : null);
        var displayScale = 100.0;
        if (View.Fit && client.Width > 0 && client.Height > 0 && View.Bounds.Width > 0)
            displayScale = 100.0 * RenderScaling * Math.Min(View.Bounds.Width / client.Width, View.Bounds.Height / client.Height);
        _statsPanel.Set("Desktop", string.Create(invariant, $"{client.Width} × {client.Height}, shown at {displayScale:0}%"));
        _statsPanel.Set("Connected", IsLive ? meter.Connected.ToString(meter.Connected.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", invariant) : "disconnected");
    }

    /// <summary>Which of this machine's codecs the viewer can decode, what the server can code, and the codec that would be
    /// chosen from the two with the reason - in that order.</summary>
    private static (string decodes, string encodes, string why) CodecChoice(DesktopClient client)
    {
        var offered = client.OfferedCodecs;
        var decodes = new List<string>();
        foreach (var codec in VideoCodecInfo.Codecs)
            decodes.Add($"{VideoCodecInfo.NameOf(codec)}: " + (offered.Contains(codec)
                ? VideoDecoders.Describe(codec) ?? "yes"
                : (DesktopClient.VideoWanted ? "no decoder here" : "off")));
        var decodeBlock = string.Join(Environment.NewLine, decodes);
        var server = client.ServerCapabilities;
        bool Both(VideoCodec codec, bool gpu) =>
            offered.Contains(codec) && server.Any(c => c.Codec == codec && c.Available && (!gpu || c.Gpu));
        // Until the server has sent its capabilities there is nothing to choose from, and only the
        // local half is shown.
        if (server is null) return (decodeBlock, "not said yet", null);
        // The same list is reused for the server's side; the local block was already joined into a
        // string above.
        decodes.Clear();
        foreach (var capability in server)
            decodes.Add($"{VideoCodecInfo.NameOf(capability.Codec)}: " + (capability.Available ? capability.Detail : "none - " + capability.Detail));
        var encodeBlock = string.Join(Environment.NewLine, decodes);
        VideoCodec? gpuCodec = null;
        // The first codec in VideoCodecInfo.Codecs that both ends have on the server's graphics
        // card is taken, so that list's order decides which codec counts as best.
        foreach (var codec in VideoCodecInfo.Codecs) if (gpuCodec is null && Both(codec, true)) gpuCodec = codec;
        string chosen, why;
        if (offered.Count == 0)
        { chosen = "Lossless tiles"; why = "Lossless tiles: this viewer asks for no video"; }
        else if (gpuCodec is { } taken)
        { chosen = VideoCodecInfo.NameOf(taken); why = $"{chosen}: the best codec both ends have on the server's graphics card"; }
        else if (Both(VideoCodec.Av1, false)) { chosen = "AV1"; why = "AV1 on the server's CPU: its graphics card codes nothing this viewer decodes"; }
        else { chosen = "Lossless tiles"; why = "Lossless tiles: no video codec both ends have"; }
        // The codec in use can differ from the one chosen, when one end gave video up: say so
        if (client.Codec != chosen) why += Environment.NewLine + "now " + client.Codec + ": the server or this viewer gave video up (too slow, or it failed)";
        return (decodeBlock, encodeBlock, why);
    }

    /// <summary>The sound's timing: its delay, whether it is in step with the picture, the speakers' delay, the offset the user
    /// set, and how much sound was cut to keep up.</summary>
    private static string SoundLine(DesktopClient? desktop, double delay)
    {
        var invariant = CultureInfo.InvariantCulture;
        var text = new StringBuilder(string.Create(invariant, $"{delay:0} ms"));
        var sync = desktop?.Sync.SoundBehindMs ?? 0;
        // Less than 10 ms apart counts as in step.
        text.Append(sync < 10 ? ", in step with the picture" : string.Create(invariant, $", {sync:0} ms after the picture (the speakers' own delay)"));
        if (desktop?.SpeakerDelayMs is { } speakers) text.Append(invariant, $"; speakers {speakers:0} ms");
        // The format always shows the sign. For example, an offset of 40 shows as "moved +40 ms"
        // and -40 as "moved -40 ms".
        if (DesktopClient.SoundOffsetMs != 0) text.Append(invariant, $"; moved {DesktopClient.SoundOffsetMs:+0;-0} ms");
        if (desktop is not null && desktop.SoundCutMs > 0) text.Append(invariant, $"; {desktop.SoundCutMs:0} ms cut to keep up");
        return text.ToString();
    }

    /// <summary>The sound's timing: one slider moving the sound earlier or later, with where it stands named and a way back to
    /// centre, and whether the picture is held back to meet the sound. Opened from the right mouse button on the sound toggle.</summary>
    private static Flyout SoundTimingFlyout()
    {
        // Where it stands, in words - the slider does not say how many milliseconds it is at
        TextBlock? value = null;
        // value is assigned before the flyout can open or the slider can move, so Show never sees
        // it null.
        void Show() => value!.Text = DesktopClient.SoundOffsetMs == 0 ? "In step, as measured"
            : string.Create(CultureInfo.InvariantCulture, $"Sound {Math.Abs(DesktopClient.SoundOffsetMs)} ms {(DesktopClient.SoundOffsetMs > 0 ? "later" : "earlier")}");
        var slider = new Slider
        {
            Minimum = -500, Maximum = 500,
            SmallChange = 10, LargeChange = 50, TickFrequency = 10, IsSnapToTickEnabled = true, Width = 260,
        };
        value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            // Snapping to ticks keeps the offset in steps of 10 ms, anywhere from -500 to 500.
            DesktopClient.SoundOffsetMs = (int)slider.Value;
            Show();
        };
        var hold = new CheckBox
        {
            Content = "Hold the picture back to match the sound",
            IsChecked = DesktopClient.HoldPictureForSound,
        };
        ToolTip.SetTip(hold, "While there is sound to hear - a video - the picture waits for its sound, as a video player does. Off, the picture is shown as soon as it comes, and the sound may be a little behind it");
        hold.IsCheckedChanged += (_, _) => DesktopClient.HoldPictureForSound = hold.IsChecked == true;
        var reset = new Button { Content = "In step", HorizontalAlignment = HorizontalAlignment.Center };
        reset.Click += (_, _) => slider.Value = 0;
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(4) };
        panel.Children.Add(new TextBlock { Text = "Sound timing", FontWeight = FontWeight.SemiBold });
        var ends = new DockPanel();
        ends.Children.Add(new TextBlock { Text = "Earlier", Opacity = 0.7 });
        var later = new TextBlock { Text = "Later", Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Right };
        ends.Children.Add(later);
        panel.Children.Add(ends);
        panel.Children.Add(slider);
        panel.Children.Add(value);
        panel.Children.Add(reset);
        panel.Children.Add(hold);
        var flyout = new Flyout { Content = panel };
        // The sound offset and the hold setting are shared by every window, so the flyout reads
        // them again each time it opens rather than keeping what it showed last.
        flyout.Opening += (_, _) =>
        {
            hold.IsChecked = DesktopClient.HoldPictureForSound;
            slider.Value = DesktopClient.SoundOffsetMs;
            Show();
        };
        return flyout;
    }

    private void SetPlaySound(bool on)
    {
        _sound.IsChecked = on; _soundOnTab.IsChecked = on;
        // The same early return as the clipboard's, for the second call raised by the twin toggle.
        if (PlaySound == on) return;
        PlaySound = on;
        if (_client is DesktopClient dc) dc.Sound = on;
        View.Focus();
    }

    public DesktopView View { get; }
    public bool IsFullScreen => WindowState == WindowState.FullScreen;
    internal FullScreenTab Tab => _tab;

    /// <summary>Toggles between the desktop on its own and the desktop filling the screen with the tab over it.</summary>
    public void ToggleFullScreen()
    {
        var full = WindowState != WindowState.FullScreen;
        WindowState = full ? WindowState.FullScreen : WindowState.Normal;
        _bar.IsVisible = !full;
        if (full) { UpdateTab(); _tab.Show(_overlay); } else _tab.IsVisible = false;
        View.Focus();
    }

    private void UpdateTab()
    {
        var remote = _client;
        var name = remote is not null && !string.IsNullOrWhiteSpace(remote.Name) ? remote.Name : _tunnel;
        _tab.Title = remote is not null && remote.Width > 0 ? $"{name}   {remote.Width} × {remote.Height}" : name;
    }

    /// <summary>Asks the server to make the remote desktop this size - but only while the desktop is to be resized to match the
    /// window (the toggle) and it is one that can be resized.</summary>
    private void AskForSize()
    {
        // Over RDP, or for a desktop that says it cannot resize, nothing is asked.
        if (!ResizeDesktop || _client is not DesktopClient { CanResize: true } desktop) return;
        var scale = RenderScaling;
        // Bounds are in device-independent units and the desktop is asked for pixels. For example,
        // an 800 × 600 view at a scaling of 1.5 asks for 1200 × 900.
        desktop.RequestSize((int)Math.Round(_scroller.Bounds.Width * scale), (int)Math.Round(_scroller.Bounds.Height * scale));
    }

    /// <summary>What became of the files last dropped on the desktop.</summary>
    public string? FilesStatus { get; private set; }

    private async Task SendFilesAsync(IReadOnlyList<string> paths)
    {
        if (_client is not DesktopClient desktop || !desktop.TakesFiles) return;
        var bytes = 0L;
        foreach (var path in paths) bytes += new FileInfo(path).Length;
        var what = paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} files";
        // 1 << 20 is 1,048,576 bytes. For example, 512,000 bytes shows as 500 KB and 3,145,728 as
        // 3 MB.
        var size = bytes < 1 << 20 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / 1048576.0:0.#} MB";
        Status = $"Sending {what} ({size})";
        var results = new ConcurrentDictionary<uint, (bool saved, string text)>();
        var arrived = new SemaphoreSlim(0);
        void Saved(uint id, bool saved, string text) { results[id] = (saved, text); arrived.Release(); }
        desktop.FileSaved += Saved;
        try
        {
            // A total of 0 bytes, as with empty files, shows as 100% rather than dividing by zero.
            var progress = new Progress<(long done, long total)>(p => Status = $"Sending {what}: {(p.total == 0 ? 100 : p.done * 100 / p.total)}%");
            var ids = await desktop.SendFilesAsync(paths, progress);
            // The loop ends once every id has an answer, or once 60 s go by with no answer at all.
            // Each answer restarts the 60 s, so many files can take longer in total.
            while (!ids.All(results.ContainsKey) && await arrived.WaitAsync(TimeSpan.FromSeconds(60))) { }
            // Ids the desktop never answered count as neither saved nor failed. Only when every id
            // is unanswered does the status say there was no answer.
            var saved = ids.Where(id => results.TryGetValue(id, out var r) && r.saved).Select(id => results[id].text).ToList();
            var failed = ids.Where(id => results.TryGetValue(id, out var r) && !r.saved).Select(id => results[id].text).ToList();
            FilesStatus = failed.Count > 0 ? "Not saved: " + string.Join("; ", failed)
                : saved.Count == 1 ? "Saved there: " + saved[0]
                : saved.Count > 1 ? $"{saved.Count} files saved there, in {Path.GetDirectoryName(saved[0])}"
                : "No answer from the desktop";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException or System.Threading.Channels.ChannelClosedException)
        { FilesStatus = "Not sent: " + e.Message; }
        finally { desktop.FileSaved -= Saved; }
        Status = FilesStatus;
        _log?.Status($"Remote desktop {_tunnel}: {FilesStatus}");
    }

    /// <summary>Shows or hides the monitor button, and says what is being shown in it - over RDP there are none.</summary>
    private void UpdateMonitors()
    {
        if (_client is not DesktopClient desktop) { _monitors.IsVisible = false; return; }
        var monitors = desktop.Monitors;
        _monitors.IsVisible = monitors.Count > 1;
        ToolTip.SetTip(_monitors, $"Which of the server's {monitors.Count} monitors is shown: now {MonitorLabel(desktop.ShownMonitor, monitors)}");
    }

    /// <summary>
    /// Kind 1 is every monitor; kind 2 names one by id. An id no longer in the list, or any other
    /// kind, is labelled as the primary one.
    /// </summary>
    private static string MonitorLabel((byte kind, uint id) shown, IReadOnlyList<RemoteMonitor> monitors) => shown.kind switch
    {
        1 => "all of them",
        2 when monitors.FirstOrDefault(m => m.Id == shown.id) is { } monitor => monitor.Name,
        _ => "the primary one",
    };

    /// <summary>The menu: the server's monitors, which are shown one at a time or all together.</summary>
    private void ShowMonitorMenu()
    {
        if (_client is not DesktopClient desktop) return;
        var menu = new MenuFlyout();
        var shown = desktop.ShownMonitor;
        MenuItem Item(string header, byte kind, uint id)
        {
            var item = new MenuItem
            {
                Header = header,
                Icon = shown == (kind, id) ? new TextBlock { Text = "✓" } : null,
            };
            item.Click += (_, _) => ShowMonitor(kind, id);
            return item;
        }
        menu.Items.Add(Item("All monitors together", 1, 0));
        foreach (var monitor in desktop.Monitors)
            menu.Items.Add(Item($"{monitor.Name}: {monitor.Width} × {monitor.Height}{(monitor.ScalePercent != 100 ? $", {monitor.ScalePercent}%" : string.Empty)}{(monitor.Primary ? " (primary)" : string.Empty)}",
                2, monitor.Id));
        menu.ShowAt(_monitors);
    }

    /// <summary>Chooses which of the server's monitors is shown - kind 2 with one's id, or kind 1 for the desktop they make together.</summary>
    /// <remarks>Remembered, so a reconnection asks for the same one again.</remarks>
    public void ShowMonitor(byte kind, uint id)
    {
        _monitorChoice = (kind, id);
        if (_client is DesktopClient desktop)
        {
            desktop.ShowMonitor(kind, id);
            UpdateMonitors(); // until the server acts on it, this is the only sign the choice took
        }
        View.Focus();
    }

    public IRemoteDesktop? Client => _client;
    public string Status
    {
        get => _status.Text ?? string.Empty;
        private set => _status.Text = value;
    }
    /// <summary>Whether a desktop is open right now.</summary>
    public bool IsLive { get; private set; }

    /// <summary>Asks for a reconnection to be made now, rather than when the count in the warning gets there. Nothing happens while
    /// a desktop is open, a connection is being made, or the window is closing.</summary>
    public void RetryNow()
    {
        // Each of these cases either already has a desktop or will have no use for one.
        if (IsLive || _connecting || _closing.IsCancellationRequested) return;
        _retryTimer.Stop();
        _ = ConnectAsync();
    }

    /// <summary>The wait before the next attempt - 2, 3, 5, 10 and 15 seconds, then 30 each time: a server that went away for a
    /// couple of seconds is back within the first, while one that is staying away is not asked again every second. The count
    /// is shown in the warning.</summary>
    private void ScheduleRetry()
    {
        if (_closing.IsCancellationRequested) return; // the window is shutting - there is nothing to carry on for
        ReadOnlySpan<int> wait = [2, 3, 5, 10, 15, 30];
        // The attempt counts 0, 1, 2 and on, giving waits of 2, 3, 5, 10 and 15 s; from the sixth
        // failure on, every wait is 30 s.
        _retryIn = wait[Math.Min(_attempt, wait.Length - 1)];
        _attempt++;
        // _attempt has already gone up, so after the first failure this shows attempt 2, the one
        // about to be made.
        _notice.Next = $"Trying again in {_retryIn} s (attempt {_attempt + 1})";
        _retryTimer.Stop();
        _retryTimer.Start();
    }

    /// <summary>The whole of it, under a guard in the async body rather than at the call sites: the opening attempt, the retry
    /// timer, and a Retry clicked a moment before the timer - none of them knows what the others have in hand.</summary>
    private async Task ConnectAsync()
    {
        // The flag is set before the first await, so a second call made on the UI thread meanwhile
        // returns here.
        if (_connecting || IsLive || _closing.IsCancellationRequested) return;
        _connecting = true;
        try
        {
            await ConnectOnceAsync();
        }
        finally { _connecting = false; }
    }

    /// <summary>One attempt: a fresh stream, the desktop or RDP connection over it, and everything the window hooks up to it.
    /// A failure is shown in the warning and, unless it was cancelled, tried again after a wait.</summary>
    private async Task ConnectOnceAsync()
    {
        // The title is taken only once, so a reconnection does not add the server's name in front
        // of a title that already has it.
        if (_baseTitle is null)
            _baseTitle = Title;
        Status = "Connecting";
        // A count that had not fired yet is replaced by what is happening now
        if (_notice.IsVisible) _notice.Next = "Connecting...";
        Stream stream;
        try
        {
            stream = await _open!(_closing.Token);
        }
        catch (Exception e)
        {
            Failed(e.Message);
            return;
        }
        IRemoteDesktop client;
        try
        {
            if (_kind == RemoteDesktopKind.Rdp)
                client = await ConnectRdpAsync(stream);
            else
                client = await DesktopClient.ConnectAsync(stream, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            stream.Dispose();
            // A cancelled login, or a window that is closing, is not retried. Only a real failure
            // schedules another attempt.
            Failed(_closing.IsCancellationRequested ? "Closed" : "Cancelled", retry: false);
            return;
        }
        catch (Exception e)
        {
            stream.Dispose();
            Failed(e.Message);
            return;
        }
        // The window closed while the connection was being made: the new client is let go of, and
        // nothing on the window is changed for a desktop nobody will see.
        if (_closing.IsCancellationRequested) { client.Dispose(); return; }
        _client = client;
        IsLive = true;
        // The next failure waits 2 s again.
        _attempt = 0; // one that worked starts the waiting from the shortest again next time
        _retryTimer.Stop();
        _notice.Hide();
        _meter = new DesktopMeter(Environment.TickCount64, client.BytesReceived);
        if (ShowStats) { _statsPanel.IsVisible = true; _statsTimer.Start(); }
        // A size the server cannot give comes back as frames in the size it can: say why. Raised from the connection's
        // read loop, so from off the UI thread. The desktop is then asked for the window's size once it has settled.
        if (client is DesktopClient sized)
        {
            sized.ResizeRefused += status =>
            {
                if (status == 1) Ui.Post(() => Status = $"{sized.Width} x {sized.Height} - this desktop's size is its monitor's (scaled to the window)");
            };
            // Starts the same timer a window resize uses, so the first ask for a size is made
            // after the layout settles.
            Ui.Post(() => _sizeSettled.Start());
        }
        if (client is DesktopClient remote)
        {
            // (0, 0) is the starting value, meaning no choice was made; only a real choice is
            // asked for again after a reconnection.
            if (_monitorChoice is var (kind, id) && (kind != 0 || id != 0)) remote.ShowMonitor(kind, id);
            remote.MonitorsChanged += () => Ui.Post(UpdateMonitors);
            UpdateMonitors(); // what the server said before it was subscribed to
            remote.PhysicalKeys = PhysicalKeys;
            remote.Sound = PlaySound;
            remote.RequestFrameRate(HighFrameRate ? 120 : 60);
        }
        if (IsActive) SendLocalClipboard(); // what is on the clipboard now goes to the new desktop
        // The server's name for the desktop before our own, when there is one
        Title = string.IsNullOrWhiteSpace(client.Name) ? _baseTitle : client.Name + " - " + _baseTitle;
        Status = $"{client.Width} x {client.Height}";
        // Raised off the UI thread, like the other connection events, hence the posts.
        client.Resized += () => Ui.Post(() =>
        {
            Status = $"{client.Width} x {client.Height}";
            UpdateTab();
        });
        client.ClipboardReceived += (remoteClipboard) =>
        {
            // Raised from the receive thread: note what came across and write it to the clipboard on the UI thread,
            // the latest one only when several came at once
            Volatile.Write(ref _remoteClipboard, remoteClipboard);
            Volatile.Write(ref _latestClipboard, remoteClipboard);
            // Many clipboards can arrive before the UI thread runs, and only one post is made for
            // them all. The flag goes to 1 with the first, and ApplyClipboard sets it back to 0
            // before it reads, so one that arrives after that posts again rather than being lost.
            if (Interlocked.Exchange(ref _clipboardPending, 1) == 0) Ui.Post(ApplyClipboard);
        };
        // The richer kind arrives alongside the plain text, and is what the paste should be built from when it came with one
        if (client is DesktopClient formatted)
            formatted.ClipboardContentReceived += (sequence, content) =>
            {
                Volatile.Write(ref _remoteClipboard, content.Text);
                Volatile.Write(ref _latestContent, Tuple.Create(sequence, content));
                if (Interlocked.Exchange(ref _clipboardPending, 1) == 0) Ui.Post(ApplyClipboard);
            };
        // What the desktop says its own cursor is - its shape when it changes, and where it is as it moves
        client.CursorChanged += (cursor) =>
        {
            Volatile.Write(ref _latestCursor, cursor);
            // Positions come far more often than shapes: one post serves any number of them, and
            // it shows whichever cursor was written last.
            if (Interlocked.Exchange(ref _cursorPending, 1) == 0)
                Ui.Post(() => { Interlocked.Exchange(ref _cursorPending, 0); ShowCursor(Volatile.Read(ref _latestCursor)); });
        };
        client.Ended += (why) => Ui.Post(() =>
        {
            if (_client != client) { client.Dispose(); return; } // superseded: a newer connection owns _client - only it may change the window
            IsLive = false;
            _statsTimer.Stop();
            // One last refresh of the numbers panel before the desktop behind it goes away
            if (ShowStats) RefreshStats();
            View.Detach();
            View.ShownCursor = null;
            if (why is not null)
            {
                Status = "Connection lost: " + why;
                _notice.Show("Connection lost", why);
                _log?.Error($"Remote desktop {_tunnel}: connection lost: {why}");
                ScheduleRetry();
            }
            client.Dispose();
        });
        View.Attach(client);
        View.Focus();
        _log?.Status($"Remote desktop {_tunnel} open: {client.Name} {client.Width} x {client.Height}");
        _ = client.RunAsync();
    }

    /// <summary>What the desktop last said its clipboard is: the richer kind when there was one, the plain text otherwise -
    /// written while the window is active or was only just left.</summary>
    private async void ApplyClipboard()
    {
        Interlocked.Exchange(ref _clipboardPending, 0);
        // Written only while the window is active, or within 3000 ms of its losing the focus. A
        // desktop copy that arrives later is not put on this machine's clipboard.
        if (!ShareClipboard || (!IsActive && Environment.TickCount64 - _leftAt > LateClipboardMs) || base.Clipboard is not { } clipboard) return;
        // Taking the content and setting the field to null in one step means each rich clipboard
        // is written once. When there is one, it is used in place of the plain text.
        if (Interlocked.Exchange(ref _latestContent, null) is { Item2: { } content } latest)
        {
            await ApplyContentAsync(clipboard, latest.Item1, content);
            return;
        }
        // The text arrives with \n line ends and is written with this system's own, the reverse of
        // what SendLocalClipboard does.
        if (Volatile.Read(ref _latestClipboard) is { } text) await clipboard.SetTextAsync(text.Replace("\n", Environment.NewLine, StringComparison.Ordinal));
    }

    /// <summary>The desktop's rich clipboard onto this one, in the forms it came in: its words, its HTML and its picture. Of files
    /// only the names come across - the files stay on the desktop - so they are only logged.</summary>
    private async Task ApplyContentAsync(IClipboard clipboard, uint sequence, ClipboardContent content)
    {
        var item = new DataTransferItem();
        if (content.Text is { } text) item.SetText(text.Replace("\n", Environment.NewLine, StringComparison.Ordinal));
        // As bytes on every system: X11 hands out no platform format that was given as a string
        if (content.Html is { } html)
            item.Set(DataFormat.CreateBytesPlatformFormat(HtmlFormat.Identifier), OperatingSystem.IsWindows() ? [.. CfHtml.Encode(html), 0] : Encoding.UTF8.GetBytes(html));
        if (content.Png is { } png)
            try { item.SetBitmap(new Bitmap(new MemoryStream(png))); }
            catch (Exception) { } // a picture this machine cannot read is left out, the rest still goes
        if (content.Files is { Count: > 0 } files)
            _log?.Status($"Remote desktop {_tunnel}: clipboard {sequence} holds {files.Count} file(s) ({string.Join(", ", files.Select(f => f.Name))}); they stay on the desktop");
        if (item.Formats.Count == 0) return;
        var transfer = new DataTransfer();
        transfer.Add(item);
        // Read back when the window is next activated, this is what the desktop has already: it is not sent back
        if (content.Png is null) Volatile.Write(ref _sentSignature, content.Text + "\u0001" + content.Html + "\u0001" + 0 + "\u0001");
        try { await clipboard.SetDataAsync(transfer); }
        catch (Exception e) when (e is InvalidOperationException or COMException) { } // another application holds the clipboard just now
    }

    /// <summary>The clipboard format HTML is carried in on this system: "HTML Format" bytes on Windows, "public.html" on macOS
    /// and "text/html" elsewhere.</summary>
    private static DataFormat HtmlFormat =>
        OperatingSystem.IsWindows() ? DataFormat.CreateBytesPlatformFormat("HTML Format")
        : OperatingSystem.IsMacOS() ? DataFormat.CreateStringPlatformFormat("public.html")
        : DataFormat.CreateStringPlatformFormat("text/html");

    /// <summary>What is on this end's clipboard - its plain words always, and for a belmetro desktop its HTML, its picture and
    /// the files copied - sent when this window comes to the front.</summary>
    private async void SendLocalClipboard()
    {
        if (!ShareClipboard || _client is not { } client || base.Clipboard is not { } clipboard) return;
        string? html = null, text;
        byte[]? picture = null;
        var files = new List<string>();
        try
        {
            text = await clipboard.TryGetTextAsync();
            if (client is DesktopClient)
            {
                // On Windows the HTML is a CF_HTML envelope, decoded here; elsewhere it is the HTML itself
                if (OperatingSystem.IsWindows())
                {
                    var bytes = await clipboard.TryGetValueAsync((DataFormat<byte[]>)HtmlFormat);
                    if (bytes is not null) html = CfHtml.Decode(bytes);
                }
                else html = await clipboard.TryGetValueAsync((DataFormat<string>)HtmlFormat);
                if (await clipboard.TryGetBitmapAsync() is { } bitmap)
                {
                    using var stream = new MemoryStream();
                    bitmap.Save(stream, new PngBitmapEncoderOptions());
                    picture = stream.ToArray();
                }
                // Files copied here, where they are local files
                foreach (var item in await clipboard.TryGetFilesAsync() ?? [])
                    if (item.TryGetLocalPath() is { } path && File.Exists(path)) files.Add(path);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or COMException or ArgumentException) { return; } // another application holds the clipboard just now
        // The desktop gets \n line ends whatever this system uses.
        text = text?.Replace("\r\n", "\n", StringComparison.Ordinal);
        // The limit applies to all the files together. Past 64 MB no files are sent, though the
        // text, HTML and picture still are.
        if (files.Sum(path => new FileInfo(path).Length) > MaxClipboardFiles) files.Clear(); // too much is not carried
        // Nothing is sent for an empty clipboard, for what was sent last, or for the plain text the desktop itself just sent
        var signature = text + "\u0001" + html + "\u0001" + (picture?.Length ?? 0) + "\u0001" + string.Join("|", files);
        if (string.IsNullOrEmpty(text) && html is null && picture is null && files.Count == 0) return;
        // Plain text equal to what the desktop itself last sent is not sent back to it. HTML, a
        // picture or files are still sent.
        if (signature == Volatile.Read(ref _sentSignature) || html is null && picture is null && files.Count == 0 && text == Volatile.Read(ref _remoteClipboard)) return;
        Volatile.Write(ref _sentSignature, signature);
        // Noted as the desktop's own, so the same text coming back from the desktop is not sent
        // again on the next activation.
        Volatile.Write(ref _remoteClipboard, text);
        if (client is DesktopClient desktop) desktop.Clipboard(new(text, html, picture, null), files.Count > 0 ? files : null);
        else if (text is not null) client.Clipboard(text);
    }

    /// <summary>Shows the desktop's cursor on <see cref="DesktopView.ShownCursor"/>: none for no cursor, the native pointer for an
    /// empty shape, and otherwise a cursor built from its pixels with its hot spot.</summary>
    private void ShowCursor(RemoteCursor? cursor)
    {
        // The same object means the same shape, so nothing is rebuilt. _cursorShown makes the very
        // first call go through even when the cursor is null, which _shownCursor also starts as.
        if (_cursorShown && ReferenceEquals(cursor, _shownCursor)) return; // the same shape as before - only its position has changed
        _cursorShown = true;
        _shownCursor = cursor;
        var previous = _cursor;
        if (cursor is null) _cursor = new(StandardCursorType.None);
        else if (cursor.Width == 0 || cursor.Height == 0) _cursor = null; // an empty rectangle: native pointer
        else
        {
            try
            {
                // The source rows are packed at Width * 4 bytes (a 32-pixel cursor is 128 bytes a
                // row), while the bitmap's rows are RowBytes apart, which may be more. That is why
                // the copy goes a row at a time.
                var bitmap = new WriteableBitmap(new(cursor.Width, cursor.Height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                using (var locked = bitmap.Lock())
                    for (var row = 0; row < cursor.Height; row++)
                        System.Runtime.InteropServices.Marshal.Copy(cursor.Pixels, row * cursor.Width * 4, locked.Address + row * locked.RowBytes, cursor.Width * 4);
                // The hot spot is the point of the image that is meant - the corner is only the default
                _cursor = new(bitmap, new(cursor.HotX, cursor.HotY));
            }
            catch (Exception) { _cursor = null; } // a shape this framework will not take as a cursor is the native arrow
        }
        View.ShownCursor = _cursor;
        // The old cursor is disposed only after the view has the new one, so the view never holds
        // a disposed cursor.
        previous?.Dispose(); // a cursor built for a shape that has gone
    }

    /// <summary>RDP: the login is asked for here, then the connection is made with the certificate question to answer.</summary>
    private async Task<IRemoteDesktop> ConnectRdpAsync(Stream stream)
    {
        var who = await Ask("Remote Desktop (RDP)", "User name (DOMAIN\\user, or user@domain):", _user ?? string.Empty);
        // A dismissed prompt counts as cancelled, so no retry is scheduled.
        if (who is null) throw new OperationCanceledException("Cancelled");
        var password = await Ask("Remote Desktop (RDP)", "Password for " + who + ":", string.Empty, secret: true);
        if (password is null) throw new OperationCanceledException("Cancelled");
        var credentials = RdpCredentials.Parse(who, password);
        var client = await RdpClient.ConnectAsync(stream, credentials, _trustKey, ConfirmCertificateAsync,
            null,
            1033,
            LocalMonitors(),
            true,
            _closing.Token, _hostName);
        LastUser = who; // the login that worked, remembered for the session
        return client;
    }

    /// <summary>The screens of this machine, one rectangle each, in the form the protocol describes them in - none when there is
    /// only one.</summary>
    private IReadOnlyList<MonitorDef>? LocalMonitors()
    {
        // With a single screen, null is passed rather than a list of one.
        if (Screens is not { } screens || screens.All.Count <= 1) return null;
        var monitors = new List<MonitorDef>(screens.All.Count);
        foreach (var screen in screens.All)
        {
            var bounds = screen.Bounds;
            // Only the first 16 screens are described.
            if (monitors.Count >= MonitorData.MaxMonitors) break; // a request past the protocol's own limit is one the server will not look at
            // Right and bottom are the left and top plus the size. For example, a 1920 × 1080
            // screen at 0,0 is 0, 0, 1920, 1080.
            monitors.Add(new(bounds.X, bounds.Y, bounds.X + bounds.Width, bounds.Y + bounds.Height, screen.IsPrimary));
        }
        return monitors;
    }

    private static string? _lastUser;

    /// <summary>The login the last RDP desktop that connected was made with (until the client is closed).</summary>
    public static string? LastUser { get => _lastUser; private set => _lastUser = value; }

    /// <summary>Asks for a line of text - on the window's own thread, and the answer back where the awaiter carries on.</summary>
    private Task<string?> Ask(string title, string label, string initial, bool secret = false)
    {
        var answer = new TaskCompletionSource<string?>();
        // The dialog runs on the UI thread, and the connection's own task waits on this task.
        // TrySetResult means a second result would be ignored.
        Ui.Post(async () => answer.TrySetResult(await PromptDialog.AskAsync(this, title, label, initial, null, secret)));
        return answer.Task;
    }

    /// <summary>Asks the question the certificate prompt carries - on the UI thread, and the answer back where the awaiter carries on.</summary>
    private Task<bool> ConfirmCertificateAsync(CertificatePrompt prompt)
    {
        var answer = new TaskCompletionSource<bool>();
        Ui.Post(async () =>
        {
            var changed = prompt.State == TrustState.Changed;
            var message = changed
                ? $"WARNING: the certificate for {prompt.Key} has CHANGED since last time.\n\n" +
                  $"It was:\n{prompt.Remembered}\n\nIt is now:\n{prompt.Fingerprint}\n\n" +
                  "This can mean the server was reinstalled - or that something is listening in. Connect only if you know why it changed."
                : $"The server {prompt.Key} is not one this machine has connected to before.\n\n" +
                  $"SHA-256 fingerprint:\n{prompt.Fingerprint}\n\n" +
                  $"Subject: {prompt.Subject}\nIssuer: {prompt.Issuer}\nExpires: {prompt.NotAfter:yyyy-MM-dd}\n\n" +
                  "Connect, and remember it for next time?";
            if (!prompt.Nla)
                message += "\n\nThis server does not use Network Level Authentication: your password will be sent to it inside TLS, to whoever holds this certificate's key.";
            // Cancel is made the default when the certificate changed or the server lacks NLA:
            // pressing Enter then does not connect.
            answer.TrySetResult(await ConfirmAsync(changed ? "Certificate changed" : "New server certificate", message, changed || !prompt.Nla));
        });
        return answer.Task;
    }

    /// <summary>A question about a certificate: what it is, and the answer. The button to connect is the default only when connecting
    /// is the intended answer (a first sighting, with NLA controlling who logs in) - when the certificate changed, the button being the
    /// default would connect while the user was still deciding, exactly the situation the prompt exists for.</summary>
    private async Task<bool> ConfirmAsync(string title, string message, bool safeDefault)
    {
        var result = new TaskCompletionSource<bool>();
        var dialog = new Window { Title = title, Width = 560, SizeToContent = SizeToContent.Height, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var connect = new Button { Content = "Connect", MinWidth = 90, IsDefault = !safeDefault };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsDefault = safeDefault, IsCancel = true };
        connect.Click += (_, _) => { result.TrySetResult(true); dialog.Close(); };
        cancel.Click += (_, _) => { result.TrySetResult(false); dialog.Close(); };
        // Closing the dialog by its frame answers no. The button handlers set their answer first,
        // so this TrySetResult does nothing after a click.
        dialog.Closed += (_, _) => result.TrySetResult(false);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 14,
            Children =
            {
                new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas, Menlo, monospace") },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { connect, cancel }
                }
            }
        };
        await dialog.ShowDialog(this);
        return await result.Task;
    }

    /// <summary>The connection could not be made: the reason is shown in the warning over the desktop and logged, and another
    /// attempt is scheduled unless <paramref name="retry"/> is false (the window closed, or the login was cancelled).</summary>
    private void Failed(string why, bool retry = true)
    {
        IsLive = false;
        Status = "Not connected: " + why;
        _notice.Show("Not connected", why);
        _log?.Error($"Remote desktop {_tunnel}: {why}");
        if (retry) ScheduleRetry();
    }

    /// <summary>The warning shown over the desktop while there is no connection.</summary>
    internal DesktopNotice Notice => _notice;

    /// <summary>Called when the connection this desktop arrived over dropped: the client is let go of, the last picture stays with
    /// the warning over it, and a fresh connection is asked for after a wait.</summary>
    public void ConnectionLost()
    {
        Ui.Post(() =>
        {
            var dropped = _client;      // _client is cleared before anything else, so a newer connection is not the one disposed
            _client = null;
            dropped?.Dispose();
            View.Detach();
            IsLive = false;
            _statsTimer.Stop();
            Status = "Connection lost";
            _notice.Show("Connection lost", "The connection to the server was lost. The client is reconnecting, and this desktop comes back when it has.");
            ScheduleRetry();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelling also makes a connection still in progress dispose its client rather than show
        // it.
        _closing.Cancel(); // before the client goes: the read loop noticing it has been disposed is not a failure
        _client?.Dispose();
        View.Dispose();
        base.OnClosed(e);
    }

    public void Dispose()
    {
        _client?.Dispose();
        View.Dispose();
        _closing.Dispose();
    }
}

/// <summary>What a <see cref="RemoteDesktopWindow"/> speaks: belmetro's own desktop protocol, or RDP.</summary>
public enum RemoteDesktopKind { Desktop, Rdp }
