namespace belmetro.avalonia.client.Controls;

/// <summary>
/// One viewport-sized byte slice of a big file. <see cref="Start"/>..<see cref="End"/>
/// is exactly one read; lines that don't fit are cut and the next row's
/// <see cref="LineStart"/> is false. <see cref="ContentEnd"/> excludes a
/// line's trailing newline, so a slice cut mid-line has ContentEnd == End. Pure data — no I/O.
/// </summary>
public readonly record struct BigFileRow(long Start, long ContentEnd, long End, bool LineStart)
{
    /// <summary>True when the row ends at a line break.</summary>
    public bool EndsLine => ContentEnd != End;
}
