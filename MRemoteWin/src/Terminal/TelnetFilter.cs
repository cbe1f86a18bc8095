namespace MRemoteWin.Terminal;

/// <summary>
/// The Telnet side of a terminal connection: option negotiation is taken out of the text. The
/// server's offer to echo and to suppress go-ahead is accepted (WILL is answered DO), so typed text
/// is echoed back; every other option the server offers or asks for is refused (DO is answered
/// WONT, WILL is answered DONT).
/// </summary>
internal sealed class TelnetFilter
{
    private const byte Se = 240, Sb = 250, Will = 251, Wont = 252, Do = 253, Dont = 254, Iac = 255;
    private const byte Echo = 1, SuppressGoAhead = 3;

    private enum State { Data, Command, Option, Subnegotiation, SubnegotiationIac }

    private State _state;
    private byte _command;
    /// <summary>The options accepted and in force; an offer already in force is not answered again.</summary>
    private readonly HashSet<byte> _accepted = [];

    /// <summary>Splits what arrived into the text to show and the answers to send back.</summary>
    public (byte[] Text, byte[] Reply) Receive(ReadOnlySpan<byte> bytes)
    {
        var text = new List<byte>(bytes.Length);
        var reply = new List<byte>();
        foreach (var b in bytes)
        {
            switch (_state)
            {
                case State.Data:
                    if (b == Iac) _state = State.Command;
                    else text.Add(b);
                    break;
                case State.Command:
                    _command = b;
                    _state = b switch
                    {
                        Iac => State.Data,
                        Will or Wont or Do or Dont => State.Option,
                        Sb => State.Subnegotiation,
                        _ => State.Data,
                    };
                    // A doubled IAC is a data byte 255.
                    if (b == Iac) text.Add(Iac);
                    break;
                case State.Option:
                    if (_command == Do) reply.AddRange([Iac, Wont, b]);
                    else if (_command == Will && b is Echo or SuppressGoAhead)
                    {
                        if (_accepted.Add(b)) reply.AddRange([Iac, Do, b]);
                    }
                    else if (_command == Will) reply.AddRange([Iac, Dont, b]);
                    else if (_command == Wont && _accepted.Remove(b)) reply.AddRange([Iac, Dont, b]);
                    _state = State.Data;
                    break;
                case State.Subnegotiation:
                    if (b == Iac) _state = State.SubnegotiationIac;
                    break;
                case State.SubnegotiationIac:
                    _state = b == Se ? State.Data : State.Subnegotiation;
                    break;
            }
        }
        return (text.ToArray(), reply.ToArray());
    }

    /// <summary>Data going out: a byte 255 is doubled so it is not read as a command.</summary>
    public static byte[] Escape(byte[] data) =>
        Array.IndexOf(data, Iac) < 0 ? data : data.SelectMany(b => b == Iac ? new[] { Iac, Iac } : [b]).ToArray();
}
