/*
 * Builds the toolbar's icon controls from path strings drawn on a 24-unit square. Make parses one
 * string into a stroked Path on a fixed 24x24 Canvas and wraps it in a Viewbox, so any requested
 * size scales the whole grid. Button and Toggle put such an icon in a padded button with a
 * tooltip, and Toggle swaps icon and tooltip whenever its checked state changes. Separator
 * supplies a thin translucent bar to place between groups. The string constants are the path data
 * handed to these methods.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// Vector icons for the remote-desktop toolbar: simple Lucide-style line glyphs (24x24 design grid),
/// each a `Path` with the toolbar foreground stroke, scaled by a `Viewbox`.
/// </summary>
internal static class DesktopIcons
{
    // Path data (24x24 grid).
    public const string Fit = "M3,5 H21 V19 H3 Z M7,9 V7.5 H8.5 M17,9 V7.5 H15.5 M7,15 V16.5 H8.5 M17,15 V16.5 H15.5";
    public const string Resize = "M3,4 H21 V16 H3 Z M9,20 H15 M12,16 V20 M7,10 H17 M7,10 L9,8 M7,10 L9,12 M17,10 L15,8 M17,10 L15,12";
    public const string FullScreen = "M4,9 V4 H9 M15,4 H20 V9 M20,15 V20 H15 M9,20 H4 V15";
    public const string ExitFullScreen = "M9,4 V9 H4 M20,9 H15 V4 M15,20 V15 H20 M4,15 H9 V20";
    public const string Keyboard = "M2.5,7 H21.5 V17 H2.5 Z M6,10.5 H6.5 M9.5,10.5 H10 M13,10.5 H13.5 M16.5,10.5 H17 M7.5,14 H16.5";
    public const string Clipboard = "M9,3.5 H15 V6.5 H9 Z M9,5 H5.5 V21 H18.5 V5 H15 M9,11 H15 M9,15 H13";
    /// <summary>
    /// ClipboardOff is the Clipboard data with one diagonal segment added across the whole grid, so
    /// the two icons line up when a toggle swaps between them.
    /// </summary>
    public const string ClipboardOff = "M9,3.5 H15 V6.5 H9 Z M9,5 H5.5 V21 H18.5 V5 H15 M9,11 H15 M9,15 H13 M3,3 L21,21";
    public const string Sound = "M4,9.5 H7.5 L12,5.5 V18.5 L7.5,14.5 H4 Z M15.5,9 A4,4 0 0 1 15.5,15 M18,6.5 A7.5,7.5 0 0 1 18,17.5";
    public const string SoundOff = "M4,9.5 H7.5 L12,5.5 V18.5 L7.5,14.5 H4 Z M16,9.5 L21,14.5 M21,9.5 L16,14.5";
    public const string FrameRate = "M3.5,17 A8.5,8.5 0 1 1 20.5,17 M12,17 L16.5,10.5 M6,17 H7.5 M16.5,17 H18";
    public const string Stats = "M4,20 H20 M7,20 V14 M12,20 V9 M17,20 V5";
    public const string KeysByPlace = "M2.5,12 H21.5 V20 H2.5 Z M6,15 H6.5 M9.5,15 H10 M13,15 H13.5 M16.5,15 H17 M8,17.5 H16 M8,3 H16 V8.5 H8 Z M12,8.5 V10.5";
    public const string KeysByCharacter = "M2.5,7 H21.5 V17 H2.5 Z M9,14.5 L11,9.5 L13,14.5 M9.8,12.8 H12.2 M15,10 H17 M15,14 H17";
    public const string HoldPointer = "M9,6 A3,3 0 0 1 15,6 V13 A3,3 0 0 1 9,13 Z M12,5 V7.5 M3,10 L5,8 M3,10 L5,12 M21,10 L19,8 M21,10 L19,12 M12,21 L10,19 M12,21 L14,19";
    public const string HoldPointerOff = "M9,6 A3,3 0 0 1 15,6 V13 A3,3 0 0 1 9,13 Z M12,5 V7.5 M4,19 L20,3";
    public const string Monitors = "M2,5 H11 V13 H2 Z M13,5 H22 V13 H13 Z M6.5,13 V16 M17.5,13 V16 M4,16 H9 M15,16 H20";
    public const string Grip = "M9,7 V7.5 M15,7 V7.5 M9,12 V12.5 M15,12 V12.5 M9,17 V17.5 M15,17 V17.5";

    /// <summary>A stroke icon scaled into a <paramref name="size"/>x<paramref name="size"/> square.</summary>
    public static Control Make(string path, double size = 16)
    {
        // Geometry.Parse throws on malformed path data, so every string passed in must be valid
        // path markup. Only the stroke is set and Fill stays unset, so closed figures draw as
        // outlines.
        var shape = new Path { Data = Geometry.Parse(path), StrokeThickness = 1.8, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
        // The stroke is bound rather than set. The icon takes the Foreground of the nearest
        // ContentPresenter ancestor, which is the button's presenter, and follows its theme and
        // state changes. Until the icon sits inside such a presenter, the binding has no source
        // and no stroke.
        shape.Bind(Shape.StrokeProperty, new Avalonia.Data.Binding("Foreground") { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(Avalonia.Controls.Presenters.ContentPresenter) } });
        // The Canvas is fixed at 24x24 to match the coordinate grid of the path strings, giving
        // the Viewbox a known size to scale. At the default size of 16, each grid unit draws at
        // 16/24, about 0.67 pixels.
        var canvas = new Canvas { Width = 24, Height = 24, Children = { shape } };
        // The Viewbox scales the stroke along with the geometry, so the 1.8 thickness renders as
        // about 1.2 at size 16.
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    /// <summary>An icon button (flat).</summary>
    public static Button Button(string icon, string tip)
    {
        // The transparent background keeps the button flat, so only the icon shows until hover or
        // press styling applies.
        Button button = new()
        {
            Content = Make(icon),
            Padding = new Avalonia.Thickness(7, 5),
            Margin = new Avalonia.Thickness(1, 0),
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// A two-state icon toggle: when checked the icon is `iconOn` and the tip `tipOn`, otherwise
    /// `iconOff` and `tipOff`. Click flips and repaints.
    /// </summary>
    public static ToggleButton Toggle(string iconOn, string iconOff, string tipOn, string tipOff, bool isOn)
    {
        // IsChecked is set in the initializer before the handler below is attached, so it raises
        // nothing. The explicit Paint call afterwards draws the starting state.
        var toggle = new ToggleButton
        {
            Padding = new Avalonia.Thickness(7, 5),
            Margin = new Avalonia.Thickness(1, 0),
            IsChecked = isOn,
        };
        void Paint()
        {
            // IsChecked is a nullable bool, so comparing it with true treats null as off.
            bool on = toggle.IsChecked == true;
            // Each state change builds a fresh icon control rather than editing the existing one.
            toggle.Content = Make(on ? iconOn : iconOff);
            ToolTip.SetTip(toggle, on ? tipOn : tipOff);
        }
        toggle.IsCheckedChanged += (_, _) => Paint();
        Paint();
        return toggle;
    }

    /// <summary>A thin vertical divider between toolbar groups.</summary>
    public static Control Separator()
        => new Rectangle
        {
            Width = 1,
            Margin = new Avalonia.Thickness(5, 5),
            Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)),
        };
}
