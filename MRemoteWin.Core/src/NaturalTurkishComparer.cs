using System.Globalization;

namespace MRemoteWin.Core;

/// <summary>Turkish order with numeric runs compared by value — "pbx10" follows "pbx2" and
/// "pbx2" follows "pbx1" — which is how operators number pbxes, servers and hops. Leading
/// zeros do not count: "007" and "7" are the same number.</summary>
public sealed class NaturalTurkishComparer : IComparer<string?>
{
    public static readonly NaturalTurkishComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null sorts before every string, including the empty string.
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            // A digit run is taken only when both sides have a digit here. Otherwise both sides
            // take a non-digit run, so "a1" against "ab" compares "a" with "ab".
            bool digitRun = char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]);
            string a = Run(x, ref i, digitRun), b = Run(y, ref j, digitRun);
            int byRun = digitRun ? CompareNumbers(a, b) : Turkish.Compare(a, b, CompareOptions.IgnoreCase);
            if (byRun != 0) return byRun;
        }
        // Once one side runs out, the side with more text left sorts after the other, so "pbx"
        // comes before "pbx1".
        return (x.Length - i).CompareTo(y.Length - j);
    }

    private static string Run(string s, ref int index, bool digits)
    {
        int start = index;
        while (index < s.Length && char.IsAsciiDigit(s[index]) == digits) index++;
        return s[start..index];
    }

    private static int CompareNumbers(string a, string b)
    {
        // Once leading zeros are gone, the longer run is the larger number. Runs of equal length
        // compare digit by digit, so a run of any length works without overflow. "007" and "7"
        // both become "7" and compare equal.
        string A = a.TrimStart('0'), B = b.TrimStart('0');
        return A.Length != B.Length ? A.Length.CompareTo(B.Length) : string.CompareOrdinal(A, B);
    }

    private static readonly CompareInfo Turkish = new CultureInfo("tr-TR").CompareInfo;
}
