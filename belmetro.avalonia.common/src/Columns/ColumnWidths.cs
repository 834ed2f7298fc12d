namespace belmetro.avalonia.common.Columns;

/// <summary>
/// The widths, in pixels, of a scope's leading columns; a column past them (the last, usually "*")
/// keeps the width its row gives it.
/// </summary>
public sealed class ColumnWidths
{
    private readonly double[] _widths;

    public ColumnWidths(params double[] widths)
    {
        _widths = widths;
    }

    public int Count => _widths.Length;

    /// <summary>Setting a width tells every row of the scope, by the column's index.</summary>
    public double this[int index]
    {
        get => _widths[index];
        set
        {
            if (_widths[index] == value)
            {
                return;
            }

            _widths[index] = value;
            Changed?.Invoke(index);
        }
    }

    public event Action<int>? Changed;
}
