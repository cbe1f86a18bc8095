/*
 * Keeps a grid of characters sized to the element and draws it in fixed Consolas cells. Incoming
 * text runs through a small escape-sequence state machine that moves the cursor, erases and
 * scrolls. Write hands each character to Feed, which dispatches on _state to Escape, Csi or the
 * plain-text path; Csi parses the semicolon-separated parameters once the final byte arrives. Text
 * that arrives before the first layout is held in _early and replayed when Layout first sizes the
 * grid, right after Ready is raised. Keys go the other way: OnTextInput sends printable text and
 * OnKeyDown sends control codes and key sequences through Input.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MRemoteWin.Terminal;

/// <summary>
/// A terminal screen in its plainest working form, for what a remote shell sends with
/// TERM=xterm-256color: text, line feed, carriage return, backspace, tab, cursor movement, erasing,
/// scrolling and a scroll region. Sequences it does not draw, colours among them, are consumed and
/// never printed. Keys and typed text go out through <see cref="Input"/> as a terminal sends them.
/// </summary>
public sealed class TerminalView : FrameworkElement, IDisposable
{
    /// <summary>
    /// Parser state between characters: Escape after ESC, Csi inside ESC [, Osc inside ESC ] until
    /// BEL or ESC \, OscEscape after an ESC inside an OSC, and Charset for the one designator byte
    /// after ESC ( ) * or +.
    /// </summary>
    private enum State { Text, Escape, Csi, Osc, OscEscape, Charset }

    private readonly Typeface _typeface = new("Consolas");
    private readonly double _fontSize = 14;
    private readonly StringBuilder _parameters = new();
    /// <summary>What arrived before the first layout gave the screen its size.</summary>
    private readonly StringBuilder _early = new();
    /// <summary>
    /// One array per row, _rows arrays of _cols characters; scrolling swaps row arrays by
    /// reference, so an array can move between indices.
    /// </summary>
    private char[][] _cells = [];
    /// <summary>
    /// _x and _y are the zero-based cursor column and row. _top and _bottom are the inclusive rows
    /// of the scroll region. The saved pair serves ESC 7/8 and CSI s/u.
    /// </summary>
    private int _cols, _rows, _x, _y, _top, _bottom, _savedX, _savedY;
    private double _cellWidth, _cellHeight;
    /// <summary>
    /// _wrapPending is set after a character is written in the last column: the cursor stays there
    /// and wraps only when the next printable character arrives. _applicationCursor makes the arrow
    /// keys send ESC O instead of ESC [.
    /// </summary>
    private bool _wrapPending, _applicationCursor, _ready, _disposed;
    private State _state;

    public TerminalView()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        // The cell size is measured once from one glyph of the monospaced face, and every position
        // on screen is a multiple of it.
        var sample = Text("M");
        _cellWidth = sample.WidthIncludingTrailingWhitespace;
        _cellHeight = sample.Height;
        SizeChanged += (_, _) => Layout();
        MouseDown += (_, _) => FocusTerminal();
    }

    /// <summary>Text to send to the remote side: typed characters and the sequences of special keys.</summary>
    public event Action<string>? Input;

    /// <summary>The size in cells, once the view is first laid out.</summary>
    public event Action<int, int>? Ready;

    /// <summary>The new size in cells, on each later change.</summary>
    public event Action<int, int>? Resized;

    /// <summary>The view could not show what it was given.</summary>
    public event Action<string>? Failed;

    public void FocusTerminal()
    {
        Focus();
        Keyboard.Focus(this);
    }

    public void Write(string text)
    {
        if (_disposed) return;
        // _cols stays zero until the first Layout, so there is no grid to write into yet.
        if (_cols == 0)
        {
            _early.Append(text);
            return;
        }
        try
        {
            // An exception stops the rest of this chunk and goes out through Failed; the screen is
            // still redrawn with whatever was written before it.
            foreach (var c in text) Feed(c);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or FormatException)
        {
            Failed?.Invoke(e.Message);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Clearing the events stops any further output, size or failure notices, and Write ignores
    /// text from now on.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Input = null;
        Ready = null;
        Resized = null;
        Failed = null;
    }

    private FormattedText Text(string text) => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        _typeface, _fontSize, Brushes.Gainsboro, 1.0);

    private void Layout()
    {
        // Whole cells only, and at least one each way: a 100 by 50 pixel area with 8 by 16 pixel
        // cells gives 12 columns and 3 rows.
        var cols = Math.Max(1, (int)(ActualWidth / _cellWidth));
        var rows = Math.Max(1, (int)(ActualHeight / _cellHeight));
        // A size change that leaves the cell count the same leaves the grid untouched.
        if (cols == _cols && rows == _rows) return;
        var old = _cells;
        _cells = new char[rows][];
        for (var r = 0; r < rows; r++)
        {
            _cells[r] = new char[cols];
            Array.Fill(_cells[r], ' ');
            // The bottom rows are kept, where the cursor and the newest text are.
            var from = old.Length - rows + r;
            // Going from 24 old rows to 20, new row 0 takes old row 4. Going to 30, new rows 0 to
            // 5 have no source row and stay blank.
            if (from >= 0 && from < old.Length)
                Array.Copy(old[from], _cells[r], Math.Min(cols, old[from].Length));
        }
        // The cursor and the saved cursor move with the kept rows and stay on the screen.
        var shift = old.Length == 0 ? 0 : rows - old.Length;
        // From 24 rows to 20 the shift is -4, so a cursor on row 23 lands on row 19. Growing adds
        // the difference instead, and the first layout shifts nothing.
        _y = Math.Clamp(_y + shift, 0, rows - 1);
        _savedY = Math.Clamp(_savedY + shift, 0, rows - 1);
        _x = Math.Min(_x, cols - 1);
        _savedX = Math.Min(_savedX, cols - 1);
        (_cols, _rows, _top, _bottom) = (cols, rows, 0, rows - 1);
        InvalidateVisual();
        // Layout can still run after Dispose, so no event is raised then.
        if (_disposed) return;
        if (_ready) Resized?.Invoke(cols, rows);
        else
        {
            _ready = true;
            Ready?.Invoke(cols, rows);
            // Ready is raised before the buffered text is replayed, so a listener learns the size
            // first.
            if (_early.Length == 0) return;
            var early = _early.ToString();
            _early.Clear();
            Write(early);
        }
    }

    protected override void OnRender(DrawingContext context)
    {
        // Each row is drawn as one string. The cursor is a translucent block, shown only while the
        // view has keyboard focus.
        context.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        for (var r = 0; r < _rows; r++)
            context.DrawText(Text(new string(_cells[r])), new Point(0, r * _cellHeight));
        if (IsKeyboardFocused)
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x90, 0xDC, 0xDC, 0xDC)), null,
                new Rect(_x * _cellWidth, _y * _cellHeight, _cellWidth, _cellHeight));
    }

    /// <summary>
    /// A focus change only shows or hides the cursor block.
    /// </summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) => InvalidateVisual();

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) => InvalidateVisual();

    // ---- what arrives ----------------------------------------------------------------------

    private void Feed(char c)
    {
        // In any state but Text the character is used up here and the method returns; only Text
        // reaches the second switch.
        switch (_state)
        {
            case State.Escape:
                Escape(c);
                return;
            case State.Csi:
                // Parameters and intermediates until the final byte.
                if (c is >= '0' and <= '?' || c is >= ' ' and <= '/') _parameters.Append(c);
                else
                {
                    // The final byte ends the sequence: for ESC [ 1 2 ; 5 H the characters 1, 2, ;
                    // and 5 are collected, and H runs Csi with "12;5".
                    Csi(c, _parameters.ToString());
                    _state = State.Text;
                }
                return;
            case State.Osc:
                // An OSC ends on BEL or on ESC \; everything in between is dropped.
                if (c == '\a') _state = State.Text;
                else if (c == '\x1b') _state = State.OscEscape;
                return;
            case State.OscEscape:
                // Any other character after an ESC inside an OSC goes back to the OSC body.
                _state = c == '\\' ? State.Text : State.Osc;
                return;
            case State.Charset:
                _state = State.Text;
                return;
        }
        switch (c)
        {
            case '\x1b': _state = State.Escape; break;
            case '\r': _x = 0; _wrapPending = false; break;
            case '\n' or '\v' or '\f': LineFeed(); break;
            case '\b': _x = Math.Max(0, _x - 1); _wrapPending = false; break;
            // Tab stops fall every 8 columns, capped at the last column: from column 5 to 8, and
            // from 17 to 24.
            case '\t': _x = Math.Min(_cols - 1, (_x / 8 + 1) * 8); break;
            default:
                // Other control characters, BEL among them, are dropped.
                if (char.IsControl(c)) break;
                // The deferred wrap: the cursor moves to the start of the next line, scrolling
                // when it was on the bottom margin, before this character is placed.
                if (_wrapPending)
                {
                    _x = 0;
                    LineFeed();
                }
                _cells[_y][_x] = c;
                if (_x == _cols - 1) _wrapPending = true;
                else _x++;
                break;
        }
    }

    private void Escape(char c)
    {
        // Every escape ends in Text unless a case below picks another state; unknown final
        // characters are dropped.
        _state = State.Text;
        switch (c)
        {
            case '[': _parameters.Clear(); _state = State.Csi; break;
            case ']': _state = State.Osc; break;
            case '(' or ')' or '*' or '+': _state = State.Charset; break;
            case '7': (_savedX, _savedY) = (_x, _y); break;
            case '8': (_x, _y) = (_savedX, _savedY); break;
            case 'D': LineFeed(); break;
            case 'E': _x = 0; LineFeed(); break;
            case 'M':
                // Reverse index: on the top margin the region scrolls down one line instead of
                // moving the cursor.
                if (_y == _top) Scroll(-1);
                else _y = Math.Max(0, _y - 1);
                break;
            // A full reset of what this view tracks: a blank screen, the cursor at the top left
            // and the whole screen as scroll region.
            case 'c': Erase(0, 0, _rows - 1, _cols - 1); (_x, _y, _top, _bottom) = (0, 0, 0, _rows - 1); break;
        }
    }

    private void Csi(char final, string text)
    {
        var isPrivate = text.StartsWith('?');
        // Private markers are stripped, and empty or non-numeric parameters count as 0, so "5;;3"
        // gives 5, 0 and 3.
        var values = text.TrimStart('?', '>', '=').Split(';')
            .Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0).ToArray();
        // A missing or zero parameter takes the fallback, 1 unless given: CSI A and CSI 0 A both
        // move up one row.
        int Arg(int index, int fallback = 1) => index < values.Length && values[index] > 0 ? values[index] : fallback;
        // Every CSI cancels a pending wrap, including the ones this view ignores.
        _wrapPending = false;
        switch (final)
        {
            // Up stops at the top margin when the cursor is inside or below the region, and at row
            // 0 when it is above it.
            case 'A': _y = Math.Max(_y < _top ? 0 : _top, _y - Arg(0)); break;
            // Down stops at the bottom margin, or at the last row when the cursor is already below
            // the region.
            case 'B': _y = Math.Min(_y > _bottom ? _rows - 1 : _bottom, _y + Arg(0)); break;
            case 'C': _x = Math.Min(_cols - 1, _x + Arg(0)); break;
            case 'D': _x = Math.Max(0, _x - Arg(0)); break;
            case 'E': _x = 0; _y = Math.Min(_rows - 1, _y + Arg(0)); break;
            case 'F': _x = 0; _y = Math.Max(0, _y - Arg(0)); break;
            // Rows and columns in sequences are one-based: CSI 10 G puts the cursor on column
            // index 9.
            case 'G' or '`': _x = Math.Clamp(Arg(0) - 1, 0, _cols - 1); break;
            case 'd': _y = Math.Clamp(Arg(0) - 1, 0, _rows - 1); break;
            case 'H' or 'f':
                _y = Math.Clamp(Arg(0) - 1, 0, _rows - 1);
                _x = Math.Clamp(Arg(1) - 1, 0, _cols - 1);
                break;
            case 'J':
                // Here the default is 0, not 1. Mode 0 erases from the cursor to the end, 1 from
                // the start through the cursor, and anything else the whole screen.
                switch (Arg(0, 0))
                {
                    case 0: Erase(_y, _x, _rows - 1, _cols - 1); break;
                    case 1: Erase(0, 0, _y, _x); break;
                    default: Erase(0, 0, _rows - 1, _cols - 1); break;
                }
                break;
            case 'K':
                switch (Arg(0, 0))
                {
                    case 0: Array.Fill(_cells[_y], ' ', _x, _cols - _x); break;
                    case 1: Array.Fill(_cells[_y], ' ', 0, _x + 1); break;
                    default: Array.Fill(_cells[_y], ' '); break;
                }
                break;
            // Erase characters: blanks n cells from the cursor without shifting, stopping at the
            // end of the row.
            case 'X': Array.Fill(_cells[_y], ' ', _x, Math.Min(Arg(0), _cols - _x)); break;
            case 'P':
            {
                // Delete characters: with 80 columns, the cursor at 10 and n = 3, cells 13 to 79
                // move to 10 to 76, and 77 to 79 are blanked.
                var n = Math.Min(Arg(0), _cols - _x);
                Array.Copy(_cells[_y], _x + n, _cells[_y], _x, _cols - _x - n);
                Array.Fill(_cells[_y], ' ', _cols - n, n);
                break;
            }
            case '@':
            {
                // Insert characters, the reverse shift: cells pushed past the last column are
                // lost, and n blanks open at the cursor.
                var n = Math.Min(Arg(0), _cols - _x);
                Array.Copy(_cells[_y], _x, _cells[_y], _x + n, _cols - _x - n);
                Array.Fill(_cells[_y], ' ', _x, n);
                break;
            }
            case 'L' or 'M':
                // Insert and delete lines work only inside the scroll region. They scroll the part
                // of it from the cursor row down, then restore the top margin.
                if (_y < _top || _y > _bottom) break;
                var (top, count) = (_top, Arg(0));
                _top = _y;
                Scroll(final == 'L' ? -count : count);
                _top = top;
                break;
            case 'S': Scroll(Arg(0)); break;
            case 'T': Scroll(-Arg(0)); break;
            case 'r':
                _top = Math.Clamp(Arg(0) - 1, 0, _rows - 1);
                // A missing bottom parameter means the last row, and bottom is never above top.
                // Setting the region sends the cursor to the top left of the screen.
                _bottom = Math.Clamp(Arg(1, _rows) - 1, _top, _rows - 1);
                (_x, _y) = (0, 0);
                break;
            case 's': (_savedX, _savedY) = (_x, _y); break;
            case 'u': (_x, _y) = (_savedX, _savedY); break;
            // Private mode 1 switches the cursor keys to application mode. Modes 47, 1047 and 1049
            // blank the grid in both directions.
            case 'h' or 'l' when isPrivate:
                var on = final == 'h';
                foreach (var mode in values)
                {
                    if (mode == 1) _applicationCursor = on;
                    // The alternate screen starts empty.
                    if (mode is 47 or 1047 or 1049) Erase(0, 0, _rows - 1, _cols - 1);
                }
                break;
            // Colours and every other sequence are consumed without drawing.
        }
    }

    private void LineFeed()
    {
        _wrapPending = false;
        // On the bottom margin the region scrolls. Below the region the cursor moves down until
        // the last row and then stays.
        if (_y == _bottom) Scroll(1);
        else if (_y < _rows - 1) _y++;
    }

    /// <summary>Moves the lines of the scroll region up by <paramref name="lines"/>, or down when negative.</summary>
    private void Scroll(int lines)
    {
        // Rows are rotated by reference, one line per pass, and the reused row is blanked. A count
        // larger than the region is capped, so scrolling 100 lines in a 24-row region clears it in
        // 24 passes.
        var height = _bottom - _top + 1;
        var n = Math.Min(Math.Abs(lines), height);
        for (var i = 0; i < n; i++)
        {
            if (lines > 0)
            {
                var first = _cells[_top];
                Array.Copy(_cells, _top + 1, _cells, _top, height - 1);
                Array.Fill(first, ' ');
                _cells[_bottom] = first;
            }
            else
            {
                var last = _cells[_bottom];
                Array.Copy(_cells, _top, _cells, _top + 1, height - 1);
                Array.Fill(last, ' ');
                _cells[_top] = last;
            }
        }
    }

    /// <summary>
    /// Clears in reading order: the first row from fromCol, the last row through toCol, and whole
    /// rows in between. A single row clears just fromCol to toCol.
    /// </summary>
    private void Erase(int fromRow, int fromCol, int toRow, int toCol)
    {
        for (var r = fromRow; r <= toRow; r++)
        {
            var start = r == fromRow ? fromCol : 0;
            var end = r == toRow ? toCol : _cols - 1;
            if (end >= start) Array.Fill(_cells[r], ' ', start, end - start + 1);
        }
    }

    // ---- what goes out ---------------------------------------------------------------------

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        // Control characters come through OnKeyDown; Enter, Tab and Backspace among them.
        var text = new string(e.Text.Where(c => !char.IsControl(c)).ToArray());
        if (text.Length > 0)
        {
            Input?.Invoke(text);
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Windows reports AltGr as Ctrl+Alt; the text it types then arrives through OnTextInput.
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // In application cursor mode the arrows, Home and End send ESC O A and so on instead of
        // ESC [ A.
        var cursor = _applicationCursor ? "\x1bO" : "\x1b[";
        // Ctrl plus a letter gives its control code, Ctrl+A as 1 through Ctrl+Z as 26; Ctrl+Space
        // sends NUL and Ctrl+[ sends ESC. Ctrl+Tab and Ctrl+PageUp/PageDown get null and stay
        // unhandled.
        var sequence = key switch
        {
            Key.Up => cursor + "A",
            Key.Down => cursor + "B",
            Key.Right => cursor + "C",
            Key.Left => cursor + "D",
            Key.Home => cursor + "H",
            Key.End => cursor + "F",
            Key.Enter => "\r",
            Key.Back => "\x7f",
            Key.Tab when !control => "\t",
            Key.Escape => "\x1b",
            Key.Insert => "\x1b[2~",
            Key.Delete => "\x1b[3~",
            // Ctrl+PageUp and Ctrl+PageDown change the panel.
            Key.PageUp when !control => "\x1b[5~",
            Key.PageDown when !control => "\x1b[6~",
            Key.F1 => "\x1bOP",
            Key.F2 => "\x1bOQ",
            Key.F3 => "\x1bOR",
            Key.F4 => "\x1bOS",
            Key.F5 => "\x1b[15~",
            Key.F6 => "\x1b[17~",
            Key.F7 => "\x1b[18~",
            Key.F8 => "\x1b[19~",
            Key.F9 => "\x1b[20~",
            Key.F10 => "\x1b[21~",
            Key.F11 => "\x1b[23~",
            Key.F12 => "\x1b[24~",
            >= Key.A and <= Key.Z when control => ((char)(key - Key.A + 1)).ToString(),
            Key.Space when control => "\0",
            Key.OemOpenBrackets when control => "\x1b",
            _ => null,
        };
        // Keys with no sequence stay unhandled, so they can still produce OnTextInput or reach
        // other handlers.
        if (sequence is null) return;
        Input?.Invoke(sequence);
        e.Handled = true;
    }
}
