/*
 * Kinds of risk, each named after the setting it concerns.
 */
namespace MRemoteWin.Core;

public enum RiskKind { SshOptions, DrivesShared, CertificateCheckOff, SmartCardsShared }
