/*
 * Builds the title and body of the prompt shown for a connection's risks: one paragraph per risk,
 * then the footer, separated by blank lines.
 */
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

public static class TrustPromptText
{
    public static (string Title, string Body) Build(ConnectionItem item, IReadOnlyList<ConnectionRisk> risks)
    {
        // Any risk kind other than SSH options, shared drives and shared smart cards falls to the
        // certificate text.
        var details = risks.Select(risk => risk.Kind switch
        {
            RiskKind.SshOptions => string.Format(Strings.TrustSsh, ConnectionTrust.PromptText(string.Join(", ", risk.Options), 300)) +
                "\n" + string.Format(Strings.TrustSshArguments, ConnectionTrust.PromptText(item.Ssh.ExtraArguments, 300)),
            RiskKind.DrivesShared => Strings.TrustDrives,
            RiskKind.SmartCardsShared => Strings.TrustSmartCards,
            _ => Strings.TrustCertificate,
        }).Append(Strings.TrustFooter);
        return (string.Format(Strings.TrustTitle, ConnectionTrust.PromptText(item.Name, 80)), string.Join("\n\n", details));
    }
}
