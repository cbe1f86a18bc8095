namespace MRemoteWin.Core;

/// <summary>Desktop resolution choices for an RDP session.</summary>
public enum RdpResolution { FitToWindow, Fullscreen, SmartSize, R1024x768, R1280x1024, R1920x1080 }
