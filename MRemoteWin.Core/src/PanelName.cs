namespace MRemoteWin.Core;

/// <summary>Normalization rules for sidebar panel names.</summary>
public static class PanelName
{
    /// <summary>NFC normalize; runs of whitespace, Control and Format codepoints become single spaces; trim the ends.</summary>
    public static string Normalize(string value)
    {
        var result = new System.Text.StringBuilder();
        var pendingSpace = false;
        // NFC first so a decomposed character, such as e plus a combining accent, compares equal
        // to its precomposed form.
        foreach (var rune in value.Normalize(System.Text.NormalizationForm.FormC).EnumerateRunes())
        {
            var category = System.Text.Rune.GetUnicodeCategory(rune);
            // Control and Format characters, zero-width space among them, are folded with
            // whitespace so invisible characters cannot make two names look alike but differ.
            var isWhiteSpace = System.Text.Rune.IsWhiteSpace(rune)
                || category is System.Globalization.UnicodeCategory.Control
                    or System.Globalization.UnicodeCategory.Format;
            if (isWhiteSpace)
            {
                // Only emit a space when there is already something to separate from.
                pendingSpace = result.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                result.Append(' ');
                pendingSpace = false;
            }

            // Appending whole runes keeps surrogate pairs together.
            result.Append(rune.ToString());
        }

        return result.ToString();
    }

    /// <summary>A currently-literal "General" panel is cleared so it joins the default; everything else preserved.</summary>
    public static string FromLegacy(string value)
    {
        var normalized = Normalize(value);
        // Compared after normalizing, so " general " also maps to the implicit General bucket "".
        return normalized.Equals("General", StringComparison.OrdinalIgnoreCase) ? "" : normalized;
    }
}
