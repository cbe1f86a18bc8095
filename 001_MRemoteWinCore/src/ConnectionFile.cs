using System.Security.Cryptography;
using System.Text.Json;

namespace MRemoteWin.Core;

/// <summary>On-disk framing of a saved connection file.</summary>
public enum ConnectionFileFormat { LegacyArray, Document }
/// <summary>
/// NotAConnectionFile is ordinal 0, the value default(ConnectionFileErrorKind) yields.
/// </summary>
public enum ConnectionFileErrorKind { NotAConnectionFile, NewerVersion, Unreadable }
