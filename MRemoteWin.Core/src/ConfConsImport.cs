/*
 * Outcome types for a confCons import: an exception that pairs each error kind with a localized
 * message through four factories, and a result holding the items, passwords keyed by Guid, a
 * connection count and the skipped entries.
 */
using System.Globalization;

namespace MRemoteWin.Core;

public sealed class ConfConsImportException : Exception
{
    public ConfConsImportErrorKind Kind { get; }

    /// <summary>
    /// Private, so every instance comes from a factory and carries a matching Kind.
    /// </summary>
    private ConfConsImportException(ConfConsImportErrorKind kind, string message)
        : base(message) => Kind = kind;

    public static ConfConsImportException InvalidXml(string reason)
        => new(ConfConsImportErrorKind.InvalidXml, string.Format(CoreStrings.FileUnreadable, reason));

    public static ConfConsImportException PasswordRequired()
        => new(ConfConsImportErrorKind.PasswordRequired, CoreStrings.PasswordProtected);

    public static ConfConsImportException WrongPassword()
        => new(ConfConsImportErrorKind.WrongPassword, CoreStrings.WrongMasterPassword);

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, e.g. 2.7, whatever the user's locale.
    /// </summary>
    public static ConfConsImportException UnsupportedVersion(double version)
        => new(ConfConsImportErrorKind.UnsupportedVersion,
            string.Format(CoreStrings.UnsupportedVersion, version.ToString(CultureInfo.InvariantCulture)));
}

public sealed record ConfConsImportResult(
    List<ConnectionItem> Items,
    Dictionary<Guid, string> Passwords,
    int ConnectionCount,
    List<string> Skipped);
