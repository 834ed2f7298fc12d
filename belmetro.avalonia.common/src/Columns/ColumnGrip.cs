using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace belmetro.avalonia.common.Columns;

/// <summary>
/// The resize handle at the right edge of a header column: dragging it sets the width of column
/// <see cref="Index"/> in the scope's <see cref="ColumnWidths"/>, so every row of the scope follows.
/// </summary>
public class ColumnGrip : Control
{
    private const double MinColumnWidth = 20;

    private ColumnWidths? _widths;
    private double _startX;
    private double _startWidth;

    public ColumnGrip()
    {
        Width = 6;
        HorizontalAlignment = HorizontalAlignment.Right;
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    /// <summary>The column this grip resizes.</summary>
    public int Index { get; set; }

    /// <summary>A transparent fill, so the whole strip takes the pointer.</summary>
    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _widths = this.GetVisualAncestors().OfType<IColumnScope>().FirstOrDefault()?.Columns;

        if (_widths is null || Index >= _widths.Count || Parent is not Visual row)
        {
            _widths = null;
            return;
        }

        // Measured against the row, which stays put while the grip moves with its column.
        _startX = e.GetPosition(row).X;
        _startWidth = _widths[Index];
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_widths is not null && Parent is Visual row)
        {
            _widths[Index] = Math.Max(MinColumnWidth, _startWidth + e.GetPosition(row).X - _startX);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _widths = null;
        e.Pointer.Capture(null);
    }
}
