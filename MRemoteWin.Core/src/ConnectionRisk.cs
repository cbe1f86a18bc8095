using System.Linq;

namespace MRemoteWin.Core;

/// <summary>A reason a decoded connection wants confirmation before it is opened —
/// raised whenever a field would change what the connection does to the machine that
/// opens it. Kind plus options without message text is what lets a French UI say it in
/// French and lets the tests assert on the condition rather than its wording.</summary>
public sealed class ConnectionRisk : IEquatable<ConnectionRisk>
{
    public RiskKind Kind { get; }
    public IReadOnlyList<string> Options { get; }

    private ConnectionRisk(RiskKind kind, IReadOnlyList<string> options) => (Kind, Options) = (kind, options);

    public static ConnectionRisk DrivesShared { get; } = new(RiskKind.DrivesShared, []);
    public static ConnectionRisk CertificateCheckOff { get; } = new(RiskKind.CertificateCheckOff, []);
    public static ConnectionRisk SmartCardsShared { get; } = new(RiskKind.SmartCardsShared, []);
    /// <summary>
    /// The list is copied, so later changes to the caller's list cannot alter the risk or its
    /// equality.
    /// </summary>
    public static ConnectionRisk SshOptions(IReadOnlyList<string> options) => new(RiskKind.SshOptions, [.. options]);

    public bool Equals(ConnectionRisk? other) => other is not null && Kind == other.Kind && Options.SequenceEqual(other.Options);
    public override bool Equals(object? obj) => Equals(obj as ConnectionRisk);
    /// <summary>
    /// Only the option count goes into the hash, which stays consistent with Equals since equal
    /// risks have equal counts. Risks of one kind whose lists differ only in their contents share a
    /// hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Options.Count);
    public override string ToString() => Options.Count == 0 ? Kind.ToString() : $"{Kind}({string.Join(", ", Options)})";
}
