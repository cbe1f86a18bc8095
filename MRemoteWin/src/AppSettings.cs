using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MRemoteWin.Core;

namespace MRemoteWin;

/// <summary>What the program keeps in settings.json.</summary>
public sealed record AppSettings
{
    public LanguageChoice Language { get; init; }
    public ThemeChoice Theme { get; init; }
    /// <summary>The lowest level the logs pane shows.</summary>
    public LogLevel LogLevelFilter { get; init; } = LogLevel.Info;
    /// <summary>Whether ssh runs with -v and debug lines are kept.</summary>
    public bool VerboseLogging { get; init; }
    /// <summary>Connection files opened before, newest first.</summary>
    public string[] RecentFiles { get; init; } = [];
    /// <summary>Update versions the user chose to skip.</summary>
    public string[] SkippedVersions { get; init; } = [];
    /// <summary>Quick connect lines typed before, newest first.</summary>
    public string[] QuickConnectHistory { get; init; } = [];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(path), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new();
        }
    }

    public void Save(string path) => AtomicFile.Write(path, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Json)));
}
