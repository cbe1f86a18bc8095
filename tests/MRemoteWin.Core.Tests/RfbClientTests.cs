/*
 * Drives RfbClient without a socket. Each Receive call is fed bytes a VNC server would send and
 * returns the bytes to send back plus any events, and Pixels holds the screen. Connected walks the
 * whole handshake (version, security types, VNC authentication, security result and ServerInit)
 * and leaves a client ready for updates. Be16 and Be32 build big-endian fields, as RFB messages
 * use.
 */
using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

/// <summary>RfbClient fed the bytes a VNC server sends.</summary>
public class RfbClientTests
{
    private static byte[] Be16(int v) => [(byte)(v >> 8), (byte)v];
    private static byte[] Be32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    /// <summary>
    /// The value goes low byte first with a zero fourth byte, matching the 32-bit values compared
    /// in Pixels.
    /// </summary>
    private static byte[] Pixel(uint rgb) => [(byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16), 0];

    /// <summary>
    /// A rectangle header holds x, y, width and height as 16-bit values and the encoding type as a
    /// 32-bit value.
    /// </summary>
    private static byte[] Rect(int x, int y, int w, int h, int encoding) =>
        [.. Be16(x), .. Be16(y), .. Be16(w), .. Be16(h), .. Be32((uint)encoding)];

    private static RfbClient Connected(out List<RfbEvent> events)
    {
        var client = new RfbClient("secret");
        // The client answers the version line with the same version.
        Assert.Equal("RFB 003.008\n"u8.ToArray(), client.Receive("RFB 003.008\n"u8).Output);
        // VNC authentication only; the client names it back.
        Assert.Equal([2], client.Receive([1, 2]).Output);
        var challenge = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        // The 16-byte challenge is answered with VncAuthentication.Response for the client's
        // password.
        Assert.Equal(VncAuthentication.Response(challenge, "secret"), client.Receive(challenge).Output);
        // The result, split across two reads, then ClientInit (shared).
        Assert.Empty(client.Receive([0, 0]).Output);
        Assert.Equal([1], client.Receive([0, 0]).Output);
        var name = Encoding.UTF8.GetBytes("desk");
        // ServerInit gives width 4, height 2, a 16-byte pixel format, then the name length and the
        // name.
        byte[] init = [.. Be16(4), .. Be16(2), .. new byte[16], .. Be32((uint)name.Length), .. name];
        (var output, events) = client.Receive(init);
        // SetPixelFormat, SetEncodings, then a full update request.
        Assert.Equal([0, 2, 3], new[] { output[0], output[20], output[20 + 4 + 5 * 4] });
        return client;
    }

    [Fact]
    public void HandshakeThenRawAndHextileUpdatesFillTheScreen()
    {
        var client = Connected(out var events);
        Assert.Equal(new RfbEvent.Ready("desk", 4, 2), Assert.Single(events));
        Assert.True(client.IsRunning);

        // A raw update is message type 0, a padding byte, and a count of one rectangle at (1,1), 2
        // wide and 1 high, with encoding 0. Two pixels follow.
        byte[] raw = [0, 0, .. Be16(1), .. Rect(1, 1, 2, 1, 0), .. Pixel(0x112233), .. Pixel(0x445566)];
        // The first 10 bytes stop inside the rectangle header, so no event comes until the rest
        // arrives.
        var (output, updated) = client.Receive(raw[..10]);
        Assert.Empty(updated);
        (output, updated) = client.Receive(raw[10..]);
        Assert.Equal(new RfbEvent.Updated(1, 1, 2, 1), Assert.Single(updated));
        // Pixels is row-major with width 4, so row 1 starts at index 4 and (1,1) and (2,1) are
        // indices 5 and 6.
        Assert.Equal([0u, 0x112233u, 0x445566u, 0u], client.Pixels[4..]);
        // The update done, an incremental request follows.
        Assert.Equal([3, 1], output[..2]);

        // One hextile tile: background and foreground, one 1x1 subrectangle at (2,0).
        byte[] hextile = [0, 0, .. Be16(1), .. Rect(0, 0, 4, 2, 5), 0x0E, .. Pixel(0x0000FF), .. Pixel(0xFF0000), 1, 0x20, 0x00];
        (_, updated) = client.Receive(hextile);
        Assert.Equal(new RfbEvent.Updated(0, 0, 4, 2), Assert.Single(updated));
        // The background fills the 4x2 tile, and the foreground lands at index 2, which is (2,0).
        Assert.Equal([0xFFu, 0xFFu, 0xFF0000u, 0xFFu, 0xFFu, 0xFFu, 0xFFu, 0xFFu], client.Pixels);

        // A key event is type 4, the down flag, two padding bytes and the keysym.
        Assert.Equal([4, 1, 0, 0, .. Be32(VncKeys.Return)], client.Key(VncKeys.Return, true));
        // A pointer event is type 5, the button mask, then x and y as 16-bit values. An x of 99
        // comes out as 3, the last column of the 4-wide screen.
        Assert.Equal([5, 1, 0, 3, 0, 1], client.Pointer(99, 1, 1));
    }

    [Fact]
    public void RefusalsAndFailuresCarryTheirReasons()
    {
        var refused = new RfbClient(null);
        refused.Receive("RFB 003.008\n"u8);
        var reason = "too many clients"u8.ToArray();
        // A security-type count of zero means refusal, followed by a 32-bit reason length and the
        // reason text. After that, further bytes produce no output.
        var failed = Assert.IsType<RfbEvent.Failed>(Assert.Single(refused.Receive([0, .. Be32((uint)reason.Length), .. reason]).Events));
        Assert.Equal(RfbFailureKind.Refused, failed.Failure.Kind);
        Assert.Equal(string.Format(CoreStrings.VncRefused, "too many clients"), failed.Failure.Message);
        Assert.Empty(refused.Receive([1]).Output);

        var noPassword = new RfbClient("");
        noPassword.Receive("RFB 003.008\n"u8);
        // An empty password meets a server that offers only VNC authentication, and the result is
        // PasswordRequired.
        Assert.Equal(RfbFailureKind.PasswordRequired, FailureOf(noPassword.Receive([1, 2]).Events));

        var wrong = new RfbClient("x");
        wrong.Receive("RFB 003.008\n"u8);
        wrong.Receive([1, 2]);
        wrong.Receive(new byte[16]);
        // A security result of 1 followed by an empty reason string is reported as
        // AuthenticationFailed.
        Assert.Equal(RfbFailureKind.AuthenticationFailed, FailureOf(wrong.Receive([0, 0, 0, 1, 0, 0, 0, 0]).Events));

        // A greeting that is not an RFB version line is a ProtocolError.
        Assert.Equal(RfbFailureKind.ProtocolError, FailureOf(new RfbClient(null).Receive("HTTP/1.1 200\n"u8).Events));
        var client = Connected(out _);
        // A rectangle at x 3 that is 2 wide runs past the 4-wide screen, and the client fails with
        // ProtocolError.
        Assert.Equal(RfbFailureKind.ProtocolError, FailureOf(client.Receive([0, 0, .. Be16(1), .. Rect(3, 0, 2, 1, 0)]).Events));
    }

    private static RfbFailureKind FailureOf(List<RfbEvent> events) =>
        Assert.IsType<RfbEvent.Failed>(Assert.Single(events)).Failure.Kind;
}
