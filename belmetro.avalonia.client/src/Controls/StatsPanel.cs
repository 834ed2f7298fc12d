/*
 * Shows a fixed set of named rows in a two-column grid, all built once in the constructor. Set
 * shows or hides a whole row depending on whether its value is null, and Get reads back the value
 * of a visible row. Names are dictionary keys, so Set or Get with a name not in the list throws
 * KeyNotFoundException.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The on-screen diagnostics overlay: a framed panel of label/value rows (codec, decode and encode
/// throughput, frame sizes, why the last frame was sent…).
/// </summary>
internal sealed class StatsPanel : Border
{
    private readonly Grid _rows = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
    private readonly Dictionary<string, (TextBlock label, TextBlock value)> _lines = new();

    public StatsPanel()
    {
        Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x16, 0x19, 0x1D));   // ~82% opaque
        CornerRadius = new CornerRadius(8);
        Padding = new Avalonia.Thickness(10, 7);
        // The panel does not take hit tests, so pointer input passes through to whatever lies
        // beneath it.
        IsHitTestVisible = false;
        Child = _rows;

        // Until Set is called, every row shows its label next to an empty value.
        foreach (string name in new[] { "Codec", "Decodes", "Encodes", "Why", "Frames", "Received", "Per frame", "Total", "Decode", "Server", "Picture", "Sound", "Desktop", "Connected" })
        {
            var label = new TextBlock { Text = name, Foreground = Brushes.Gray, FontSize = 12, Margin = new Avalonia.Thickness(0, 1, 12, 1) };
            var value = new TextBlock { Foreground = Brushes.White, FontSize = 12, FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace"), Margin = new Avalonia.Thickness(0, 1), TextWrapping = TextWrapping.Wrap, MaxWidth = 440 };
            // The row index is the count before adding, so rows run 0 to 13 in list order.
            int r = _rows.RowDefinitions.Count;
            _rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(label, r); Grid.SetRow(value, r); Grid.SetColumn(value, 1);
            _rows.Children.Add(label); _rows.Children.Add(value);
            _lines[name] = (label, value);
        }
    }

    public void Set(string label, string? value)
    {
        var (name, text) = _lines[label];
        // Label and value are hidden together, so a null value collapses the entire Auto-height
        // row.
        name.IsVisible = text.IsVisible = value is not null;
        text.Text = value;
    }

    public string? Get(string label)
        => _lines[label].value.IsVisible ? _lines[label].value.Text : null;
};
