namespace belmetro.avalonia.common.Columns;

/// <summary>
/// A control whose column rows share one set of widths: the header's <see cref="ColumnGrip"/>s
/// change them and every <see cref="ColumnRow"/> inside the control follows.
/// </summary>
public interface IColumnScope
{
    ColumnWidths Columns { get; }
}
