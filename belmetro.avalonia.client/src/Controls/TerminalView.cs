using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The terminal of <see cref="RemoteTerminalWindow"/>: an emulator of the xterm subset that the server's shells
/// (TERM=xterm-256color) and the programs run in them use. It takes UTF-8 output, keeps a screen, an alternate
/// screen and a scrollback, draws them with a monospace font, fits its grid to its size, and turns keys, pastes
/// and answers to the programs' queries into the bytes of <see cref="Input"/>.
/// </summary>
public sealed class TerminalView : Control
{
    /// <summary>One character cell. Colours: 0 the default, 1-256 a palette entry plus one, 0x1000000 | RGB a true colour.</summary>
    internal struct Cell
    {
        public int Rune;            // 0 blank, -1 the right half of a wide character
        public int Fg, Bg;
        public CellStyle Style;
    }

    [Flags]
    internal enum CellStyle : byte { Bold = 1, Dim = 2, Italic = 4, Underline = 8, Inverse = 16, Hidden = 32, Strike = 64 }

    private enum Parse { Ground, Escape, Charset, Csi, Osc, Ignored }

    /// <summary>The cursor as DECSC saves it.</summary>
    private struct Saved { public int X, Y; public Cell Pen; public bool LineDrawing; }

    public event Action<byte[]>? Input;
    public event EventHandler? GridResized;
    public event Action<string?>? TitleChanged;

    public int Cols { get; private set; } = 80;
    public int Rows { get; private set; } = 24;
    /// <summary>Off once the shell is gone: keys and pastes go nowhere, selecting and copying still work.</summary>
    public bool AcceptsInput { get; set; } = true;

    private const int ScrollbackLines = 5000;
    private const string DecLineDrawing = "◆▒␉␌␍␊°±␤␋┘┐┌└┼⎺⎻─⎼⎽├┤┴┬│≤≥π≠£·";

    private Cell[][] _main, _alt, _screen;
    private readonly List<Cell[]> _scrollback = new();
    private int _x, _y, _top, _bottom;
    private bool _wrapPending;
    private Cell _pen;
    private readonly Saved[] _saved = new Saved[2];   // the main screen's, the alternate screen's
    private bool _appCursor, _autoWrap = true, _cursorVisible = true, _bracketedPaste, _insert, _originMode, _lineDrawing;
    private int _lastRune = ' ';

    private Parse _state;
    private readonly StringBuilder _sequence = new();
    private bool _charsetG0;
    private readonly Decoder _utf8 = Encoding.UTF8.GetDecoder();
    private char[] _chars = new char[4096];
    private char _highSurrogate;

    private int _offset;                     // lines scrolled back from the live screen
    private (int Line, int Col)? _selectFrom, _selectTo;
    private bool _selecting;
    private bool _keySentText;

    private static readonly FontFamily Family = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");
    private const double FontSize = 14;
    private static readonly Color DefaultFg = Color.FromRgb(204, 204, 204), DefaultBg = Color.FromRgb(30, 30, 30), SelectionBg = Color.FromRgb(38, 79, 120);
    private static readonly uint[] Palette = BuildPalette();
    private readonly Dictionary<uint, IBrush> _brushes = new();
    private double _cellWidth, _cellHeight;

