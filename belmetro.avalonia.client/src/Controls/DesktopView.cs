/*
 * Shows a remote desktop's frame buffer in an Avalonia control and forwards local mouse, wheel,
 * keyboard, text and file-drop input to an IRemoteDesktop client. Client Updated and Resized
 * events record dirty rectangles under a lock and coalesce into one posted Draw, which invalidates
 * layout and visuals. At render time a custom Skia draw operation copies only the dirty rows from
 * the client's pixels into a pinned buffer, wraps it as an SKImage and scales it into the placed
 * rectangle. Input positions are mapped back through the same placement. With a DesktopClient that
 * supports relative movement, the control can hold the pointer, hide it, warp it back to centre
 * and draw the remote pointer shape itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using belmetro.avalonia.common.Threading;
using belmetro.client.Desktop;
using belmetro.client.RemoteDesktop;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Platform.Storage;

namespace belmetro.avalonia.client.Controls;

public sealed class DesktopView : Control, IDisposable
{
    private IRemoteDesktop? _client;
    /// <summary>
    /// Set to 1 while a Draw is posted but not yet run, so bursts of updates post only one Draw.
    /// </summary>
    private int _drawPending;
    /// <summary>
    /// Maps each held physical key to the exact RemoteKey sent on press, so the release sends the
    /// same key even if modifiers or layout changed meanwhile.
    /// </summary>
    private readonly Dictionary<PhysicalKey, RemoteKey> _down = new ();
    private bool _fit = true;
    private readonly Action _draw;
    private int _viewWidth, _viewHeight;

    private const int MaxDirty = 32;

    private readonly object _dirtyLock = new();
    /// <summary>
    /// Dirty rectangles are double-buffered: OnUpdated appends to _dirty while RefreshImage swaps
    /// it with _taken and copies from _taken outside the lock.
    /// </summary>
    private List<PixelRect> _dirty = new();
    private List<PixelRect> _taken = new();
    private bool _allDirty = true;

    /// <summary>
    /// Does nothing on release because _frame is owned and kept alive by the view, not by Skia.
    /// </summary>
    private static readonly SKImageRasterReleaseDelegate ReleaseFrame = static (_, _) => { };

    private readonly object _renderLock = new();
    private byte[] _frame = Array.Empty<byte>();
    private int _frameWidth, _frameHeight;
    private SKImage? _image;
    private bool _disposed;

    private Cursor? _shownCursor;
    private RemoteCursor? _heldShape;
    private SKImage? _heldImage;

    /// <summary>
    /// Draws the frame on the render thread through Skia. Equals always returns false so the scene
    /// never treats two draws as the same and skips one. HitTest returns false so the operation
    /// takes no pointer input. If no Skia lease is available, nothing beyond the black background
    /// is drawn.
    /// </summary>
    private sealed class ScreenDraw : ICustomDrawOperation
    {
        private readonly DesktopView _view;
        private readonly double _scaling;

        public ScreenDraw(DesktopView view, Rect target, double scaling)
        {
            _view = view;
            Bounds = target;
            _scaling = scaling;
        }

        public Rect Bounds { get; }

        public bool HitTest(Point p) => false;
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose() { }

        public void Render(ImmediateDrawingContext context)
        {
            var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (lease is null)
            {
                return;
            }

            using var l = lease.Lease();
            var canvas = l.SkCanvas;
            lock (_view._renderLock)
            {
                // Holding _renderLock keeps Dispose from freeing the image while it is being drawn
                // here.
                var image = _view.RefreshImage();
                if (image is null)
                {
                    return;
                }

                var rect = new SKRect(
                    (float) Bounds.X,
                    (float) Bounds.Y,
                    (float) Bounds.Right,
                    (float) Bounds.Bottom);
                // Crisp 1:1 onscreen; fit down through the quality sampler.
                var oneToOne = Math.Abs(rect.Width * _scaling - image.Width) < 0.5
                          && Math.Abs(rect.Height * _scaling - image.Height) < 0.5;
                // Nearest sampling is used only when the target rectangle in device pixels matches
                // the image within half a pixel. For example, at scaling 1.5 a 1280 DIP wide
                // rectangle is 1920 device pixels, which matches a 1920 pixel image.
                var mode = oneToOne ? SKFilterMode.Nearest : SKFilterMode.Linear;
                var sampling = new SKSamplingOptions(mode, SKMipmapMode.None);
                canvas.DrawImage(image, rect, sampling, null);
                _view.DrawHeldPointer(canvas, rect, image.Width, image.Height);
            }
        }
    }

    /// <summary>
    /// Brings the cached image up to date with the client's pixels and returns it, or the previous
    /// image when nothing changed or the client's size or pixels are unusable. The caller must hold
    /// _renderLock.
    /// </summary>
    private SKImage? RefreshImage()
    {
        if (_disposed)
        {
            return null;
        }
        var client = _client;
        if (client is null)
        {
            return _image;
        }

        bool full;
        lock (_dirtyLock)
        {
            full = _allDirty;
            _allDirty = false;
            (_taken, _dirty) = (_dirty, _taken);
        }

        if (!full && _taken.Count == 0 && _image is not null)
        {
            return _image;
        }

        lock (client.FrameLock)
        {
            var width = client.Width;
            var height = client.Height;
            var source = client.Pixels;
            // A buffer shorter than width*height*4 BGRA bytes is treated as not ready; pending
            // rectangles are dropped and the old image is kept.
            if (width <= 0 || height <= 0 || source.Length < width * height * 4)
            {
                _taken.Clear();
                return _image;
            }
            if (width != _frameWidth || height != _frameHeight)
            {
                // The buffer is pinned so its address, passed to Skia below, stays fixed. A size
                // change forces a full copy because the old contents no longer line up.
                _frame = GC.AllocateArray<byte>(width * height * 4, pinned: true);
                _frameWidth = width;
                _frameHeight = height;
                full = true;
            }

            var stride = width * 4;
            if (full)
            {
                source.AsSpan(0, height * stride).CopyTo(_frame);
            }
            else
            {
                foreach (var rect in _taken)
                {
                    // Rectangles are clamped to the frame, so a partly off-screen update copies
                    // only its visible part. For example, x=1900 with width 100 on a 1920 wide
                    // frame copies columns 1900 to 1919.
                    var x0 = Math.Clamp(rect.X, 0, width);
                    var y0 = Math.Clamp(rect.Y, 0, height);
                    var x1 = Math.Clamp(rect.X + rect.Width, 0, width);
                    var y1 = Math.Clamp(rect.Y + rect.Height, 0, height);
                    var span = (x1 - x0) * 4;
                    if (span <= 0)
                    {
                        continue;
                    }

                    for (var y = y0; y < y1; y++)
                    {
                        source.AsSpan(y * stride + x0 * 4, span)
                            .CopyTo(_frame.AsSpan(y * stride + x0 * 4));
                    }
                }
            }
        }

        _taken.Clear();
        var info = new SKImageInfo(_frameWidth, _frameHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var pinned = _frame;
        using var pixmap = new SKPixmap(info, Marshal.UnsafeAddrOfPinnedArrayElement(pinned, 0), _frameWidth * 4);
        // The image wraps the pinned buffer instead of copying it. The previous image is disposed
        // only after a new one exists, so a failed wrap keeps the last good image.
        var fresh = SKImage.FromPixels(pixmap, ReleaseFrame, pinned);
        if (fresh is not null)
        {
            _image?.Dispose();
            _image = fresh;
        }
        return _image;
    }

    /// <summary>
    /// Switching between fitting to the control and native pixel size changes both the measured
    /// size and the placement, so layout and visuals are both invalidated.
    /// </summary>
    public bool Fit
    {
        get => _fit;
        set
        {
            _fit = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Counts Draw calls that passed the empty-client check and invalidated the visual.
    /// </summary>
    public int Draws { get; private set; }

    public DesktopView()
    {
        Focusable = true;
        ClipToBounds = true;
        _draw = Draw;
        AllowFiles();
    }

    public event Action<IReadOnlyList<string>>? FilesDropped;

    private void AllowFiles()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copying is offered only when the client is a DesktopClient that accepts files and
            // the drag carries file data.
            e.DragEffects = _client is DesktopClient { TakesFiles: true }
                && e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var paths = new List<string>();
            // Only existing local files are kept, and FilesDropped is raised only when at least
            // one remains.
            foreach (var item in e.DataTransfer?.TryGetFiles() ?? Array.Empty<IStorageItem>())
            {
                var path = item.TryGetLocalPath();
                if (path is not null && File.Exists(path))
                {
                    paths.Add(path);
                }
            }
            if (paths.Count > 0)
            {
                FilesDropped?.Invoke(paths);
            }
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public void Attach(IRemoteDesktop client)
    {
        // Detaching first releases keys held on any previous client and removes its handlers, so
        // one view never listens to two clients.
        Detach();
        _client = client;
        MarkAllDirty();
        client.Updated += OnUpdated;
        client.Resized += OnResized;
        if (client is DesktopClient pointer)
        {
            pointer.CursorMoved += OnCursorMoved;
        }
        if (IsFocused)
        {
            SyncLocks();
        }
        Draw();
    }

    public void Detach()
    {
        // Keys are released before _client is cleared because ReleaseKeys sends the key-up events
        // through the client.
        ReleaseKeys();
        if (_client is not null)
        {
            _client.Updated -= OnUpdated;
            _client.Resized -= OnResized;
        if (_client is DesktopClient pointer)
        {
            pointer.CursorMoved -= OnCursorMoved;
        }
        }
        _client = null;
    }

    /// <summary>
    /// The remote pointer is drawn by this view only while holding, so a repaint is needed only
    /// then. Post moves the invalidation onto the UI thread.
    /// </summary>
    private void OnCursorMoved(int x, int y)
    {
        if (_holding)
        {
            Dispatcher.UIThread.Post(InvalidateVisual);
        }
    }

    /// <summary>
    /// While the pointer is held, the hidden cursor stays in place; StopHolding later restores the
    /// stored value.
    /// </summary>
    public Cursor? ShownCursor
    {
        get => _shownCursor;
        set
        {
            _shownCursor = value;
            if (!_holding)
            {
                Cursor = value;
            }
        }
    }

    /// <summary>
    /// Once 32 rectangles are queued, the list is cleared and a full copy is done instead. While a
    /// full copy is pending, further rectangles are not recorded.
    /// </summary>
    private void OnUpdated(int x, int y, int width, int height)
    {
        lock (_dirtyLock)
        {
            if (!_allDirty)
            {
                if (_dirty.Count >= MaxDirty)
                {
                    _allDirty = true;
                    _dirty.Clear();
                }
                else
                {
                    _dirty.Add(new PixelRect(x, y, width, height));
                }
            }
        }
        DrawSoon();
    }

    private void OnResized()
    {
        MarkAllDirty();
        DrawSoon();
    }

    private void MarkAllDirty()
    {
        lock (_dirtyLock)
        {
            _allDirty = true;
            _dirty.Clear();
        }
    }

    public void Dispose()
    {
        Detach();
        lock (_renderLock)
        {
            _disposed = true;
            _image?.Dispose();
            _image = null;
            _frame = Array.Empty<byte>();
            _frameWidth = _frameHeight = 0;
        }
    }

    /// <summary>
    /// The exchange returns the old flag, so only the first caller after a Draw posts again.
    /// </summary>
    private void DrawSoon()
    {
        if (Interlocked.Exchange(ref _drawPending, 1) == 0)
        {
            Ui.Post(_draw);
        }
    }

    private void Draw()
    {
        // The flag is cleared first, so an update that arrives while this Draw runs posts another
        // one.
        Interlocked.Exchange(ref _drawPending, 0);
        var client = _client;
        if (client is null || client.Width == 0)
        {
            return;
        }

        // A change in remote size changes the natural size, so layout must be measured again.
        if (client.Width != _viewWidth || client.Height != _viewHeight)
        {
            _viewWidth = client.Width;
            _viewHeight = client.Height;
            InvalidateMeasure();
        }

        Draws++;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_viewWidth == 0)
        {
            return default;
        }

        // Natural size is remote pixels in DIPs. For example, 1920x1080 at scaling 1.5 gives
        // 1280x720.
        var scaling = Scaling;
        var natural = new Size(_viewWidth / scaling, _viewHeight / scaling);
        if (!_fit || double.IsInfinity(availableSize.Width) || double.IsInfinity(availableSize.Height))
        {
            return natural;
        }
        return availableSize;
    }

    /// <summary>
    /// Uses the top level's render scaling when it is positive, otherwise 1.
    /// </summary>
    private double Scaling => TopLevel.GetTopLevel(this)?.RenderScaling is > 0 and var s ? s : 1;

    private (Rect Rect, double Factor) Placement()
        => Place(Bounds.Size, _viewWidth, _viewHeight, _fit, Scaling);

    /// <summary>
    /// Returns the rectangle the frame fills and the DIPs per remote pixel. For example, bounds
    /// 800x600 with a 1920x1080 frame and fit give factor min(0.4167, 0.5556)=0.4167, size 800x450
    /// and offset (0, 75). Without fit, the factor is 1/scaling, so one remote pixel maps to one
    /// device pixel.
    /// </summary>
    public static (Rect Rect, double Factor) Place(Size bounds, int width, int height, bool fit, double scaling)
    {
        if (width == 0 || height == 0)
        {
            return (default, 1);
        }

        double w = width;
        double h = height;
        var factor = fit ? Math.Min(bounds.Width / w, bounds.Height / h) : 1 / scaling;
        // Zero-sized or unmeasured bounds give a factor of 0, NaN or infinity; in those cases the
        // native-size factor is used instead.
        if (factor is <= 0 or double.NaN or double.PositiveInfinity)
        {
            factor = 1 / scaling;
        }
        // Offsets are kept at zero or more, so a frame larger than the control is anchored
        // top-left and cropped by ClipToBounds instead of being centred off-screen.
        var x = Math.Max(0, (bounds.Width - w * factor) / 2);
        var y = Math.Max(0, (bounds.Height - h * factor) / 2);
        return (new Rect(x, y, w * factor, h * factor), factor);
    }

    public override void Render(DrawingContext context)
    {
        // The black fill shows as letterbox bars around a fitted frame and as the whole view
        // before the first frame.
        context.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        if (_viewWidth == 0)
        {
            return;
        }

        var (place, _) = Placement();
        context.Custom(new ScreenDraw(this, place, Scaling));
    }

    /// <summary>
    /// Inverts Place for a control-space point. With the 800x600 example, (400, 300) maps to (960,
    /// 540). Points in the letterbox are clamped to the nearest edge pixel.
    /// </summary>
    public PixelPoint ToRemote(Point point)
    {
        var (place, factor) = Placement();
        var x = (int) ((point.X - place.X) / factor);
        var y = (int) ((point.Y - place.Y) / factor);
        return new PixelPoint(
            Math.Clamp(x, 0, Math.Max(0, _viewWidth - 1)),
            Math.Clamp(y, 0, Math.Max(0, _viewHeight - 1)));
    }

    /// <summary>
    /// While holding, the local cursor is hidden, so the remote pointer shape is drawn over the
    /// frame at the remote position minus its hotspot, scaled like the frame. For example, position
    /// 100, hotspot 4 and scale 0.5 place it at x=48.
    /// </summary>
    private void DrawHeldPointer(SKCanvas canvas, SKRect dest, int width, int height)
    {
        if (!_holding || _client is not DesktopClient client)
        {
            return;
        }

        var (shape, hotX, hotY, visible) = client.RemotePointer;
        if (shape is null || !visible || shape.Width == 0 || shape.Height == 0 || width == 0 || height == 0)
        {
            return;
        }

        // The SKImage is rebuilt only when the client hands over a different shape object, not on
        // every frame.
        if (!ReferenceEquals(shape, _heldShape))
        {
            _heldImage?.Dispose();
            _heldImage = SKImage.FromPixelCopy(
                new SKImageInfo(shape.Width, shape.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
                shape.Pixels, shape.Width * 4);
            _heldShape = shape;
        }
        if (_heldImage is null)
        {
            return;
        }

        var scaleX = dest.Width / width;
        var scaleY = dest.Height / height;
        var x = dest.Left + (hotX - shape.HotX) * scaleX;
        var y = dest.Top + (hotY - shape.HotY) * scaleY;
        canvas.DrawImage(_heldImage,
            new SKRect(x, y, x + shape.Width * scaleX, y + shape.Height * scaleY));
    }

    /// <summary>
    /// Combines pressed buttons into one mask. For example, left and right pressed give 1|4=5.
    /// </summary>
    private static int Buttons(PointerPointProperties p) =>
        (p.IsLeftButtonPressed ? 1 : 0) |
        (p.IsMiddleButtonPressed ? 2 : 0) |
        (p.IsRightButtonPressed ? 4 : 0) |
        (p.IsXButton1Pressed ? 128 : 0) |
        (p.IsXButton2Pressed ? 256 : 0);

    private void SendPointer(PointerEventArgs e)
    {
        if (_client is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        // While holding, movement is sent as offsets from the centre instead of as absolute
        // positions.
        if (_holding && _client is DesktopClient pointer)
        {
            SendRelative(pointer, point);
            return;
        }

        var remote = ToRemote(point.Position);
        _client.Pointer(remote.X, remote.Y, Buttons(point.Properties));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        SendPointer(e);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        e.Pointer.Capture(this);
        // The first press with RelativeMouse on tries to hold the pointer. If that succeeds, a
        // zero move carrying the buttons delivers the press itself. If holding is not possible,
        // the press is sent as an absolute pointer event.
        if (RelativeMouse && !_holding)
        {
            StartHolding(e.Pointer);
            if (_holding && _client is DesktopClient held)
            {
                _heldButtons = Buttons(e.GetCurrentPoint(this).Properties);
                held.PointerRelative(0, 0, _heldButtons);
                e.Handled = true;
                return;
            }
        }
        SendPointer(e);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        SendPointer(e);
        // Capture is kept while any button is down or the pointer is held. A held pointer keeps
        // capture until StopHolding releases it.
        if (Buttons(e.GetCurrentPoint(this).Properties) == 0 && !_holding)
        {
            e.Pointer.Capture(null);
        }
        e.Handled = true;
    }

    private double _notchesY;
    private double _scrollRestX, _scrollRestY;

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_client is null || (e.Delta.X == 0 && e.Delta.Y == 0))
        {
            return;
        }

        // Deltas are scaled by 120 and truncated, and the fraction is carried over, so small
        // trackpad steps add up. For example, Delta.Y 0.01 gives -1.2, which sends -1 and keeps
        // -0.2. The sign is inverted before sending.
        if (_client is DesktopClient pointer)
        {
            _scrollRestX += -e.Delta.X * 120;
            _scrollRestY += -e.Delta.Y * 120;
            var dx = (int) Math.Truncate(_scrollRestX);
            var dy = (int) Math.Truncate(_scrollRestY);
            _scrollRestX -= dx;
            _scrollRestY -= dy;
            if (dx != 0 || dy != 0)
            {
                pointer.Scroll(dx, dy);
            }
        }
        else
        {
            // Other clients get whole wheel notches only. Fractions add up in _notchesY, and each
            // whole unit sends one up or down step at the pointer position.
            var where = ToRemote(e.GetPosition(this));
            _notchesY += e.Delta.Y;
            while (Math.Abs(_notchesY) >= 1)
            {
                _client.Wheel(where.X, where.Y, _notchesY > 0);
                _notchesY -= Math.Sign(_notchesY);
            }
        }
        e.Handled = true;
    }

    public bool RelativeMouse { get; set; }

    public bool HoldsPointer => _holding;

    public event Action<bool>? HoldingChanged;

    private void StartHolding(IPointer pointer)
    {
        // Holding needs a DesktopClient that moves relatively and platform support for warping the
        // pointer. Otherwise _holding stays false.
        if (_client is not DesktopClient client || !client.MovesRelative || !PointerWarp.Supported)
        {
            return;
        }

        _holding = true;
        _heldBy = pointer;
        base.Cursor = new Cursor(StandardCursorType.None);
        Recentre();
        HoldingChanged?.Invoke(true);
    }

    public void StopHolding()
    {
        if (!_holding)
        {
            return;
        }

        _holding = false;
        base.Cursor = _shownCursor;
        InvalidateVisual();
        _heldBy?.Capture(null);
        _heldBy = null;
        HoldingChanged?.Invoke(false);
    }

    private Point Middle => new(Bounds.Width / 2, Bounds.Height / 2);

    /// <summary>
    /// Moves the system pointer back to the control's centre so the next move event measures a
    /// fresh offset from it.
    /// </summary>
    private void Recentre()
    {
        var screen = this.PointToScreen(Middle);
        PointerWarp.To(screen.X, screen.Y, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
    }

    private void SendRelative(DesktopClient client, PointerPoint point)
    {
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Offsets are converted to device pixels. For example, at scale 1.5 a pointer at x=410
        // with the centre at 400 gives dx=15.
        var dx = (int) Math.Round((point.Position.X - Middle.X) * scale);
        var dy = (int) Math.Round((point.Position.Y - Middle.Y) * scale);
        var buttons = Buttons(point.Properties);
        if (dx == 0 && dy == 0 && buttons == _heldButtons)
        {
            return;
        }

        _heldButtons = buttons;
        client.PointerRelative(dx, dy, buttons);
        // The pointer is warped back only after real movement, so a button-only change does not
        // trigger a warp.
        if (dx != 0 || dy != 0)
        {
            Recentre();
        }
    }

    private int _heldButtons;
    private bool _holding;
    private IPointer? _heldBy;
    private bool _keySinceText;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_client is null)
        {
            return;
        }

        // Pressing a Ctrl or Alt key while both modifiers are down releases a held pointer. The
        // key is still sent on to the remote.
        if (_holding && e.KeyModifiers.HasFlag(KeyModifiers.Control | KeyModifiers.Alt)
            && e.Key is >= Key.LeftCtrl and <= Key.RightAlt)
        {
            StopHolding();
        }

        // Keys consumed by the input method are swallowed; their result arrives through
        // OnTextInput.
        if (e.Key == Key.ImeProcessed)
        {
            e.Handled = true;
            return;
        }

        var key = ToRemoteKey(e);
        if (key.KeySym == 0 && key.Scancode == 0)
        {
            e.Handled = true;
            return;
        }

        // An auto-repeat that now resolves to a different key releases the previously sent key
        // first, so no stale key stays down on the remote.
        if (_down.TryGetValue(e.PhysicalKey, out var previous) && !previous.Equals(key))
        {
            _client.Key(previous, false);
        }

        _down[e.PhysicalKey] = key;
        _client.Key(key, true);
        // A printable key symbol means the key press already carried the character, so the
        // matching text input event is not sent again.
        if (!string.IsNullOrEmpty(e.KeySymbol))
        {
            var cp = char.ConvertToUtf32(e.KeySymbol, 0);
            if (cp >= 0x20 && cp != 0x7F)
            {
                _keySinceText = true;
            }
        }
        e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        // Text is sent only when no printable key preceded it, as with input-method composition.
        // The flag is cleared either way.
        if (!_keySinceText && !string.IsNullOrEmpty(e.Text) && _client is DesktopClient text)
        {
            text.Text(e.Text);
        }
        _keySinceText = false;
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (_client is not null && _down.Remove(e.PhysicalKey, out var key))
        {
            _client.Key(key, false);
        }
        _keySinceText = false;
        e.Handled = true;
    }

    private static RemoteKey ToRemoteKey(KeyEventArgs e)
    {
        var sym = KeySym(e) ?? 0U;
        var (scancode, extended) = Scancodes.Of(e.PhysicalKey);
        return new RemoteKey(sym, scancode, extended, IsAltGraph(e));
    }

    /// <summary>
    /// Ctrl+Alt that still produced a printable, non-special symbol is treated as AltGr, so the
    /// remote can type the character instead of a shortcut.
    /// </summary>
    internal static bool IsAltGraph(KeyEventArgs e) =>
        e.KeyModifiers.HasFlag(KeyModifiers.Control | KeyModifiers.Alt)
        && !string.IsNullOrEmpty(e.KeySymbol)
        && Special(e.Key) is null
        && char.ConvertToUtf32(e.KeySymbol, 0) is >= 0x20 and not 0x7F;

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        SyncLocks();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        ReleaseKeys();
        StopHolding();
    }

    private void SyncLocks()
    {
        // Lock states are read through Console only on Windows; elsewhere nothing is synced. The
        // third state is always sent as false.
        if (_client is null || !OperatingSystem.IsWindows())
        {
            return;
        }

        _client.SyncLocks(Console.CapsLock, Console.NumberLock, false);
    }

    private void ReleaseKeys()
    {
        if (_client is not null)
        {
            foreach (var key in _down.Values)
            {
                _client.Key(key, false);
            }
        }
        _down.Clear();
    }

    public void SendCtrlAltDel()
    {
        if (_client is null)
        {
            return;
        }

        // Builds a key from a fixed keysym and the scancode of a physical key, never flagged as
        // AltGr.
        static RemoteKey Remote(uint keysym, PhysicalKey key)
        {
            var (scancode, extended) = Scancodes.Of(key);
            return new RemoteKey(keysym, scancode, extended, false);
        }

        var ctrl = Remote(0xFFE3, PhysicalKey.ControlLeft);
        var alt = Remote(0xFFE9, PhysicalKey.AltLeft);
        var del = Remote(0xFFFF, PhysicalKey.Delete);
        // Keys are pressed in order and released in reverse, like a hand-typed chord.
        _client.Key(ctrl, true);
        _client.Key(alt, true);
        _client.Key(del, true);
        _client.Key(del, false);
        _client.Key(alt, false);
        _client.Key(ctrl, false);
    }

    /// <summary>
    /// Non-character keys use the fixed table first. Printable symbols map by codepoint. Without a
    /// symbol, letters, digits and space are rebuilt from the key code; for example, Key.C with
    /// Shift gives 'A'+2='C'. Anything else returns null, which becomes keysym 0.
    /// </summary>
    public static uint? KeySym(KeyEventArgs e)
    {
        if (Special(e.Key) is { } special)
        {
            return special;
        }

        var symbol = e.KeySymbol;
        if (!string.IsNullOrEmpty(symbol))
        {
            var codepoint = char.ConvertToUtf32(symbol, 0);
            if (codepoint >= 0x20 && codepoint != 0x7F)
            {
                return belmetro.client.Desktop.KeySyms.ForChar(codepoint);
            }
        }

        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (e.Key is >= Key.A and <= Key.Z)
        {
            return belmetro.client.Desktop.KeySyms.ForChar((shift ? 'A' : 'a') + (e.Key - Key.A));
        }
        if (e.Key is >= Key.D0 and <= Key.D9)
        {
            return belmetro.client.Desktop.KeySyms.ForChar('0' + (e.Key - Key.D0));
        }
        if (e.Key == Key.Space)
        {
            return belmetro.client.Desktop.KeySyms.ForChar(' ');
        }
        return null;
    }

    /// <summary>
    /// Keys without a printable character map to fixed keysyms. The function keys are consecutive,
    /// so F1 through F24 are computed from an offset.
    /// </summary>
    private static uint? Special(Key key) => key switch
    {
        >= Key.F1 and <= Key.F24 => (uint) (0xFFBE + (key - Key.F1)),
        Key.Back => 0xFF08,
        Key.Tab => 0xFF09,
        Key.Return => 0xFF0D,
        Key.Escape => 0xFF1B,
        Key.Up => 0xFF52,
        Key.Down => 0xFF54,
        Key.Left => 0xFF51,
        Key.Right => 0xFF53,
        Key.Home => 0xFF50,
        Key.End => 0xFF57,
        Key.PageUp => 0xFF55,
        Key.PageDown => 0xFF56,
        Key.Insert => 0xFF63,
        Key.Delete => 0xFFFF,
        Key.LeftShift => 0xFFE1,
        Key.RightShift => 0xFFE2,
        Key.LeftCtrl => 0xFFE3,
        Key.RightCtrl => 0xFFE4,
        Key.LeftAlt => 0xFFE9,
        Key.RightAlt => 0xFFEA,
        Key.CapsLock => 0xFFE5,
        Key.NumLock => 0xFF7F,
        Key.Scroll => 0xFF14,
        Key.PrintScreen => 0xFF61,
        Key.Pause => 0xFF13,
        Key.LWin => 0xFFEB,
        Key.RWin => 0xFFEC,
        Key.Apps => 0xFF67,
        _ => null,
    };
}
