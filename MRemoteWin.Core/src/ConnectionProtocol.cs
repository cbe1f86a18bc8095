namespace MRemoteWin.Core;

/// <summary>Connection protocol identifiers.</summary>
public enum ConnectionProtocol { Rdp, Ssh, Telnet, Raw, Vnc, Http, Https, ExtApp }
