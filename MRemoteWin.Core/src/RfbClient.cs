namespace MRemoteWin.Core;

/// <summary>
/// The client side of the RFB protocol a VNC server speaks (RFC 6143, protocol version 3.8), as a
/// pure message state machine. No sockets, no threads, no clock and no UI, so the whole handshake
/// can be tested byte for byte.
/// Bytes go in through <see cref="Receive"/>; the bytes that must go back out, and what happened,
/// come out. Protocols 3.3 and 3.7 are understood as well.
/// </summary>
public sealed class RfbClient
{
    /// <summary>A side of the framebuffer no server is believed to have; a guard against a peer
    /// announcing an absurd screen size, not a limit of this class.</summary>
    public const int MaxSide = 16_384;

    private enum Phase
    {
        Version,
        SecurityCount,    // 3.7: u8 count, then that many u8 security types
        SecurityTypes,
        Security33,       // 3.3: the chosen type, sent by the server as a u32
        Challenge,
        SecurityResult,   // u32: 0 = OK
        FailureReason,    // u32 length, then the reason text
        ServerInit,
        Message,          // the type byte that opens every server message
        Update,           // FramebufferUpdate rectangles
        Hextile,          // the tiles of one Hextile rectangle
        Closed
    }

    /// <summary>A protocol breach, carried to the RfbFailure the peer reported (or to a generic one).</summary>
    private sealed class ProtocolException(RfbFailure failure) : Exception
    {
        public RfbFailure Failure => failure;
    }

    // the encodings offered: CopyRect, Hextile, Raw, DesktopSize, LastRect
    private static readonly int[] Encodings = [1, 5, 0, -223, -224];

    private readonly string? _password;
    private Phase _phase = Phase.Version;
    private int _minor = 8;
    private int _securityCount;
    private bool _failureIsAuth;
    private int _remaining;

    // the Hextile rectangle being read, tile by tile
    private (int X, int Y, int W, int H) _hexRect;
    private int _tile;
    private uint _background;
    private uint _foreground;

    // the inbound byte stream, kept as bytes: a rectangle may be split anywhere
    private byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;
    private int _pos;     // the read position, only moved to _start or _end after a complete read

    /// <param name="password">The VNC password; needed only when the server does not offer "None".</param>
    public RfbClient(string? password)
    {
        _password = password;
        Pixels = [];
        Name = "";
    }

    /// <summary>The framebuffer's size; 0x0 until ServerInit.</summary>
    public int Width { get; private set; }
    /// <summary>The framebuffer's size; 0x0 until ServerInit.</summary>
    public int Height { get; private set; }

    /// <summary>
    /// The framebuffer, row-major, <see cref="Width"/> × <see cref="Height"/>, red at bit 16.
    /// This instance is kept and filled in place; a ServerInit resize and a DesktopSize rectangle both
    /// REPLACE it, so a caller that reads this across events must re-read it, not hold it.
    /// </summary>
    public uint[] Pixels { get; private set; }

    /// <summary>The peer's name, from ServerInit; empty until then.</summary>
    public string Name { get; private set; }

    /// <summary>ServerInit has been received and the connection has not failed or closed.</summary>
    public bool IsRunning => _phase is Phase.Message or Phase.Update or Phase.Hextile;

