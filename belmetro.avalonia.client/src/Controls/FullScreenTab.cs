using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The floating strip shown over a full-screen desktop session: a tab you drag by its handle, that
/// fades to 35% when the pointer has left it for a while.
/// </summary>
internal sealed class FullScreenTab : Border
{
    /// <summary>
    /// Opacity after the fade timer fires while not hovered or dragged.
    /// </summary>
    private const double Faded = 0.35;
    private readonly TextBlock _title;
    private readonly DispatcherTimer _fade;
    private Point? _grabbed;

    public string Title { get => _title.Text ?? string.Empty; set => _title.Text = value; }

    /// <summary>The handle, the title, then <paramref name="items"/> (the desktop's toggles and buttons) in a row.</summary>
    public FullScreenTab(params Control[] items)
    {
        _title = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(4, 0, 10, 0), Foreground = Brushes.White };
        _fade = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _fade.Tick += OnTimeout;
        var grip = new ContentControl { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeAll), Padding = new Thickness(4, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Content = DesktopIcons.Make(DesktopIcons.Grip) };
        ToolTip.SetTip(grip, "Drag to move the tab");
        // The offset within the tab where it was taken, so it moves with the pointer rather than jumping to it
        grip.PointerPressed += (_, e) => { _grabbed = e.GetPosition(this); e.Pointer.Capture(this); e.Handled = true; };
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { grip, _title } };
        foreach (var item in items) row.Children.Add(item);
        // Dark, as the strip is, so the buttons' icons show against it
        Child = new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Dark, Child = row };
        Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x1E, 0x22, 0x29));
        CornerRadius = new CornerRadius(0, 0, 8, 8);
        Padding = new Thickness(6, 3);
        PointerMoved += OnMove;
        PointerReleased += OnRelease;
        PointerEntered += OnEnter;
        PointerExited += OnLeave;
    }

    /// <summary>Show up centered at the top and start the fade timer (unless hovered or dragged).</summary>
    public void Show(Canvas canvas)
    {
        IsVisible = true;
        Opacity = 1;
        // Centre it once real sizes are known — Bounds don't exist before the first layout pass.
        Dispatcher.UIThread.Post(() =>
        {
            Measure(Avalonia.Size.Infinity);
            MoveTo((canvas.Bounds.Width - DesiredSize.Width) / 2, 0);
            _fade.Start();
        }, DispatcherPriority.Loaded);
    }

    public void MoveTo(double x, double y)
    {
        if (Parent is not Canvas p) return;
        Canvas.SetLeft(this, Math.Clamp(x, 0, Math.Max(0, p.Bounds.Width - Bounds.Width)));
        Canvas.SetTop(this, Math.Clamp(y, 0, Math.Max(0, p.Bounds.Height - Bounds.Height)));
    }

    private void OnMove(object? _, PointerEventArgs e)
    {
        // Ignores moves unless a grab offset is held and the tab is on a Canvas.
        if (_grabbed is not { } grab || Parent is not Canvas p) return;
        Point at = e.GetPosition(p);
        // Subtracts the grab offset so the point under the pointer stays fixed as the tab moves.
        MoveTo(at.X - grab.X, at.Y - grab.Y);   // follow the handle, not the whole tab
    }

    private void OnRelease(object? _, PointerReleasedEventArgs e)
    {
        _grabbed = null;
        // Releases pointer capture so later events go back to whatever is under the pointer.
        e.Pointer.Capture(null);
    }

    private void OnEnter(object? _, PointerEventArgs __)
    {
        _fade.Stop(); Opacity = 1;
    }

    private void OnLeave(object? _, PointerEventArgs __) => _fade.Start();

    private void OnTimeout(object? _, EventArgs __)
    {
        _fade.Stop();
        // A drag in progress keeps the tab fully opaque even after the timer fires.
        if (_grabbed is null) Opacity = Faded;
    }

};
