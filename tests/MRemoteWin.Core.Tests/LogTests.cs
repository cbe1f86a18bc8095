/*
 * Covers LogStore and LogTail. LogStore masks registered secrets and password-like text, keeps one
 * JSON-lines file per day, reloads, filters, exports text and deletes old files on start. LogTail
 * hands over complete lines appended to a file. The clock and time zone are injected, so moving
 * now forward makes each new LogStore act as a later launch.
 */
using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.Core.Tests;

public class LogTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void LogStoreRedactsPersistsFiltersAndExports()
    {
        using var folder = new TestFolder();
        var connection = Guid.NewGuid();
        var now = Noon;
        // This first store is disposed before a second one opens the same folder.
        using (var store = new LogStore(folder.Path, now: () => now, timeZone: TimeZoneInfo.Utc))
        {
            // A secret registered for a connection is written as ***. Text shaped like
            // --password=... is masked without any registration.
            store.RegisterSecret(connection, "hunter22");
            store.Add(LogLevel.Info, LogSource.Ssh, "login with hunter22 ok", connection, "web");
            store.Add(LogLevel.Warning, LogSource.App, "tool ran: --password=abc 'secret: x y'");
            store.Add(LogLevel.Error, LogSource.Ssh, "Disconnected", connection, "web");
            store.UnregisterSecret(connection);
            store.Add(LogLevel.Debug, LogSource.App, "hunter22 after unregistering");
        }

        // Files are named by day in the given time zone, with a .jsonl extension.
        Assert.True(File.Exists(Path.Combine(folder.Path, "2026-12-14.jsonl")));
        now = Noon.AddDays(1);
        using var reopened = new LogStore(folder.Path, now: () => now, timeZone: TimeZoneInfo.Utc);
        // The store reopened a day later still loads the earlier day's file, all four entries.
        var all = reopened.All;
        Assert.Equal(4, all.Count);
        Assert.Equal("login with *** ok", all[0].Message);
        Assert.DoesNotContain("abc", all[1].Message);
        Assert.Contains("--password=***", all[1].Message);

        // Filtered takes a connection (null for all), a minimum level and search text. Info for
        // this connection gives the Info and Error entries, while Error alone gives only
        // "Disconnected".
        Assert.Equal(["login with *** ok", "Disconnected"], reopened.Filtered(connection, LogLevel.Info, "").Select(e => e.Message));
        Assert.Equal(["Disconnected"], reopened.Filtered(null, LogLevel.Error, "").Select(e => e.Message));
        // The search ignores case, and the dotted capital İ still matches the i in "Disconnected".
        Assert.Equal(["Disconnected"], reopened.Filtered(null, LogLevel.Debug, "DİSCONN").Select(e => e.Message));
        Assert.Empty(reopened.Filtered(null, LogLevel.Debug, "zzz"));

        // Export lines read as date, time with milliseconds, upper-case level, source in brackets,
        // connection name and message.
        var text = LogStore.ExportText(reopened.Filtered(connection, LogLevel.Debug, ""), new LogExportInfo("1.2.3", "10.0", "X64"),
            "web", Noon, TimeZoneInfo.Utc);
        Assert.Contains(string.Format(CoreStrings.LogFilter, "web"), text);
        Assert.Contains("2026-12-14 12:00:00.000 ERROR [SSH] web: Disconnected", text);

        // Files older than the retention are deleted at start.
        now = Noon.AddDays(30);
        using var later = new LogStore(folder.Path, now: () => now, timeZone: TimeZoneInfo.Utc);
        Assert.Empty(later.All);
        Assert.False(File.Exists(Path.Combine(folder.Path, "2026-12-14.jsonl")));
    }

    [Fact]
    public void LogTailReadsCompleteLinesAcrossWrites()
    {
        using var folder = new TestFolder();
        var path = folder.File("ssh.log");
        var lines = new List<string>();
        // The callback gets one call per complete line. Before the file exists, ReadAvailable
        // delivers nothing.
        using var tail = new LogTail(path, lines.Add);
        tail.ReadAvailable();
        Assert.Empty(lines);

        // FileShare.ReadWrite lets the tail read while this writer still holds the file open.
        using (var writer = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            var bytes = Encoding.UTF8.GetBytes("first\r\nsecönd");
            // Everything except the last two bytes is written, so the second line is incomplete.
            // The tail holds it back until its newline arrives, and the "\r" of "\r\n" is dropped.
            writer.Write(bytes, 0, bytes.Length - 2);
            writer.Flush();
            tail.ReadAvailable();
            writer.Write(bytes, bytes.Length - 2, 2);
            writer.Write("\n"u8);
            writer.Flush();
            tail.ReadAvailable();
        }
        Assert.Equal(["first", "secönd"], lines);

        // A new, shorter log at the same path is read from its start.
        File.WriteAllText(path, "new\n");
        // The replacement is shorter than the offset already read, and the tail starts over from
        // its beginning.
        tail.ReadAvailable();
        Assert.Equal("new", lines[^1]);
    }
}
