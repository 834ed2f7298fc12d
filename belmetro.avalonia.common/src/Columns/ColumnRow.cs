using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace belmetro.avalonia.common.Columns;

/// <summary>
/// A grid whose leading columns take their widths from the nearest <see cref="IColumnScope"/> it
/// sits in, and follow them while it is shown. Outside a scope it keeps its own definitions.
/// </summary>
public class ColumnRow : Grid
{
    private ColumnWidths? _widths;

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _widths = this.GetVisualAncestors().OfType<IColumnScope>().FirstOrDefault()?.Columns;

        if (_widths is null)
        {
            return;
        }

        _widths.Changed += Apply;

        for (int index = 0; index < _widths.Count; index++)
        {
            Apply(index);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A row that scrolled out or was recycled stops listening, so the widths hold no rows.
        if (_widths is not null)
        {
            _widths.Changed -= Apply;
            _widths = null;
        }

        base.OnDetachedFromVisualTree(e);
    }

    private void Apply(int index)
    {
        if (_widths is not null && index < ColumnDefinitions.Count)
        {
            ColumnDefinitions[index].Width = new GridLength(_widths[index]);
        }
    }
}
