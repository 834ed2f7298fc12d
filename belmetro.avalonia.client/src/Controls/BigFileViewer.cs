using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A file too large to edit, shown read-only over a <see cref="BigFileDocument"/>: only the rows on
/// screen are read. The scroll bar goes by byte offset, so any place of any size is reached at
/// once; the line numbers come as the document counts them. Search, filter, go to line and copy
/// run through the document's scanner, where the file lies.
/// </summary>
public sealed class BigFileViewer : UserControl
{
    static readonly IBrush SelectionBrush = new SolidColorBrush(Color.Parse("#553399FF"));
    static readonly IBrush MatchBrush = new SolidColorBrush(Color.Parse("#70FFD400"));
    static readonly IBrush CurrentMatchBrush = new SolidColorBrush(Color.Parse("#C0FF8C00"));
    static readonly IBrush NoteBrush = new SolidColorBrush(Color.Parse("#E08E00"));
    static readonly IBrush GutterBrush = new SolidColorBrush(Color.Parse("#80808080"));
    static readonly Typeface Mono = new(new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, Menlo, Liberation Mono, monospace"));
    const double TextSize = 13;

    readonly Surface _surface;
    readonly ScrollBar _scroll = new() { Orientation = Orientation.Vertical, AllowAutoHide = false };
    readonly ScrollBar _sideways = new() { Orientation = Orientation.Horizontal, AllowAutoHide = false };
    readonly TextBox _find = Box(200, "Find...", "Find (Ctrl+F): Enter or F3 finds the next, Shift+F3 the previous");
    readonly CheckBox _matchCase = new() { Content = "Match case", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBox _filter = Box(240, "Filter...", "Only lines with all the words; -word leaves lines with it out; \"two words\" go as one (Enter; empty shows all)");
    readonly TextBox _line = Box(90, "Line...", "Go to line (Ctrl+G)");
    readonly TextBlock _note = new() { Foreground = NoteBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2) };
    readonly TextBlock _state = new() { FontSize = 12, Margin = new Thickness(8, 2), TextTrimming = TextTrimming.CharacterEllipsis };
    readonly DispatcherTimer _check = new() { Interval = TimeSpan.FromSeconds(2) };
    readonly double _charWidth;
    readonly double _rowHeight;

    // The row at the top of the screen, by the offset where it starts, and the rows drawn from it.
    long _top;
    readonly List<(BigFileRow Row, BigFileRowText Text, long? Number)> _shown = new();
    double _gutter;
    double _left;
    // The newlines before _top, once counted for _topLineFor.
    long? _topLine;
    long _topLineFor = -1;
    bool _countingLine;
    // Every move takes a number; a slower earlier one that ends later leaves _top alone.
    int _moves;
    long? _match;
    (long Start, long End) _anchor;
    (long From, long To)? _selection;

    public BigFileViewer()
    {
        var probe = new FormattedText("0000000000", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Mono, TextSize, Brushes.Black);
        _charWidth = probe.Width / 10;
        _rowHeight = Math.Ceiling(probe.Height);
        _surface = new Surface(this) { Focusable = true, ClipToBounds = true };
        _surface.SizeChanged += (_, _) => Refresh();
        _surface.PointerWheelChanged += Surface_PointerWheelChanged;
        _surface.PointerPressed += Surface_PointerPressed;
        _surface.PointerMoved += Surface_PointerMoved;
        var copy = new MenuItem { Header = "Copy", InputGesture = new KeyGesture(Key.C, KeyModifiers.Control) };
        copy.Click += async (_, _) => await CopyAsync();
        _surface.ContextMenu = new ContextMenu { Items = { copy } };
        _scroll.Scroll += Scroll_Scroll;
        _sideways.Scroll += (_, e) =>
        {
            _left = e.NewValue;
            _surface.InvalidateVisual();
        };
        OnEnter(_find, back => FindAsync(!back));
        _matchCase.IsCheckedChanged += (_, _) => Document?.ClearSearch();
        OnEnter(_filter, _ => ApplyFilter());
        OnEnter(_line, _ => GoToLineAsync());
        KeyDown += Viewer_KeyDown;
        _check.Tick += async (_, _) =>
        {
            // A file that grows, as a log does, is followed; one rewritten is shown again.
            if (IsVisible && Document is { } document) await document.CheckAsync();
        };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 2) };
        bar.Children.Add(_find);
        bar.Children.Add(_matchCase);
        bar.Children.Add(Button("Previous", async () => await FindAsync(false)));
        bar.Children.Add(Button("Next", async () => await FindAsync(true)));
        bar.Children.Add(_filter);
        bar.Children.Add(_line);
        var area = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("*,Auto") };
        area.Children.Add(_surface);
        Grid.SetColumn(_scroll, 1);
        area.Children.Add(_scroll);
        Grid.SetRow(_sideways, 1);
        area.Children.Add(_sideways);
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_note, Dock.Top);
        DockPanel.SetDock(_state, Dock.Bottom);
        panel.Children.Add(bar);
        panel.Children.Add(_note);
        panel.Children.Add(_state);
        panel.Children.Add(area);
        Content = panel;
    }

    static TextBox Box(double width, string placeholder, string tip)
    {
        var box = new TextBox { Width = width, FontSize = 12, MinHeight = 24, Padding = new Thickness(6, 2), PlaceholderText = placeholder };
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>Enter in the box does the action, told whether Shift was held.</summary>
    static void OnEnter(TextBox box, Action<bool> action) => box.KeyDown += (_, e) =>
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        action(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
    };

    static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, FontSize = 12, MinHeight = 24, Padding = new Thickness(8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>The file shown; null while none is.</summary>
    public BigFileDocument? Document { get; private set; }

    /// <summary>Where the rows are drawn: it takes the keys.</summary>
    public Control View => _surface;

    /// <summary>Opens the file, or says why not: it looks binary. The reason it is not edited stands above it.</summary>
    public async Task<string?> OpenAsync(IEditFileSource source, IBigFileScanner scanner, EditFileStat stat, string reason)
    {
        Close();
        var (document, why) = await BigFileDocument.OpenAsync(source, scanner, stat, EditorLimits.BigFileRowChars);
        if (document == null) return why;
        Document = document;
        document.Updated += () =>
        {
            if (Document != document) return;
            Refresh();
            CountTopLine();
        };
        document.Notice += notice =>
        {
            if (Document == document) _note.Text = notice;
        };
        document.Restarted += () =>
        {
            if (Document != document) return;
            _top = document.TextStart;
            _topLineFor = -1;
            _match = null;
            _selection = null;
        };
        _top = document.TextStart;
        _left = 0;
        _topLineFor = -1;
        _match = null;
        _selection = null;
        _find.Text = _filter.Text = _line.Text = string.Empty;
        _note.Text = reason;
        _check.Start();
        Refresh();
        CountTopLine();
        return null;
    }

    /// <summary>Stops the file's scans and lets it go.</summary>
    public void Close()
    {
        _check.Stop();
        Document?.Close();
        Document = null;
        _moves++;
        Refresh();
    }

    /// <summary>Where the drawing starts: the offset itself, or with a filter the next row kept; -1 when none is (yet).</summary>
    long Snap(long offset)
    {
        if (Document?.Filter is not { } filter || filter.Holds(offset)) return offset;
        int index = filter.IndexAtOrAfter(offset);
        return index < filter.Count ? filter.Row(index).Start : -1;
    }

    /// <summary>Lays out the rows from the top that have arrived, the scroll bars and the state line.</summary>
    void Refresh()
    {
        _shown.Clear();
        var document = Document;
        if (document != null)
        {
            int capacity = Math.Max(1, (int)Math.Ceiling(_surface.Bounds.Height / _rowHeight));
            long? newlines = _topLineFor == _top ? _topLine : null;
            // Rows not here yet end the list: their arrival updates it again.
            for (long at = Snap(_top); _shown.Count < capacity && at >= 0 && document.TryRow(at, out var row) && row.End > row.Start; at = Snap(row.End))
            {
                if (document.TryRowText(row) is not { } text) break;
                if (_shown.Count > 0 && row.LineStart) newlines++;
                long? number = !row.LineStart ? null
                    : document.Filter is { } filter ? filter.Row(filter.IndexAtOrAfter(row.Start)).Line + 1
                    : newlines + 1;
                _shown.Add((row, text, number));
            }
            long most = Math.Max(document.LineCount ?? document.IndexedLines + 1, _shown.Max(shown => shown.Number) ?? 0);
            _gutter = (Math.Max(3, most.ToString(CultureInfo.InvariantCulture).Length) + 2) * _charWidth;
            _scroll.Maximum = document.Size;
            _scroll.Value = _shown.Count > 0 ? _shown[0].Row.Start : _top;
            _scroll.ViewportSize = _scroll.LargeChange = Math.Max(1, _shown.Count > 0 ? _shown[^1].Row.End - _shown[0].Row.Start : 0);
            // The track sizes its thumb again on a new value only, not on a new viewport size.
            _scroll.GetVisualDescendants().OfType<Track>().FirstOrDefault()?.InvalidateArrange();
            double width = Math.Max(0, _surface.Bounds.Width - _gutter);
            _sideways.Maximum = Math.Max(0, _shown.Select(shown => shown.Text.Text.Length + 2).DefaultIfEmpty().Max() * _charWidth - width);
            _sideways.ViewportSize = width;
            _sideways.Value = _left = Math.Min(_left, _sideways.Maximum);
        }
        _state.Text = document == null ? string.Empty : State(document);
        _surface.InvalidateVisual();
    }

    string State(BigFileDocument document)
    {
        var parts = new List<string>();
        long? top = _shown.Count > 0 ? _shown.FirstOrDefault(shown => shown.Number != null).Number : null;
        parts.Add((top is long line ? $"Line {line:N0}" : "Line ?") +
                  (document.LineCount is long count ? $" of {count:N0}" : $" (counting lines: {Percent(document.IndexedTo, document)})"));
        if (document.Search is { } search)
            parts.Add($"{search.Matches.Count:N0}{(search.Capped ? "+" : "")} found" +
                      (search.Running ? $" (searching: {Percent(search.ScannedTo, document)})" : "") + (search.Error is { } error ? ": " + error : ""));
        if (document.Filter is { } filter)
            parts.Add($"{filter.Count:N0}{(filter.Capped ? "+" : "")} lines kept" +
                      (filter.Running ? $" (filtering: {Percent(filter.ScannedTo, document)})" : "") + (filter.Error is { } error ? ": " + error : ""));
        parts.Add(EditorLimits.Size(document.Size));
        return string.Join("    ", parts);
    }

    static string Percent(long done, BigFileDocument document) =>
        document.Size <= 0 ? "100%" : $"{Math.Min(100, done * 100 / document.Size)}%";

    /// <summary>Counts the lines before the top row, one count at a time; the rows take their numbers from it.</summary>
    async void CountTopLine()
    {
        if (_countingLine || Document is not { } document || document.Filter != null || _topLineFor == _top) return;
        _countingLine = true;
        long at = _top;
        try
        {
            // Null: the document has not counted that far yet; the next update asks again.
            if (await document.LineOfAsync(at) is long line && Document == document)
            {
                _topLine = line;
                _topLineFor = at;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
        }
        finally
        {
            _countingLine = false;
        }
        if (_topLineFor == at) Refresh();
        if (_topLineFor == at && at != _top) CountTopLine();
    }

    /// <summary>Moves the top row to where the step takes it, unless another move started meanwhile.</summary>
    async Task MoveAsync(Func<BigFileDocument, Task<long>> step)
    {
        if (Document is not { } document) return;
        int move = ++_moves;
        try
        {
            long top = await step(document);
            if (move != _moves || Document != document) return;
            _top = top;
            Refresh();
            CountTopLine();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _note.Text = ex.Message;
        }
    }

    /// <summary>The row start that many rows below (or above) the one at offset, with a filter over the rows kept.</summary>
    async Task<long> StepAsync(BigFileDocument document, long offset, int rows)
    {
        long at = Snap(offset);
        if (at < 0) return offset;
        for (; rows > 0; rows--)
        {
            var row = await document.RowAsync(at);
            long next = row.End < document.Size ? Snap(row.End) : -1;
            if (next < 0) break;
            at = next;
        }
        for (; rows < 0 && at > document.TextStart; rows++)
        {
            long before = await document.RowBeforeAsync(at);
            if (document.Filter is { } filter && !filter.Holds(before))
            {
                // The last row of the kept line before this one.
                int index = filter.IndexAtOrAfter(at) - 1;
                if (index < 0) break;
                var kept = filter.Row(index);
                before = await document.RowHoldingAsync(Math.Max(kept.Start, kept.End - 1));
            }
            at = before;
        }
        return at;
    }

    Task ScrollAsync(int rows) => MoveAsync(document => StepAsync(document, _top, rows));

    /// <summary>Shows the row holding offset, a few rows down from the top when context is asked.</summary>
    Task JumpAsync(long offset, int context = 0) => MoveAsync(async document =>
    {
        long at = await document.RowHoldingAsync(offset);
        return context > 0 ? await StepAsync(document, at, -context) : at;
    });

    /// <summary>The end of the file, its last row at the bottom of the screen.</summary>
    Task EndAsync() => MoveAsync(async document =>
    {
        long last = document.Size - 1;
        if (document.Filter is { } filter)
        {
            if (filter.Count == 0) return _top;
            var kept = filter.Row(filter.Count - 1);
            last = Math.Max(kept.Start, kept.End - 1);
        }
        long at = await document.RowHoldingAsync(last);
        return await StepAsync(document, at, -(Math.Max(1, (int)(_surface.Bounds.Height / _rowHeight)) - 1));
    });

    int Page => Math.Max(1, _shown.Count - 1);

    void Scroll_Scroll(object? sender, ScrollEventArgs e)
    {
        _ = e.ScrollEventType switch
        {
            ScrollEventType.SmallIncrement => ScrollAsync(1),
            ScrollEventType.SmallDecrement => ScrollAsync(-1),
            ScrollEventType.LargeIncrement => ScrollAsync(Page),
            ScrollEventType.LargeDecrement => ScrollAsync(-Page),
            _ => JumpAsync((long)e.NewValue)
        };
    }

    void Surface_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.Delta.X != 0)
            ScrollSideways(-(e.Delta.X != 0 ? e.Delta.X : e.Delta.Y) * 8 * _charWidth);
        else
            _ = ScrollAsync(-(int)Math.Round(e.Delta.Y * 3));
    }

    void ScrollSideways(double by)
    {
        _left = Math.Clamp(_left + by, 0, _sideways.Maximum);
        _sideways.Value = _left;
        _surface.InvalidateVisual();
    }

    async void Viewer_KeyDown(object? sender, KeyEventArgs e)
    {
        bool control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        e.Handled = true;
        if (e.Key == Key.F3) await FindAsync(!e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        else if (control && e.Key == Key.F) _find.Focus();
        else if (control && e.Key == Key.G) _line.Focus();
        else if (e.Source != _surface) e.Handled = false;
        else if (control && e.Key == Key.C) await CopyAsync();
        else if (e.Key == Key.Down) await ScrollAsync(1);
        else if (e.Key == Key.Up) await ScrollAsync(-1);
        else if (e.Key == Key.PageDown) await ScrollAsync(Page);
        else if (e.Key == Key.PageUp) await ScrollAsync(-Page);
        else if (e.Key == Key.Home && Document is { } document) await JumpAsync(document.TextStart);
        else if (e.Key == Key.End) await EndAsync();
        else if (e.Key == Key.Right) ScrollSideways(8 * _charWidth);
        else if (e.Key == Key.Left) ScrollSideways(-8 * _charWidth);
        else e.Handled = false;
    }

    /// <summary>The row under the pointer, selected alone or, with Shift or dragging, from the anchor.</summary>
    void Select(PointerEventArgs e, bool extend)
    {
        int index = (int)(e.GetPosition(_surface).Y / _rowHeight);
        if (index < 0 || index >= _shown.Count) return;
        var row = _shown[index].Row;
        if (!extend) _anchor = (row.Start, row.End);
        _selection = (Math.Min(_anchor.Start, row.Start), Math.Max(_anchor.End, row.End));
        _surface.InvalidateVisual();
    }

    void Surface_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _surface.Focus();
        if (e.GetCurrentPoint(_surface).Properties.IsLeftButtonPressed)
            Select(e, e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _selection != null);
    }

    void Surface_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (e.GetCurrentPoint(_surface).Properties.IsLeftButtonPressed && _selection != null)
            Select(e, true);
    }

    /// <summary>Copies the rows selected; with a filter, only the lines kept.</summary>
    async Task CopyAsync()
    {
        if (Document is not { } document || _selection is not var (from, to)) return;
        try
        {
            string text;
            if (document.Filter is { } filter)
            {
                var kept = new StringBuilder();
                for (int index = filter.IndexAtOrAfter(from); index < filter.Count && filter.Row(index).Start < to; index++)
                    kept.Append(await document.TextAsync(Math.Max(filter.Row(index).Start, from), Math.Min(filter.Row(index).End, to))).Append('\n');
                text = kept.ToString();
            }
            else
                text = await document.TextAsync(from, to);
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(text);
            _note.Text = $"Copied {text.Length:N0} characters";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _note.Text = ex.Message;
        }
    }

    /// <summary>The next (or previous) place the find box's text is in, searching the file the first time.</summary>
    async Task FindAsync(bool forward)
    {
        if (Document is not { } document) return;
        _note.Text = null;
        string pattern = _find.Text ?? string.Empty;
        bool matchCase = _matchCase.IsChecked == true;
        if (pattern.Length == 0)
        {
            document.ClearSearch();
            _match = null;
            return;
        }
        if (document.Search is not { } search || search.Pattern != pattern || search.MatchCase != matchCase)
        {
            if (document.StartSearch(pattern, matchCase) is { } why)
            {
                _note.Text = why;
                return;
            }
            _match = null;
        }
        long from = _match ?? (_shown.Count > 0 ? _shown[0].Row.Start : _top);
        long? found = forward ? await document.NextMatchAsync(_match ?? from - 1) : document.PreviousMatch(from);
        if (Document != document) return;
        if (found is not long at)
        {
            _note.Text = document.Search?.Running == true ? $"\"{pattern}\" not found yet" : $"\"{pattern}\" is not in the file" + (document.Filter != null ? "'s lines kept" : "");
            return;
        }
        _match = at;
        if (_shown.Count > 0 && at >= _shown[0].Row.Start && at < _shown[^1].Row.End) _surface.InvalidateVisual();
        else await JumpAsync(at, 2);
    }

    void ApplyFilter()
    {
        if (Document is not { } document) return;
        _note.Text = null;
        var conditions = Regex.Matches(_filter.Text ?? string.Empty, "(-?)(?:\"([^\"]*)\"|(\\S+))")
            .Select(match => new BigFileCondition(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value, match.Groups[1].Length > 0))
            .ToList();
        if (document.ApplyFilter(conditions) is { } why) _note.Text = why;
    }

    async Task GoToLineAsync()
    {
        if (Document is not { } document) return;
        _note.Text = null;
        if (!long.TryParse(_line.Text, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out long line) || line < 1)
        {
            _note.Text = "A line number, from 1";
            return;
        }
        try
        {
            if (await document.LineStartAsync(line - 1) is not long start)
            {
                _note.Text = $"Line {line:N0} is past the lines counted so far";
                return;
            }
            _anchor = (start, start + 1);
            _selection = (start, start + 1);
            await JumpAsync(start);
            _surface.Focus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _note.Text = ex.Message;
        }
    }

    void Draw(DrawingContext context)
    {
        var size = _surface.Bounds.Size;
        // Drawn all over, so the whole surface takes the pointer.
        context.FillRectangle(Brushes.Transparent, new Rect(size));
        var document = Document;
        if (document == null) return;
        var foreground = TextElement.GetForeground(this) ?? Brushes.Gray;
        double left = _gutter + _charWidth - _left;
        int first = (int)Math.Max(0, _left / _charWidth - 1);
        int visible = (int)(size.Width / _charWidth) + 2;
        using (context.PushClip(new Rect(_gutter, 0, Math.Max(0, size.Width - _gutter), size.Height)))
        {
            for (int index = 0; index < _shown.Count; index++)
            {
                var (row, text, _) = _shown[index];
                double y = index * _rowHeight;
                if (_selection is var (from, to) && from < row.End && to > row.Start)
                    context.FillRectangle(SelectionBrush, new Rect(_gutter, y, size.Width, _rowHeight));
                if (document.Search is { } search)
                {
                    for (int match = search.IndexAtOrAfter(row.Start - search.Length + 1); match < search.Matches.Count && search.Matches[match] < row.ContentEnd; match++)
                    {
                        long at = search.Matches[match];
                        int start = text.CharAt((int)(Math.Max(at, row.Start) - row.Start));
                        int end = text.CharAt((int)(Math.Min(at + search.Length, row.ContentEnd) - row.Start));
                        context.FillRectangle(at == _match ? CurrentMatchBrush : MatchBrush,
                            new Rect(left + start * _charWidth, y, Math.Max(1, end - start) * _charWidth, _rowHeight));
                    }
                }
                if (first < text.Text.Length)
                {
                    string part = text.Text.Substring(first, Math.Min(visible, text.Text.Length - first));
                    context.DrawText(new FormattedText(part, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Mono, TextSize, foreground),
                        new Point(left + first * _charWidth, y));
                }
            }
        }
        for (int index = 0; index < _shown.Count; index++)
        {
            if (_shown[index].Number is not long number) continue;
            var label = new FormattedText(number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Mono, TextSize, GutterBrush);
            context.DrawText(label, new Point(_gutter - _charWidth - label.Width, index * _rowHeight));
        }
    }

    /// <summary>The control the rows are drawn on.</summary>
    sealed class Surface(BigFileViewer viewer) : Control
    {
        public override void Render(DrawingContext context) => viewer.Draw(context);
    }
}
