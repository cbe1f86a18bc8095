/*
 * Kinds of error a ConfCons import can report, named by each member.
 */
namespace MRemoteWin.Core;

public enum ConfConsImportErrorKind
{
    InvalidXml,
    PasswordRequired,
    WrongPassword,
    UnsupportedVersion
}