    /// <summary>
    /// Feed bytes that arrived from the connection.
    ///
    /// <see cref="Output"/>: the bytes the connection must send, already produced -- send them in
    /// order and exactly once, even on the call that reports <see cref="RfbEvent.Failed"/>.
    /// After a failure this returns nothing.
    ///
    /// <see cref="Events"/>: what happened, in the order it must be applied to the window.
    /// </summary>
    public (byte[] Output, List<RfbEvent> Events) Receive(ReadOnlySpan<byte> bytes)
    {
        // Held bytes from earlier calls stay in front of the new ones, so a message split across
        // reads is parsed as one.
        Append(bytes);
        var output = new List<byte>();
        var events = new List<RfbEvent>();
        try
        {
            // read from _start; advance _start only over what has been fully processed, so a
            // partial rectangle waits in the array for the next call
            _pos = _start;
            // _start moves only after a Step returns true, so a Step that runs out of bytes leaves
            // nothing half-consumed.
            while (Step(output, events))
                _start = _pos;
            // Rewinding here means the next call starts at the first unprocessed byte, not
            // wherever a failed read stopped.
            _pos = _start;
        }
        catch (ProtocolException failure)
        {
            // Once Closed, Step returns false at once, so later Receive calls produce no output
            // and no events.
            _phase = Phase.Closed;
            events.Add(new RfbEvent.Failed(failure.Failure));
        }
        return (output.ToArray(), events);
    }

