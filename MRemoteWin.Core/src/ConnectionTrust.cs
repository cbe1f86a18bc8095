using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MRemoteWin.Core;

/// <summary>
/// Remembers the connections the user decided to trust... Re-prompts when the
/// connection changes in any way that grants access. An imported connection
/// can neither claim it is trusted nor carry that forward... Only this store
/// says so.
/// </summary>
public sealed class ConnectionTrust(
    Func<Dictionary<string, string>> load,
    Action<IReadOnlyDictionary<string, string>> save)
{
    /// <summary>
    /// The map is read once at construction; later changes go only through Trust, which saves a
    /// full copy every time.
    /// </summary>
    private readonly Dictionary<string, string> _approved = load();

    /// <summary>
    /// Nothing is read or written here, so approvals last only as long as this instance.
    /// </summary>
    public static ConnectionTrust InMemory() => new(() => [], _ => { });

    /// <summary>
    /// Only the settings listed here make a connection need approval; folders and other protocols
    /// never do.
    /// </summary>
    public static List<ConnectionRisk> Risks(ConnectionItem item)
    {
        if (item.IsFolder) return [];
        switch (item.Proto)
        {
            case ConnectionProtocol.Ssh:
                var flags = SshArguments.RiskyOptions(item.Ssh.ExtraArguments);
                // A key file on a network share counts as a risk even when the argument text is
                // harmless, because that share supplies the key on every connection.
                if (SshArguments.IsNetworkPath(item.Ssh.IdentityFile))
                    if (!flags.Contains("IdentityFile")) flags.Add("IdentityFile");
                // All SSH findings are reported as one risk, so the prompt lists every flagged
                // option together.
                return flags.Count == 0 ? [] : [ConnectionRisk.SshOptions(flags)];

            case ConnectionProtocol.Rdp:
                var risks = new List<ConnectionRisk>();
                if (item.Rdp.RedirectDrives) risks.Add(ConnectionRisk.DrivesShared);
                if (item.Rdp.IgnoreCertificate) risks.Add(ConnectionRisk.CertificateCheckOff);
                if (item.Rdp.RedirectSmartCards) risks.Add(ConnectionRisk.SmartCardsShared);
                return risks;
        }
        return [];
    }

    /// <summary>
    /// Control and format characters become spaces so connection text cannot reorder or hide parts
    /// of the prompt.
    /// </summary>
    public static string PromptText(string text, int limit = 300)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var r in text.EnumerateRunes())
            sb.Append(Rune.GetUnicodeCategory(r) is UnicodeCategory.Control or UnicodeCategory.Format
                ? ' ' : r.ToString());
        var sanitized = sb.ToString();

        // The limit counts text elements, not chars, so a cut never splits a surrogate pair or a
        // combining sequence. For example, 301 elements become the first 300 plus "…".
        var bounded = new StringInfo(sanitized);
        return bounded.LengthInTextElements <= limit
            ? sanitized
            : bounded.SubstringByTextElements(0, limit) + "…";
    }

    /// <summary>
    /// Any change to a field hashed here makes IsTrusted false again until the user re-approves.
    /// </summary>
    public static string Fingerprint(ConnectionItem item)
    {
        var fields = new List<string>(7)
        {
            // The wire string, not the enum: renaming a member must not move a key.
            ConnectionProtocols.Wire(item.Proto),
            item.Host,
            item.Port.ToString(CultureInfo.InvariantCulture),
            item.Ssh.ExtraArguments,
            item.Rdp.RedirectDrives ? "true" : "false",
            item.Rdp.IgnoreCertificate ? "true" : "false",
            item.Rdp.GatewayHost,
        };
        // The field is added only when set, so connections approved before it existed keep their
        // fingerprint.
        if (item.Rdp.RedirectSmartCards) fields.Add("smartcards");

        // Raw argument text isn't enough: a file opened with -F another.conf
        // names that file rather than containing it. The identity and proxy
        // settings the form writes must move the key too, or a hostile file
        // could point a trusted connection anywhere.
        var settings = item.Ssh;
        // The block is appended only when a setting differs from its default (agent on,
        // IdentitiesOnly off, no jump host or user, jump port 22), so default connections keep
        // their existing keys.
        if (settings.IdentityFile.Length > 0 || !settings.UseAgent || settings.IdentitiesOnly
            || settings.JumpHost.Length > 0 || settings.JumpUser.Length > 0 || settings.JumpPort != 22)
            fields.AddRange(["ssh-settings-v1", settings.IdentityFile,
                settings.UseAgent ? "true" : "false", settings.IdentitiesOnly ? "true" : "false",
                settings.JumpHost, settings.JumpUser,
                settings.JumpPort.ToString(CultureInfo.InvariantCulture)]);
        // Unit Separator between fields
        var text = string.Join('\u001f', fields);
        // The result is always 64 lowercase hex characters, which is what the stored values are
        // compared against.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Only this store's entry can make a risky connection trusted, and only while its fingerprint
    /// still matches exactly.
    /// </summary>
    public bool IsTrusted(ConnectionItem item) =>
        Risks(item).Count == 0
        || _approved.GetValueOrDefault(ConnectionJson.IdString(item.Id)) == Fingerprint(item);

    /// <summary>
    /// Recording the decision a connection no longer needs removes its entry.
    /// Keeping the stale entry would let the same risk ride along silently
    /// once it came back.
    /// </summary>
    public void Trust(ConnectionItem item)
    {
        var id = ConnectionJson.IdString(item.Id);
        // A null key means no approval is needed, and it leads to removal below.
        var key = Risks(item).Count == 0 ? null : Fingerprint(item);
        // Nothing is saved when the stored entry already matches, including when there is no entry
        // and none is needed.
        if (_approved.GetValueOrDefault(id) == key) return;

        if (key is null) _approved.Remove(id);
        else _approved[id] = key;
        // The callback gets a copy, so it never shares the live map.
        save(new Dictionary<string, string>(_approved));
    }
}
