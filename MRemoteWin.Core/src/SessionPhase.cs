/*
 * Phases a session can be in, from Connecting to Disconnected.
 */
namespace MRemoteWin.Core;

public enum SessionPhase { Connecting, Connected, Disconnected }