    private void Append(ReadOnlySpan<byte> bytes)
    {
        // Only the span from _start to _end is live; bytes before _start were already consumed and
        // may be overwritten.
        int buffered = _end - _start;
        if (_buffer.Length - _end < bytes.Length)
        {
            // not enough room at the end: slide what is held to the front rather than growing the
            // array, growing only when the held bytes themselves need it
            if (_start > 0)
                Array.Copy(_buffer, _start, _buffer, 0, buffered);
            // After the slide the live bytes begin at index 0; with a zero _start this just
            // renames the same span.
            _end = buffered;
            _start = 0;
            if (_buffer.Length - _end < bytes.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _end + bytes.Length));
        }
        bytes.CopyTo(_buffer.AsSpan(_end));
        _end += bytes.Length;
    }

    // -- gestures: the encoded message to send, or nothing when the session is not up ---------

    /// <summary>RFC 6143 §7.5.4: an X keysym and whether the key is down.</summary>
    public byte[] Key(uint keysym, bool down)
    {
        if (!IsRunning)
            return [];
        var output = new List<byte> { 4, (byte)(down ? 1 : 0), 0, 0 };
        output.AddRange(Be32(keysym));
        return [.. output];
    }

    /// <summary>RFC 6143 §7.5.5. The coordinates are clamped to the screen; buttons are a bit mask
    /// (bit 0 left, bit 1 middle, bit 2 right).</summary>
    public byte[] Pointer(int x, int y, byte buttons)
    {
        if (!IsRunning)
            return [];
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);
        var output = new List<byte> { 5, buttons };
        output.AddRange(Be16(x));
        output.AddRange(Be16(y));
        return [.. output];
    }

    /// <summary>RFC 6143 §7.5.6: Latin-1. A character Latin-1 cannot carry is '?'.</summary>
    public byte[] Clipboard(string text)
    {
        if (!IsRunning)
            return [];
        byte[] latin1 = text.EnumerateRunes().Select(r => r.Value < 256 ? (byte)r.Value : (byte)'?').ToArray();
        var output = new List<byte> { 6, 0, 0, 0 };
        output.AddRange(Be32((uint)latin1.Length));
        output.AddRange(latin1);
        return [.. output];
    }

    /// <summary>A non-incremental FramebufferUpdateRequest, for the view to repaint itself from.</summary>
    public byte[] Refresh()
    {
        if (!IsRunning)
            return [];
        return UpdateRequest(incremental: false);
    }

    // -- the byte stream ------------------------------------------------------------------------

    private bool Available(int n) => _end - _pos >= n;

    /// <summary>
    /// Every reader here assumes the caller checked Available first; none of them checks bounds
    /// itself.
    /// </summary>
    private byte U8() => _buffer[_pos++];

    private int U16()
    {
        int value = (_buffer[_pos] << 8) | _buffer[_pos + 1];
        _pos += 2;
        return value;
    }

    private uint U32()
    {
        // The shift into bit 31 can go negative as an int; the cast to uint keeps the same 32
        // bits.
        int value = (_buffer[_pos] << 24) | (_buffer[_pos + 1] << 16) | (_buffer[_pos + 2] << 8) | _buffer[_pos + 3];
        _pos += 4;
        return (uint)value;
    }

    private uint Pixel()  // the framebuffer format is 32bpp, depth 24, little-endian (SetPixelFormat): b,g,r,x
    {
        // The fourth byte is padding and is skipped, so the alpha bits are always 0. For example
        // b=0x10, g=0x20, r=0x30 gives 0x00302010.
        int value = _buffer[_pos] | (_buffer[_pos + 1] << 8) | (_buffer[_pos + 2] << 16);
        _pos += 4;
        return (uint)value;
    }

    private byte[] Bytes(int n)
    {
        byte[] value = _buffer.AsSpan(_pos, n).ToArray();
        _pos += n;
        return value;
    }

    private static string Latin1(byte[] data) => System.Text.Encoding.Latin1.GetString(data);

    private static ProtocolException Fail(RfbFailureKind kind, string detail = "") => new(new RfbFailure(kind, detail));

    /// <summary>One message's worth of progress; false when there are not enough bytes yet, or the
    /// connection is over (Closed yields nothing, so this cannot loop forever).</summary>
    private bool Step(List<byte> output, List<RfbEvent> events)
    {
        // Branches that find a message only partly present reset _pos to mark, so the whole
        // message is read again once more bytes arrive.
        int mark = _pos;
        switch (_phase)
        {
            case Phase.Closed:
                return false;

            case Phase.Version:  // RFC 6143 §7.1.1: the peer opens with its version
                if (!Available(12)) return false;
                string version = System.Text.Encoding.ASCII.GetString(Bytes(12));
                // The check expects "RFB xxx.yyy\n", with three-digit major and minor at offsets 4
                // and 8; anything else counts as not being a VNC server.
                if (!version.StartsWith("RFB ", StringComparison.Ordinal) || !version.EndsWith('\n')
                    || !int.TryParse(version.AsSpan(4, 3), out int peerMajor)
                    || !int.TryParse(version.AsSpan(8, 3), out int peerMinor)
                    || peerMajor < 3)
                    throw Fail(RfbFailureKind.ProtocolError, CoreStrings.VncNotAServer);
                // 3.8 from 3.8 up, 3.7 for 3.7, 3.3 for anything else (RFC 6143 §7.1.1)
                _minor = peerMajor > 3 || peerMinor >= 8 ? 8 : peerMinor == 7 ? 7 : 3;
                output.AddRange(System.Text.Encoding.ASCII.GetBytes($"RFB 003.00{_minor}\n"));
                // Version 3.3 has no list of security types; the server names a single type as a
                // u32 instead.
                _phase = _minor == 3 ? Phase.Security33 : Phase.SecurityCount;
                return true;

            case Phase.Security33:  // RFC 6143 §7.1.2: the server CHOOSES; the client obeys
                if (!Available(4)) return false;
                uint type = U32();
                switch (type)
                {
                    case 0:  // connection failed; the reason follows
                        // This failure comes before any authentication, so it is reported as
                        // Refused, not AuthenticationFailed.
                        _failureIsAuth = false;
                        _phase = Phase.FailureReason;
                        break;
                    case 1:
                        Chose(1, output);
                        break;
                    case 2:
                        Chose(2, output);
                        break;
                    default:
                        // Only the low byte of the unknown type appears in the detail text.
                        throw Fail(RfbFailureKind.UnsupportedSecurity, $"{(byte)type}");
                }
                return true;

            case Phase.SecurityCount:  // RFC 6143 §7.1.2
                if (!Available(1)) return false;
                _securityCount = U8();
                // A count of zero is how the server signals failure; the reason text follows.
                if (_securityCount == 0)
                {
                    _failureIsAuth = false;
                    _phase = Phase.FailureReason;
                }
                else
                    _phase = Phase.SecurityTypes;
                return true;

            case Phase.SecurityTypes:
                if (!Available(_securityCount)) return false;
                byte[] offered = Bytes(_securityCount);
                // None is preferred over VNC authentication whenever the server offers both.
                int chosen = offered.Contains((byte)1) ? 1    // None
                           : offered.Contains((byte)2) ? 2    // VNC authentication
                           : 0;
                if (chosen == 0)
                    throw Fail(RfbFailureKind.UnsupportedSecurity, string.Join(", ", offered));
                // Under 3.7 and later the client must echo the chosen type back as a single byte.
                output.Add((byte)chosen);
                Chose(chosen, output);
                return true;

            case Phase.Challenge:  // RFC 6143 §7.2.2: a 16-byte challenge
                if (!Available(16)) return false;
                // A missing password is caught earlier in Chose, so the empty-string fallback only
                // guards against null.
                try { output.AddRange(VncAuthentication.Response(Bytes(16), _password ?? "")); }
                catch (InvalidOperationException problem) { throw Fail(RfbFailureKind.ProtocolError, problem.Message); }
                _phase = Phase.SecurityResult;
                return true;

            case Phase.SecurityResult:  // RFC 6143 §7.1.3
                if (!Available(4)) return false;
                if (U32() == 0)
                {
                    // A shared-flag of 1 asks the server to keep other viewers connected.
                    output.Add(0x01);  // ClientInit, shared
                    _phase = Phase.ServerInit;
                }
                else if (_minor >= 8)  // §7.1.3: on 3.8 a failure reason follows; before that it is not sent
                {
                    // The flag makes the reason that follows surface as AuthenticationFailed, not
                    // Refused.
                    _failureIsAuth = true;
                    _phase = Phase.FailureReason;
                }
                else
                    throw Fail(RfbFailureKind.AuthenticationFailed);
                return true;

            case Phase.FailureReason:  // RFC 6143 §7.1.3
                if (!Available(4)) return false;
                uint reasonLength = U32();
                // The 64 KiB cap also keeps the later cast to int from going negative.
                if (reasonLength > 1 << 16)
                    throw Fail(RfbFailureKind.ProtocolError, $"reason length {reasonLength}");
                if (!Available((int)reasonLength))
                {
                    // The length u32 was already consumed; rewinding lets it be read again
                    // together with the text.
                    _pos = mark;
                    return false;
                }
                string reason = Latin1(Bytes((int)reasonLength));
                throw Fail(_failureIsAuth ? RfbFailureKind.AuthenticationFailed : RfbFailureKind.Refused, reason);

            case Phase.ServerInit:  // RFC 6143 §7.3.2
                if (!Available(2 + 2 + 16 + 4)) return false;
                int width = U16();
                int height = U16();
                // The server's format is ignored because SetPixelFormat below tells the server
                // which format to send.
                _pos += 16;  // the server's own pixel format -- discarded, the client sets its own
                uint nameLength = U32();
                if (nameLength > 1 << 16)
                    throw Fail(RfbFailureKind.ProtocolError, $"name length {nameLength}");
                if (!Available((int)nameLength))
                {
                    _pos = mark;
                    return false;
                }
                byte[] nameBytes = Bytes((int)nameLength);
                try { Name = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(nameBytes); }
                catch (System.Text.DecoderFallbackException) { Name = Latin1(nameBytes); }  // a server speaking a legacy codepage: show what was sent, not a hole
                // Resize must run before UpdateRequest, since the request uses Width and Height.
                Resize(width, height);
                output.AddRange(SetPixelFormat());
                output.AddRange(SetEncodings());
                output.AddRange(UpdateRequest(incremental: false));
                _phase = Phase.Message;
                events.Add(new RfbEvent.Ready(Name, width, height));
                return true;

            case Phase.Message:  // RFC 6143 §7.6
                if (!Available(1)) return false;
                switch (U8())
                {
                    case 0:  // FramebufferUpdate
                        // The 3 bytes are one padding byte and the u16 rectangle count.
                        if (!Available(3))
                        {
                            _pos = mark;
                            return false;
                        }
                        _pos += 1;  // padding
                        _remaining = U16();
                        _phase = Phase.Update;
                        break;
                    case 1:  // SetColourMapEntries -- skipped, the pixel format is truecolour
                        if (!Available(5))
                        {
                            _pos = mark;
                            return false;
                        }
                        _pos += 3;
                        int count = U16();
                        // Each colour map entry is three u16 values, 6 bytes in all.
                        if (!Available(count * 6))
                        {
                            _pos = mark;
                            return false;
                        }
                        _pos += count * 6;
                        break;
                    case 2:  // Bell
                        events.Add(new RfbEvent.Bell());
                        break;
                    case 3:  // ServerCutText
                        if (!Available(7))
                        {
                            _pos = mark;
                            return false;
                        }
                        _pos += 3;
                        uint length = U32();
                        if (length > 10 * 1024 * 1024)  // a hostile peer must not make the client allocate 4 GiB
                            throw Fail(RfbFailureKind.ProtocolError, $"clipboard length {length}");
                        if (!Available((int)length))
                        {
                            _pos = mark;
                            return false;
                        }
                        events.Add(new RfbEvent.Clipboard(Latin1(Bytes((int)length))));
                        break;
                    default:
                        throw Fail(RfbFailureKind.ProtocolError, $"message type {_buffer[_pos - 1]}");
                }
                return true;

            case Phase.Update:  // RFC 6143 §7.6.1: each rectangle carries its own encoding
                // With the update finished, an incremental request goes out at once, so the server
                // keeps sending changes.
                if (_remaining <= 0)
                {
                    output.AddRange(UpdateRequest(incremental: true));
                    _phase = Phase.Message;
                    return true;
                }
                if (!Available(12))
                    return false;
                int x = U16();
                int y = U16();
                int w = U16();
                int h = U16();
                // For example, 0xFFFFFF21 reads as -223, DesktopSize.
                int encoding = (int)U32();  // reinterpreted as i32: the negative values ARE the pseudo-encodings
                switch (encoding)
                {
                    case -223:  // DesktopSize
                        // Resize replaces Pixels, so a caller holding the old array sees stale
                        // data.
                        Resize(w, h);
                        events.Add(new RfbEvent.Resized(w, h));
                        _remaining--;
                        break;

                    case -224:  // LastRect
                        // LastRect has no pixel data; setting the count to zero ends the update
                        // even when the header count was larger.
                        _remaining = 0;  // nothing follows
                        break;

                    case 0:  // Raw
                        Check(x, y, w, h);
                        // With w and h at most MaxSide after Check, w*h*4 stays within int range.
                        if (!Available(w * h * 4))
                        {
                            _pos = mark;
                            return false;
                        }
                        for (int row = 0; row < h; row++)
                        {
                            int to = (y + row) * Width + x;
                            for (int column = 0; column < w; column++)
                                Pixels[to++] = Pixel();
                        }
                        events.Add(new RfbEvent.Updated(x, y, w, h));
                        _remaining--;
                        break;

                    case 1:  // CopyRect
                    {
                        Check(x, y, w, h);
                        if (!Available(4))
                        {
                            _pos = mark;
                            return false;
                        }
                        int srcX = U16();
                        int srcY = U16();
                        if (!Contains(srcX, srcY, w, h))
                            throw Fail(RfbFailureKind.ProtocolError, "copy source outside the screen");
                        // RFC 6143 §7.7.2: when the source and destination overlap, the rows are
                        // copied bottom-up for a move down, so no row is overwritten before it is read
                        for (int row = 0; row < h; row++)
                        {
                            // For a move down the rows are taken from the last to the first. For
                            // example, with h=3 and y > srcY the order is 2, 1, 0. Each row copy
                            // uses Array.Copy, which handles a same-row overlap.
                            int source = (y > srcY ? h - 1 - row : row);
                            Array.Copy(Pixels, (srcY + source) * Width + srcX, Pixels, (y + source) * Width + x, w);
                        }
                        events.Add(new RfbEvent.Updated(x, y, w, h));
                        _remaining--;
                        break;
                    }

                    case 5:  // Hextile, RFC 6143 §7.7.4: tiles of 16x16
                        Check(x, y, w, h);
                        // _remaining is lowered now; the tiles that follow are counted through
                        // _tile and do not touch it.
                        _hexRect = (x, y, w, h);
                        _tile = 0;
                        _background = _foreground = 0;   // a rectangle starts with neither colour
                        _remaining--;
                        _phase = Phase.Hextile;
                        break;

                    default:
                        throw Fail(RfbFailureKind.ProtocolError, $"encoding {encoding}");
                }
                return true;

            case Phase.Hextile:  // RFC 6143 §7.7.4
                var (rx, ry, rw, rh) = _hexRect;
                // Edge tiles are smaller. For example, rw=40 gives 3 tiles across, and the last
                // one is 8 wide.
                int tilesAcross = (rw + 15) / 16;
                int tilesDown = (rh + 15) / 16;
                if (_tile >= tilesAcross * tilesDown)
                {
                    events.Add(new RfbEvent.Updated(rx, ry, rw, rh));
                    _phase = Phase.Update;
                    return true;
                }
                int tx = rx + _tile % tilesAcross * 16, ty = ry + _tile / tilesAcross * 16;
                int tw = Math.Min(16, rx + rw - tx), th = Math.Min(16, ry + rh - ty);
                if (!Available(1)) return false;
                byte flags = U8();
                // Colours are copied to locals and stored back only when the tile completes, so a
                // rewound partial tile never changes the colours carried to the next one.
                uint background = _background, foreground = _foreground;
                if ((flags & 1) != 0)  // Raw
                {
                    if (!Available(tw * th * 4))
                    {
                        _pos = mark;
                        return false;
                    }
                    for (int row = 0; row < th; row++)
                    {
                        int to = (ty + row) * Width + tx;
                        for (int column = 0; column < tw; column++)
                            Pixels[to++] = Pixel();
                    }
                }
                else
                {
                    // For example, flags 0x0E (background, foreground, count) need 4+4+1 = 9 bytes
                    // before the subrectangles.
                    int needed = ((flags & 2) != 0 ? 4 : 0) + ((flags & 4) != 0 ? 4 : 0) + ((flags & 8) != 0 ? 1 : 0);  // what the background/foreground/count fields cost
                    if (!Available(needed))
                    {
                        _pos = mark;
                        return false;
                    }
                    if ((flags & 2) != 0) background = Pixel();
                    if ((flags & 4) != 0) foreground = Pixel();
                    int subrectangles = (flags & 8) != 0 ? U8() : 0;
                    // Each subrectangle is 2 bytes, or 6 when it carries its own colour (flag 16).
                    if (!Available(subrectangles * ((flags & 16) != 0 ? 6 : 2)))
                    {
                        _pos = mark;
                        return false;
                    }
                    // The tile is filled with the background first, and the subrectangles are
                    // painted over it.
                    Fill(tx, ty, tw, th, background);
                    for (int i = 0; i < subrectangles; i++)
                    {
                        uint color = (flags & 16) != 0 ? Pixel() : foreground;
                        byte position = U8(), size = U8();
                        // Size nibbles are stored minus one. For example, size 0x3F means 4 wide
                        // and 16 high.
                        int sx = position >> 4, sy = position & 0x0F, sw = (size >> 4) + 1, sh = (size & 0x0F) + 1;
                        if (sx + sw > tw || sy + sh > th)
                            throw Fail(RfbFailureKind.ProtocolError, "hextile subrectangle outside its tile");
                        Fill(tx + sx, ty + sy, sw, sh, color);
                    }
                }
                _background = background;
                _foreground = foreground;
                _tile++;
                return true;

            default:
                return false;
        }
    }

    /// <summary>RFC 6143 §7.1.2: the chosen security type; None on 3.8 still owes a SecurityResult u32.</summary>
    private void Chose(int type, List<byte> output)
    {
        if (type == 1)  // None
        {
            // On 3.8 even None is followed by a SecurityResult, so ClientInit waits until it
            // arrives.
            if (_minor >= 8)
            {
                _phase = Phase.SecurityResult;
                return;
            }
            output.Add(0x01);
            _phase = Phase.ServerInit;
            return;
        }
        // The check runs before the challenge arrives, so a missing password fails without sending
        // a response.
        if (string.IsNullOrEmpty(_password))
            throw Fail(RfbFailureKind.PasswordRequired);
        _phase = Phase.Challenge;
    }

    /// <summary>
    /// The sums cannot overflow here, since every value comes from a u16.
    /// </summary>
    private bool Contains(int x, int y, int w, int h) => x >= 0 && y >= 0 && w >= 0 && h >= 0 && x + w <= Width && y + h <= Height;

    private void Check(int x, int y, int w, int h)
    {
        if (!Contains(x, y, w, h))
            throw Fail(RfbFailureKind.ProtocolError, $"rectangle {x},{y} {w}x{h} outside the {Width}x{Height} screen");
    }

    private void Resize(int w, int h)
    {
        if (w < 1 || w > MaxSide || h < 1 || h > MaxSide)
            throw Fail(RfbFailureKind.ProtocolError, $"screen size {w}x{h}");
        (Width, Height) = (w, h);
        // A new array is always allocated and the old image is dropped, so the screen is blank
        // until the next update.
        Pixels = new uint[w * h];
    }

    private void Fill(int x, int y, int w, int h, uint color)
    {
        for (int row = y; row < y + h; row++)
            Pixels.AsSpan(row * Width + x, w).Fill(color);
    }

    // -- the messages this class writes (RFC 6143 §7.5), big-endian ----------------------------

    /// <summary>RFC 6143 §7.5.1: 32-bit true colour, red at bit 16.</summary>
    private static byte[] SetPixelFormat()
    {
        // The first byte is the message type 0, and three padding bytes follow.
        var output = new List<byte> { 0, 0, 0, 0,
            32, 24, 0, 1,  // bpp, depth, little-endian, true colour
        };
        output.AddRange(Be16(0xFF));
        output.AddRange(Be16(0xFF));
        output.AddRange(Be16(0xFF));
        // The shifts are red 16, green 8 and blue 0, which matches the decoding in Pixel. Three
        // padding bytes close the message.
        output.Add(16);
        output.Add(8);
        output.Add(0);
        output.Add(0);
        output.Add(0);
        output.Add(0);
        return [.. output];
    }

    /// <summary>RFC 6143 §7.5.2: CopyRect, Hextile and Raw, plus the DesktopSize and LastRect pseudo-encodings.</summary>
    private static byte[] SetEncodings()
    {
        var output = new List<byte> { 2, 0 };  // type, padding
        output.AddRange(Be16(Encodings.Length));
        // The negative pseudo-encodings are sent in two's complement. For example, -223 goes out
        // as FF FF FF 21.
        output.AddRange(Encodings.SelectMany(e => Be32((uint)e)));
        return [.. output];
    }

    /// <summary>RFC 6143 §7.5.3: the whole framebuffer at the current size.</summary>
    private byte[] UpdateRequest(bool incremental)
    {
        var output = new List<byte> { 3, (byte)(incremental ? 1 : 0) };
        output.AddRange(Be16(0));  // x
        output.AddRange(Be16(0));  // y
        output.AddRange(Be16(Width));
        output.AddRange(Be16(Height));
        return [.. output];
    }

    // -- encoding helpers -----------------------------------------------------------------------

    /// <summary>RFC 6143: everything in protocol messages is big-endian ("network byte order").</summary>
    internal static byte[] Be16(int v) => [(byte)(v >> 8), (byte)v];

    /// <summary>RFC 6143: everything in protocol messages is big-endian ("network byte order").</summary>
    internal static byte[] Be32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