    public TerminalView()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
        _main = NewScreen(Cols, Rows);
        _alt = NewScreen(Cols, Rows);
        _screen = _main;
        _bottom = Rows - 1;
        var copy = new MenuItem { Header = "Copy", InputGesture = new KeyGesture(Key.C, KeyModifiers.Control | KeyModifiers.Shift) };
        copy.Click += (_, _) => Copy();
        var paste = new MenuItem { Header = "Paste", InputGesture = new KeyGesture(Key.V, KeyModifiers.Control | KeyModifiers.Shift) };
        paste.Click += (_, _) => Paste();
        ContextMenu = new ContextMenu { Items = { copy, paste } };
    }

    /// <summary>Output of the shell, as it comes: a UTF-8 character or escape sequence may be split between two calls.</summary>
    public void Write(byte[] data)
    {
        // Bytes held back from the last call can make one more character, or a surrogate pair.
        if (_chars.Length < data.Length + 2)
            _chars = new char[data.Length + 2];
        var count = _utf8.GetChars(data, 0, data.Length, _chars, 0, false);
        Feed(_chars.AsSpan(0, count));
    }

    /// <summary>Text of the window's own (its notices), with escape sequences as the shell's output has them.</summary>
    public void WriteLocal(string text) => Feed(text);

    private void Feed(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
        {
            if (char.IsHighSurrogate(c))
            {
                _highSurrogate = c;
                continue;
            }
            Feed(char.IsLowSurrogate(c) && _highSurrogate != 0 ? char.ConvertToUtf32(_highSurrogate, c) : c);
            _highSurrogate = '\0';
        }
        InvalidateVisual();
    }

    #region Parsing
    private void Feed(int c)
    {
        switch (_state)
        {
            case Parse.Ground:
                if (c < 0x20 || c == 0x7f) Control(c);
                else Print(c);
                break;
            case Parse.Escape:
                Escape(c);
                break;
            case Parse.Charset:
                if (_charsetG0) _lineDrawing = c == '0';
                _state = Parse.Ground;
                break;
            case Parse.Csi:
                if (c is >= 0x40 and <= 0x7e)
                {
                    _state = Parse.Ground;
                    Csi((char)c);
                }
                else if (c < 0x20) Control(c);
                else _sequence.Append((char)c);
                break;
            case Parse.Osc:
                // Ended by BEL, or by ESC \ whose backslash the escape state then drops.
                if (c is 7 or 0x1b)
                {
                    Osc();
                    _state = c == 7 ? Parse.Ground : Parse.Escape;
                }
                else if (_sequence.Length < 4096) _sequence.Append(char.ConvertFromUtf32(c));
                break;
            case Parse.Ignored:
                // DCS, APC, PM and SOS strings, up to their ESC \.
                if (c == 0x1b) _state = Parse.Escape;
                break;
        }
    }

    private void Control(int c)
    {
        switch (c)
        {
            case 8:
                if (_x > 0) _x--;
                _wrapPending = false;
                break;
            case 9:
                _x = Math.Min(Cols - 1, (_x / 8 + 1) * 8);
                break;
            case 10 or 11 or 12:
                LineFeed();
                break;
            case 13:
                _x = 0;
                _wrapPending = false;
                break;
            case 0x1b:
                _sequence.Clear();
                _state = Parse.Escape;
                break;
        }
    }

    private void Escape(int c)
    {
        _state = Parse.Ground;
        switch (c)
        {
            case '[': _state = Parse.Csi; break;
            case ']': _state = Parse.Osc; break;
            case 'P' or '_' or '^' or 'X': _state = Parse.Ignored; break;
            case '(' or ')' or '*' or '+' or '#' or '%' or ' ':
                _charsetG0 = c == '(';
                _state = Parse.Charset;
                break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': LineFeed(); break;
            case 'E': _x = 0; LineFeed(); break;
            case 'M': ReverseIndex(); break;
            case 'c': Reset(); break;
        }
    }

    private void Csi(char final)
    {
        var text = _sequence.ToString();
        var prefix = text.Length > 0 && text[0] is '?' or '>' or '=' or '<' ? text[0] : '\0';
        var end = text.Length;
        while (end > 0 && text[end - 1] is >= ' ' and <= '/') end--;
        // Intermediates (" q" cursor shape, "!p", "%m"...) and the > = < queries and settings are not needed.
        if (end < text.Length || prefix is not ('\0' or '?'))
            return;
        var p = new List<int>();
        foreach (var part in text[(prefix == '\0' ? 0 : 1)..end].Split(';', ':'))
            p.Add(int.TryParse(part, out var n) ? n : 0);
        int P(int i, int otherwise = 1) => i < p.Count && p[i] > 0 ? p[i] : otherwise;
        if (prefix == '?')
        {
            if (final is 'h' or 'l')
                foreach (var mode in p) PrivateMode(mode, final == 'h');
            return;
        }
        _wrapPending = false;
        switch (final)
        {
            case '@': InsertCells(P(0)); break;
            case 'A': _y = Math.Max(_y >= _top ? _top : 0, _y - P(0)); break;
            case 'B' or 'e': _y = Math.Min(_y <= _bottom ? _bottom : Rows - 1, _y + P(0)); break;
            case 'C' or 'a': _x = Math.Min(Cols - 1, _x + P(0)); break;
            case 'D': _x = Math.Max(0, Math.Min(_x, Cols - 1) - P(0)); break;
            case 'E': _x = 0; _y = Math.Min(_y <= _bottom ? _bottom : Rows - 1, _y + P(0)); break;
            case 'F': _x = 0; _y = Math.Max(_y >= _top ? _top : 0, _y - P(0)); break;
            case 'G' or '`': _x = Math.Min(Cols - 1, P(0) - 1); break;
            case 'H' or 'f': MoveTo(P(1) - 1, P(0) - 1); break;
            case 'd': MoveTo(_x, P(0) - 1); break;
            case 'J': EraseDisplay(P(0, 0)); break;
            case 'K': EraseLine(P(0, 0)); break;
            case 'L' when _y >= _top && _y <= _bottom: ScrollDown(_y, P(0)); _x = 0; break;
            case 'M' when _y >= _top && _y <= _bottom: ScrollUp(_y, P(0), keep: false); _x = 0; break;
            case 'P': DeleteCells(P(0)); break;
            case 'X': Blank(_screen[_y], _x, Math.Min(Cols, _x + P(0))); break;
            case 'S': ScrollUp(_top, P(0), keep: false); break;
            case 'T': ScrollDown(_top, P(0)); break;
            case 'b':
                for (var i = Math.Min(P(0), Cols * Rows); i > 0; i--) Print(_lastRune);
                break;
            case 'c' when P(0, 0) == 0: Reply("\x1b[?1;2c"); break;
            case 'n' when P(0, 0) == 5: Reply("\x1b[0n"); break;
            case 'n' when P(0, 0) == 6: Reply($"\x1b[{_y + 1 - (_originMode ? _top : 0)};{Math.Min(_x, Cols - 1) + 1}R"); break;
            case 'h' or 'l' when P(0, 0) == 4: _insert = final == 'h'; break;
            case 'm': Sgr(p); break;
            case 'r':
                var top = P(0) - 1;
                var bottom = Math.Min(P(1, Rows), Rows) - 1;
                if (top < bottom)
                {
                    (_top, _bottom) = (top, bottom);
                    MoveTo(0, 0);
                }
                break;
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
        }
    }

    private void PrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: _appCursor = on; break;
            case 6: _originMode = on; MoveTo(0, 0); break;
            case 7: _autoWrap = on; break;
            case 25: _cursorVisible = on; break;
            case 47 or 1047: UseAlternateScreen(on); break;
            case 1048:
                if (on) SaveCursor();
                else RestoreCursor();
                break;
            case 1049:
                if (on) SaveCursor();
                UseAlternateScreen(on);
                if (!on) RestoreCursor();
                break;
            case 2004: _bracketedPaste = on; break;
        }
    }

    private void Sgr(List<int> p)
    {
        if (p.Count == 0) p.Add(0);
        for (var i = 0; i < p.Count; i++)
        {
            switch (p[i])
            {
                case 0: _pen = default; break;
                case 1: _pen.Style |= CellStyle.Bold; break;
                case 2: _pen.Style |= CellStyle.Dim; break;
                case 3: _pen.Style |= CellStyle.Italic; break;
                case 4: _pen.Style |= CellStyle.Underline; break;
                case 7: _pen.Style |= CellStyle.Inverse; break;
                case 8: _pen.Style |= CellStyle.Hidden; break;
                case 9: _pen.Style |= CellStyle.Strike; break;
                case 21 or 22: _pen.Style &= ~(CellStyle.Bold | CellStyle.Dim); break;
                case 23: _pen.Style &= ~CellStyle.Italic; break;
                case 24: _pen.Style &= ~CellStyle.Underline; break;
                case 27: _pen.Style &= ~CellStyle.Inverse; break;
                case 28: _pen.Style &= ~CellStyle.Hidden; break;
                case 29: _pen.Style &= ~CellStyle.Strike; break;
                case >= 30 and <= 37: _pen.Fg = p[i] - 30 + 1; break;
                case 38: _pen.Fg = ExtendedColour(p, ref i); break;
                case 39: _pen.Fg = 0; break;
                case >= 40 and <= 47: _pen.Bg = p[i] - 40 + 1; break;
                case 48: _pen.Bg = ExtendedColour(p, ref i); break;
                case 49: _pen.Bg = 0; break;
                case >= 90 and <= 97: _pen.Fg = p[i] - 90 + 9; break;
                case >= 100 and <= 107: _pen.Bg = p[i] - 100 + 9; break;
            }
        }
    }

    /// <summary>38;5;n and 38;2;r;g;b (and the same for 48).</summary>
    private static int ExtendedColour(List<int> p, ref int i)
    {
        if (i + 2 < p.Count && p[i + 1] == 5)
        {
            i += 2;
            return Math.Clamp(p[i], 0, 255) + 1;
        }
        if (i + 4 < p.Count && p[i + 1] == 2)
        {
            i += 4;
            return 0x1000000 | (Math.Clamp(p[i - 2], 0, 255) << 16) | (Math.Clamp(p[i - 1], 0, 255) << 8) | Math.Clamp(p[i], 0, 255);
        }
        i = p.Count;
        return 0;
    }

    private void Osc()
    {
        var text = _sequence.ToString();
        if (text.StartsWith("0;", StringComparison.Ordinal) || text.StartsWith("2;", StringComparison.Ordinal))
            TitleChanged?.Invoke(text[2..]);
    }
    #endregion

    #region The screen
    private static Cell[][] NewScreen(int cols, int rows)
    {
        var screen = new Cell[rows][];
        for (var i = 0; i < rows; i++) screen[i] = new Cell[cols];
        return screen;
    }

    private void Print(int rune)
    {
        if (_lineDrawing && rune is >= 0x60 and <= 0x7e)
            rune = DecLineDrawing[rune - 0x60];
        var category = rune < 0x300 ? UnicodeCategory.OtherLetter : CharUnicodeInfo.GetUnicodeCategory(rune);
        // Combining marks and format characters take no cell.
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format)
            return;
        var width = IsWide(rune) ? 2 : 1;
        if (width == 2 && _x == Cols - 1)
        {
            // A wide character does not fit in the last column: it goes to the next line, or nowhere without wrapping.
            if (!_autoWrap) return;
            _wrapPending = true;
        }
        if (_wrapPending)
        {
            _x = 0;
            LineFeed();
        }
        if (_insert) InsertCells(width);
        var row = _screen[_y];
        row[_x] = _pen with { Rune = rune };
        if (width == 2) row[_x + 1] = _pen with { Rune = -1 };
        _lastRune = rune;
        if (_x + width >= Cols)
        {
            _x = Cols - 1;
            _wrapPending = _autoWrap;
        }
        else _x += width;
    }

    /// <summary>The East Asian wide characters and emoji that take two cells.</summary>
    private static bool IsWide(int c) =>
        c is >= 0x1100 and <= 0x115f or >= 0x2e80 and <= 0x303e or >= 0x3041 and <= 0xa4cf or >= 0xac00 and <= 0xd7a3
            or >= 0xf900 and <= 0xfaff or >= 0xfe30 and <= 0xfe4f or >= 0xff00 and <= 0xff60 or >= 0xffe0 and <= 0xffe6
            or >= 0x1f300 and <= 0x1f64f or >= 0x1f900 and <= 0x1f9ff or >= 0x20000 and <= 0x3fffd;

    private void LineFeed()
    {
        _wrapPending = false;
        if (_y == _bottom) ScrollUp(_top, 1, keep: true);
        else if (_y < Rows - 1) _y++;
    }

    private void ReverseIndex()
    {
        _wrapPending = false;
        if (_y == _top) ScrollDown(_top, 1);
        else if (_y > 0) _y--;
    }

    /// <summary>Lines from <paramref name="top"/> to the bottom margin move up; the main screen's top lines go to the scrollback when kept.</summary>
    private void ScrollUp(int top, int count, bool keep)
    {
        count = Math.Min(count, _bottom - top + 1);
        for (var n = 0; n < count; n++)
        {
            var gone = _screen[top];
            Array.Copy(_screen, top + 1, _screen, top, _bottom - top);
            _screen[_bottom] = BlankRow();
            if (!keep || top != 0 || _screen != _main)
                continue;
            _scrollback.Add(gone);
            if (_scrollback.Count > ScrollbackLines + 500)
            {
                _scrollback.RemoveRange(0, 500);
                _selectFrom = _selectTo = null;
            }
        }
    }

    private void ScrollDown(int top, int count)
    {
        count = Math.Min(count, _bottom - top + 1);
        for (var n = 0; n < count; n++)
        {
            Array.Copy(_screen, top, _screen, top + 1, _bottom - top);
            _screen[top] = BlankRow();
        }
    }

    /// <summary>Erased cells take the current background (xterm's bce).</summary>
    private Cell[] BlankRow()
    {
        var row = new Cell[Cols];
        Blank(row, 0, Cols);
        return row;
    }

    private void Blank(Cell[] row, int from, int to)
    {
        for (var i = Math.Max(0, from); i < Math.Min(to, row.Length); i++) row[i] = new Cell { Bg = _pen.Bg };
    }

    private void EraseDisplay(int how)
    {
        if (how == 3)
        {
            _scrollback.Clear();
            _selectFrom = _selectTo = null;
            return;
        }
        var (from, to) = how switch { 0 => (_y + 1, Rows), 1 => (0, _y), _ => (0, Rows) };
        for (var i = from; i < to; i++) Blank(_screen[i], 0, Cols);
        if (how != 2) EraseLine(how);
    }

    private void EraseLine(int how)
    {
        var (from, to) = how switch { 0 => (_x, Cols), 1 => (0, _x + 1), _ => (0, Cols) };
        Blank(_screen[_y], from, to);
    }

    private void InsertCells(int count)
    {
        var row = _screen[_y];
        count = Math.Min(count, Cols - _x);
        Array.Copy(row, _x, row, _x + count, Cols - _x - count);
        Blank(row, _x, _x + count);
    }

    private void DeleteCells(int count)
    {
        var row = _screen[_y];
        var x = Math.Min(_x, Cols - 1);
        count = Math.Min(count, Cols - x);
        Array.Copy(row, x + count, row, x, Cols - x - count);
        Blank(row, Cols - count, Cols);
    }

    /// <summary>Moves to a column and row, rows counted from the top margin in origin mode.</summary>
    private void MoveTo(int x, int y)
    {
        _wrapPending = false;
        _x = Math.Clamp(x, 0, Cols - 1);
        _y = _originMode ? Math.Clamp(y + _top, _top, _bottom) : Math.Clamp(y, 0, Rows - 1);
    }

    private ref Saved SavedHere => ref _saved[_screen == _alt ? 1 : 0];

    private void SaveCursor() => SavedHere = new Saved { X = _x, Y = _y, Pen = _pen, LineDrawing = _lineDrawing };

    private void RestoreCursor()
    {
        ref var saved = ref SavedHere;
        (_x, _y, _pen, _lineDrawing, _wrapPending) = (Math.Min(saved.X, Cols - 1), Math.Min(saved.Y, Rows - 1), saved.Pen, saved.LineDrawing, false);
    }

    private void UseAlternateScreen(bool on)
    {
        if (on == (_screen == _alt))
            return;
        _screen = on ? _alt = NewScreen(Cols, Rows) : _main;
        _offset = 0;
        _selectFrom = _selectTo = null;
    }

    private void Reset()
    {
        _pen = default;
        _screen = _main = NewScreen(Cols, Rows);
        _alt = NewScreen(Cols, Rows);
        _scrollback.Clear();
        (_x, _y, _top, _bottom, _wrapPending, _offset) = (0, 0, 0, Rows - 1, false, 0);
        (_appCursor, _autoWrap, _cursorVisible, _bracketedPaste, _insert, _originMode, _lineDrawing) = (false, true, true, false, false, false, false);
        _selectFrom = _selectTo = null;
    }

    /// <summary>
    /// A new grid size. On the main screen the lines above the cursor that no longer fit go to the scrollback, and
    /// a taller grid takes them back; lines are cut or padded, not re-wrapped.
    /// </summary>
    internal void Resize(int cols, int rows)
    {
        if (cols == Cols && rows == Rows)
            return;
        ref var mainY = ref (_screen == _main ? ref _y : ref _saved[0].Y);
        var lines = new List<Cell[]>(_main);
        var up = mainY + 1 - rows;
        if (up > 0)
        {
            _scrollback.AddRange(lines.GetRange(0, up));
            lines.RemoveRange(0, up);
        }
        else
        {
            var down = Math.Min(_scrollback.Count, rows - Rows);
            if (down > 0)
            {
                lines.InsertRange(0, _scrollback.GetRange(_scrollback.Count - down, down));
                _scrollback.RemoveRange(_scrollback.Count - down, down);
            }
            up = -Math.Max(down, 0);
        }
        mainY -= up;
        var inMain = _screen == _main;
        _main = Fit(lines, cols, rows);
        _alt = Fit(new List<Cell[]>(_alt), cols, rows);
        _screen = inMain ? _main : _alt;
        (Cols, Rows) = (cols, rows);
        (_x, _y, _top, _bottom, _wrapPending) = (Math.Min(_x, cols - 1), Math.Clamp(_y, 0, rows - 1), 0, rows - 1, false);
        _offset = Math.Min(_offset, _scrollback.Count);
        _selectFrom = _selectTo = null;
        GridResized?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    private static Cell[][] Fit(List<Cell[]> lines, int cols, int rows)
    {
        var screen = new Cell[rows][];
        for (var i = 0; i < rows; i++)
        {
            screen[i] = i < lines.Count ? lines[i] : new Cell[cols];
            if (screen[i].Length != cols) Array.Resize(ref screen[i], cols);
        }
        return screen;
    }

    /// <summary>A line by its number counted from the oldest line of the scrollback.</summary>
    private Cell[] Line(int line) => line < _scrollback.Count ? _scrollback[line] : _screen[line - _scrollback.Count];

    /// <summary>The text of a row of the live screen, without trailing blanks.</summary>
    internal string RowText(int row) => Text(_screen[row], 0, Cols);

    internal Cell CellAt(int col, int row) => _screen[row][col];

    internal (int Col, int Row) CursorAt => (_x, _y);

    internal bool OnAlternateScreen => _screen == _alt;

    private static string Text(Cell[] row, int from, int to)
    {
        var text = new StringBuilder();
        for (var i = from; i < Math.Min(to, row.Length); i++)
            if (row[i].Rune >= 0) text.Append(row[i].Rune == 0 ? " " : char.ConvertFromUtf32(row[i].Rune));
        return text.ToString().TrimEnd();
    }
    #endregion

    #region Keys, pastes, selection
    private void Send(string text, bool typed = true)
    {
        if (!AcceptsInput)
            return;
        if (typed && _offset != 0)
        {
            _offset = 0;
            InvalidateVisual();
        }
        Input?.Invoke(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Answers to the programs' queries (device attributes, cursor position).</summary>
    private void Reply(string text) => Send(text, typed: false);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var mods = e.KeyModifiers;
        var ctrlShift = (mods & (KeyModifiers.Control | KeyModifiers.Shift)) == (KeyModifiers.Control | KeyModifiers.Shift);
        if (ctrlShift && e.Key == Key.C) Copy();
        else if ((ctrlShift && e.Key == Key.V) || (mods == KeyModifiers.Shift && e.Key == Key.Insert)) Paste();
        else if (mods == KeyModifiers.Shift && e.Key is Key.PageUp or Key.PageDown) ScrollView(e.Key == Key.PageUp ? Rows - 1 : 1 - Rows);
        else if (KeyText(e.Key, mods, e.KeySymbol, _appCursor) is { } text)
        {
            // Ctrl and Alt chords are sent here; the text input some platforms also raise for them is dropped.
            _keySentText = (mods & (KeyModifiers.Control | KeyModifiers.Alt)) != 0;
            Send(text);
        }
        else return;
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        _keySentText = false;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        var text = e.Text;
        if (!_keySentText && !string.IsNullOrEmpty(text) && text[0] >= ' ' && text[0] != 0x7f)
            Send(text);
        _keySentText = false;
        e.Handled = true;
    }

    /// <summary>What xterm sends for a key that is not plain text; null for the keys that come as text input.</summary>
    private static string? KeyText(Key key, KeyModifiers mods, string? symbol, bool applicationCursor)
    {
        bool shift = mods.HasFlag(KeyModifiers.Shift), alt = mods.HasFlag(KeyModifiers.Alt), ctrl = mods.HasFlag(KeyModifiers.Control);
        var m = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);
        string Arrow(char final) => m > 1 ? $"\x1b[1;{m}{final}" : (applicationCursor ? "\x1bO" : "\x1b[") + final;
        string Tilde(int code) => m > 1 ? $"\x1b[{code};{m}~" : $"\x1b[{code}~";
        var escape = alt ? "\x1b" : "";
        switch (key)
        {
            case Key.Up: return Arrow('A');
            case Key.Down: return Arrow('B');
            case Key.Right: return Arrow('C');
            case Key.Left: return Arrow('D');
            case Key.Home: return Arrow('H');
            case Key.End: return Arrow('F');
            case Key.Insert: return Tilde(2);
            case Key.Delete: return Tilde(3);
            case Key.PageUp: return Tilde(5);
            case Key.PageDown: return Tilde(6);
            case >= Key.F1 and <= Key.F4: return m > 1 ? $"\x1b[1;{m}{(char)('P' + (key - Key.F1))}" : "\x1bO" + (char)('P' + (key - Key.F1));
            case >= Key.F5 and <= Key.F12: return Tilde(new[] { 15, 17, 18, 19, 20, 21, 23, 24 }[key - Key.F5]);
            case Key.Enter: return escape + "\r";
            case Key.Back: return escape + (ctrl ? "\b" : "\x7f");
            case Key.Tab: return shift ? "\x1b[Z" : escape + "\t";
            case Key.Escape: return "\x1b";
        }
        // Ctrl+Alt with a character other than a letter is AltGr on Windows: the character comes as text.
        if (ctrl && alt && symbol is { Length: > 0 } && symbol[0] >= ' ' && !char.IsAsciiLetter(symbol[0]))
            return null;
        if (ctrl)
        {
            var control = key switch
            {
                >= Key.A and <= Key.Z => (char)(key - Key.A + 1),
                Key.Space or Key.D2 => '\0',
                Key.OemOpenBrackets or Key.D3 => '\x1b',
                Key.OemPipe or Key.OemBackslash or Key.D4 => '\x1c',
                Key.OemCloseBrackets or Key.D5 => '\x1d',
                Key.D6 => '\x1e',
                Key.OemMinus or Key.D7 => '\x1f',
                Key.D8 => '\x7f',
                _ => (char?)null,
            };
            return control is null ? null : escape + control;
        }
        return alt && symbol is { Length: > 0 } && symbol[0] >= ' ' ? escape + symbol : null;
    }

    private async void Paste()
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard || await clipboard.TryGetTextAsync() is not { Length: > 0 } text)
            return;
        // Lines end with Enter; bracketed, the shell takes the paste as text rather than as typed commands.
        text = text.Replace("\r\n", "\r").Replace('\n', '\r');
        Send(_bracketedPaste ? "\x1b[200~" + text.Replace("\x1b[201~", "") + "\x1b[201~" : text);
    }

    private async void Copy()
    {
        if (SelectedText() is { Length: > 0 } text && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    private ((int Line, int Col) From, (int Line, int Col) To)? Selection =>
        _selectFrom is { } a && _selectTo is { } b && a != b ? (a.CompareTo(b) < 0 ? (a, b) : (b, a)) : null;

    internal string? SelectedText()
    {
        if (Selection is not { } selection)
            return null;
        var (from, to) = selection;
        var text = new StringBuilder();
        for (var line = from.Line; line <= to.Line && line < _scrollback.Count + Rows; line++)
        {
            if (line > from.Line) text.Append('\n');
            text.Append(Text(Line(line), line == from.Line ? from.Col : 0, line == to.Line ? to.Col : int.MaxValue));
        }
        return text.ToString();
    }

    /// <summary>The cell boundary under a point, as a line of the scrollback and screen.</summary>
    private (int Line, int Col) Hit(Point at) =>
        (Math.Clamp((int)(at.Y / _cellHeight), 0, Rows - 1) + _scrollback.Count - _offset,
         Math.Clamp((int)Math.Round(at.X / _cellWidth), 0, Cols));

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || _cellWidth <= 0)
            return;
        _selectFrom = _selectTo = Hit(e.GetPosition(this));
        _selecting = true;
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_selecting)
            return;
        _selectTo = Hit(e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _selecting = false;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var lines = (int)Math.Round(e.Delta.Y * 3);
        // Full-screen programs (less, vi) scroll with the cursor keys; the shell's screen scrolls back through its history.
        if (_screen == _alt)
            for (var i = Math.Abs(lines); i > 0; i--) Send(lines > 0 ? Arrow('A') : Arrow('B'));
        else ScrollView(lines);
        e.Handled = true;
        string Arrow(char final) => (_appCursor ? "\x1bO" : "\x1b[") + final;
    }

    private void ScrollView(int lines)
    {
        _offset = Math.Clamp(_offset + lines, 0, _screen == _main ? _scrollback.Count : 0);
        InvalidateVisual();
    }
    #endregion

    #region Size and drawing
    private Typeface Face(CellStyle style) =>
        new(Family, style.HasFlag(CellStyle.Italic) ? FontStyle.Italic : FontStyle.Normal, style.HasFlag(CellStyle.Bold) ? FontWeight.Bold : FontWeight.Normal);

    private FormattedText Shape(string text, CellStyle style, IBrush brush)
    {
        var shaped = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face(style), FontSize, brush);
        var decorations = new TextDecorationCollection();
        if (style.HasFlag(CellStyle.Underline)) decorations.AddRange(TextDecorations.Underline);
        if (style.HasFlag(CellStyle.Strike)) decorations.AddRange(TextDecorations.Strikethrough);
        if (decorations.Count > 0) shaped.SetTextDecorations(decorations);
        return shaped;
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        if (_cellWidth <= 0)
        {
            var sample = Shape("MMMMMMMMMM", 0, Brushes.White);
            (_cellWidth, _cellHeight) = (sample.WidthIncludingTrailingWhitespace / 10, Math.Ceiling(sample.Height));
        }
        if (_cellWidth > 0 && _cellHeight > 0)
            Resize(Math.Max(2, (int)(e.NewSize.Width / _cellWidth)), Math.Max(1, (int)(e.NewSize.Height / _cellHeight)));
    }

    private static uint[] BuildPalette()
    {
        var palette = new uint[256];
        uint[] basic = [0x000000, 0xcd3131, 0x0dbc79, 0xe5e510, 0x2472c8, 0xbc3fbc, 0x11a8cd, 0xe5e5e5,
                        0x666666, 0xf14c4c, 0x23d18b, 0xf5f543, 0x3b8eea, 0xd670d6, 0x29b8db, 0xffffff];
        basic.CopyTo(palette, 0);
        uint[] steps = [0, 95, 135, 175, 215, 255];
        for (var i = 0; i < 216; i++) palette[16 + i] = steps[i / 36] << 16 | steps[i / 6 % 6] << 8 | steps[i % 6];
        for (var i = 0; i < 24; i++)
        {
            var grey = (uint)(8 + i * 10);
            palette[232 + i] = grey << 16 | grey << 8 | grey;
        }
        return palette;
    }

    private static uint Rgb(int colour, Color otherwise, bool bright = false) => colour switch
    {
        0 => 0xff000000 | (uint)otherwise.R << 16 | (uint)otherwise.G << 8 | otherwise.B,
        <= 256 => 0xff000000 | Palette[colour - 1 + (bright && colour <= 8 ? 8 : 0)],
        _ => 0xff000000 | (uint)colour & 0xffffff,
    };

    private IBrush Brush(uint argb)
    {
        if (!_brushes.TryGetValue(argb, out var brush))
            _brushes[argb] = brush = new SolidColorBrush(Color.FromUInt32(argb));
        return brush;
    }

    /// <summary>A cell's colours as drawn: bold brightens the first eight, inverse, the cursor block and the selection swap or replace.</summary>
    private (uint Fg, uint Bg) Colours(Cell cell, bool inverse, bool selected)
    {
        var fg = Rgb(cell.Fg, DefaultFg, cell.Style.HasFlag(CellStyle.Bold));
        var bg = Rgb(cell.Bg, DefaultBg);
        if (cell.Style.HasFlag(CellStyle.Inverse) ^ inverse) (fg, bg) = (bg, fg);
        if (selected) bg = Rgb(0, SelectionBg);
        if (cell.Style.HasFlag(CellStyle.Dim)) fg = 0xff000000 | (fg >> 1 & 0x7f7f7f) + (bg >> 1 & 0x7f7f7f);
        if (cell.Style.HasFlag(CellStyle.Hidden)) fg = bg;
        return (fg, bg);
    }

    public override void Render(DrawingContext context)
    {
        var background = Rgb(0, DefaultBg);
        context.FillRectangle(Brush(background), new Rect(Bounds.Size));
        if (_cellWidth <= 0)
            return;
        var selection = Selection;
        var first = _scrollback.Count - _offset;
        var cursorCol = _offset == 0 && _cursorVisible && AcceptsInput ? Math.Min(_x, Cols - 1) : -1;
        var looks = new (uint Fg, uint Bg)[Cols + 1];
        var run = new StringBuilder();
        double X(int col) => Math.Round(col * _cellWidth);
        for (var row = 0; row < Rows; row++)
        {
            var line = Line(first + row);
            var y = row * _cellHeight;
            var cols = Math.Min(Cols, line.Length);
            for (var col = 0; col < cols; col++)
            {
                var selected = selection is { } s && (first + row, col).CompareTo(s.From) >= 0 && (first + row, col).CompareTo(s.To) < 0;
                looks[col] = Colours(line[col], row == _y && col == cursorCol && IsFocused, selected);
            }
            looks[cols] = (0, background);
            // Backgrounds first, each stretch of one colour as one rectangle on whole pixels, so no seams show between cells.
            for (int col = 0, start = 0; col <= cols; col++)
            {
                if (col < cols && looks[col].Bg == looks[start].Bg)
                    continue;
                if (looks[start].Bg != background)
                    context.FillRectangle(Brush(looks[start].Bg), new Rect(X(start), y, X(col) - X(start), _cellHeight));
                start = col;
            }
            // Then the text: plain ASCII of one look as one run; any other character on its own, so it keeps its cell.
            var runStart = 0;
            (uint Fg, CellStyle Style) runLook = default;
            void Flush(int next)
            {
                if (run.ToString().Trim().Length > 0)
                    context.DrawText(Shape(run.ToString(), runLook.Style, Brush(runLook.Fg)), new Point(runStart * _cellWidth, y));
                run.Clear();
                runStart = next;
            }
            for (var col = 0; col < cols; col++)
            {
                var cell = line[col];
                if (cell.Rune < 0)
                    continue;
                var look = (looks[col].Fg, cell.Style & ~(CellStyle.Inverse | CellStyle.Dim | CellStyle.Hidden));
                var ascii = cell.Rune is 0 or (>= 0x20 and < 0x7f);
                if (!ascii || look != runLook || run.Length == 0)
                {
                    Flush(col);
                    runLook = look;
                }
                run.Append(cell.Rune == 0 ? " " : char.ConvertFromUtf32(cell.Rune));
                if (!ascii) Flush(col + 1);
            }
            Flush(0);
            if (row == _y && cursorCol >= 0 && !IsFocused)
                context.DrawRectangle(new Pen(Brush(Rgb(0, DefaultFg))), new Rect(X(cursorCol) + 0.5, y + 0.5, _cellWidth - 1, _cellHeight - 1));
        }
    }
    #endregion
}
