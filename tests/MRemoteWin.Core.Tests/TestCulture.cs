using System.Globalization;
using System.Runtime.CompilerServices;

namespace MRemoteWin.Core.Tests;

/// <summary>
/// The tests expect the English texts and invariant formatting, whatever the machine's language;
/// set once for the whole run, before any test starts.
/// </summary>
internal static class TestCulture
{
    [ModuleInitializer]
    internal static void Set() =>
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
}
