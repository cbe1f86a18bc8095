/*
 * Exposes the product names and the assembly's version string.
 */
using System.Reflection;

namespace MRemoteWin.Core;

public static class AppInfo
{
    public const string Name = "mRemoteFG";

    public const string LegacyName = "mRemoteWin";

    /// <summary>
    /// Drops build metadata, so 1.2.3+abc becomes 1.2.3; without the attribute, 0.0.0.
    /// </summary>
    public static string Version { get; } = typeof(AppInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion?
        .Split('+')[0]
        ?? "0.0.0";
}
