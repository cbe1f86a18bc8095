using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MRemoteWin.Core;

/// <summary>
/// Appliance log: a 5000-entry ring visible in the log window, mirrored to daily JSONL
/// files with a 7-day retention so a hang leaves evidence, and redacts secrets on the
/// way in — a saved password must never surface in the log window or a pasted file.
/// </summary>
public sealed partial class LogStore : IDisposable
{
    private static readonly CompareInfo Turkish = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // keep Turkish readable in the file
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
            new DateConverter()
        }
    };

    private readonly int _capacity;
    private readonly Func<DateTimeOffset> _now;
    private readonly string? _directory;
    private readonly TimeZoneInfo _zone;
    private readonly object _lock = new();
    private readonly List<LogEntry> _ring = [];
    private readonly Dictionary<Guid, string> _secrets = [];

    private readonly List<LogEntry> _pending = [];
    private readonly object _writeLock = new();
    private readonly Timer _writeTimer;
    private bool _writeScheduled;
    private bool _writeFailed;
    private bool _disposed;

    public LogStore(string? directory, int capacity = 5000, int retentionDays = 7,
        int loadLimitBytes = 4_000_000, Func<DateTimeOffset>? now = null, TimeZoneInfo? timeZone = null)
    {
        _capacity = capacity;
        _now = now ?? (() => DateTimeOffset.Now);
        _directory = directory;
        _zone = timeZone ?? TimeZoneInfo.Local;
        _writeTimer = new Timer(_ => WritePending());

        // ReadAllText on a multi-GB log would blow memory; only the tail of
        // yesterday's and today's file is ever loaded.
        if (directory != null) Prepare(directory, retentionDays, loadLimitBytes);
    }

    /// <summary>Raised on whatever thread logged — subscribers must hop to their own.</summary>
    public event Action<LogEntry>? EntryAdded;

    public IReadOnlyList<LogEntry> All { get { lock (_lock) return _ring.ToArray(); } }

    public void Add(LogLevel level, LogSource source, string message,
        Guid? connectionId = null, string connectionName = "")
    {
        // Redaction runs before the entry exists, so the ring, the pending file batch and
        // EntryAdded subscribers only ever see the masked text.
        var entry = new LogEntry(Guid.NewGuid(), _now(), level, source, connectionId,
            connectionName, Redact(message));
        lock (_lock)
        {
            Append(entry);
            if (_directory != null) _pending.Add(entry);
        }
        ScheduleWrite(level == LogLevel.Error);
        EntryAdded?.Invoke(entry);
    }

    /// <remarks>
    /// Caller holds <see cref="_lock"/> — entries enter the ring and the pending file
    /// batch in one step.
    /// </remarks>
    private void Append(LogEntry entry)
    {
        _ring.Add(entry);
        // Drops the oldest entries to keep the ring at _capacity; with capacity 5000, the 5001st
        // Add removes index 0.
        if (_ring.Count > _capacity) _ring.RemoveRange(0, _ring.Count - _capacity);
    }

    // ---- the window's view is a pure query over the ring -----------------------

    /// <remarks>Filtering is a pure function of the ring and the state the window re-applies after every change.</remarks>
    public IReadOnlyList<LogEntry> Filtered(Guid? connectionId, LogLevel minimum, string search,
        DateTimeOffset? after = null)
        => All.Where(e => Matches(e, connectionId, minimum, search, after)).ToArray();

    /// <remarks>Static so the filtering rules are testable without a logger instance.</remarks>
    public static bool Matches(LogEntry e, Guid? connectionId, LogLevel minimum, string search,
        DateTimeOffset? after)
    {
        if (connectionId is { } wanted && e.ConnectionId != wanted) return false;
        if (e.Level < minimum) return false;
        // The cutoff is exclusive: an entry stamped exactly at after is hidden, so passing the
        // last seen date shows only newer ones.
        if (after is { } cutoff && e.Date <= cutoff) return false;
        // A blank or whitespace-only search matches every entry.
        string needle = search.Trim();
        return needle.Length == 0 || Contains(e.Message, needle) || Contains(e.ConnectionName, needle);
    }

    /// <summary>
    /// Turkish comparison so a case-insensitive search folds I/ı and İ/i the Turkish way.
    /// </summary>
    private static bool Contains(string text, string needle) =>
        Turkish.IndexOf(text, needle, CompareOptions.IgnoreCase) >= 0;

    // ---- secret registry + redaction -------------------------------------------

    /// <summary>
    /// Keyed by connection id.
    /// Takes the lock itself: callers run on the UI thread while <see cref="Redact"/>
    /// reads the dictionary from logging threads.
    /// </summary>
    public void RegisterSecret(Guid key, string secret) { lock (_lock) _secrets[key] = secret; }
    public void UnregisterSecret(Guid key) { lock (_lock) _secrets.Remove(key); }

    /// <summary>
    /// Two passes: mask any obvious <c>password=…</c>-shaped token (external tool argv),
    /// and drop every registered secret value that still appears.
    /// </summary>
    private string Redact(string message)
    {
        // Group 1 is the key and group 2 the separator, so "password=abc" becomes "password=***"
        // and "secret: 'a b'" becomes "secret: ***".
        string redacted = SecretPattern().Replace(message, m => $"{m.Groups[1].Value}{m.Groups[2].Value}***");
        string[] snapshot;
        // A copy is taken under the lock so the replace loop runs without holding it while
        // registrations change.
        lock (_lock) snapshot = _secrets.Values.ToArray();
        // Secrets shorter than 4 characters are skipped; replacing something like "ab" would mask
        // ordinary words throughout the message.
        foreach (var secret in snapshot.Where(s => s.Length >= 4))
            redacted = redacted.Replace(secret, "***", StringComparison.Ordinal);
        return redacted;
    }

    // password= / passwd: / secret = … keeps the key and separator and masks the value;
    // a quoted value is masked whole, escaped quotes included. The lookbehind keeps words
    // like `sshpass` unmatched, and an uppercase `PWD=/` (a working directory) is left alone.
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?i)"
        + @"(?<![a-z])(?-i:(?!PWD=/))(password|passwd|pwd|pass|secret)"
        + @"([""']?\s*[=:]\s*)"
        + @"(""(?:[^""\\]|\\.)*""|'(?:[^'\\]|\\.)*'|\S+)")]
    private static partial System.Text.RegularExpressions.Regex SecretPattern();

    // ---- persistence -----------------------------------------------------------

    private void Prepare(string directory, int retentionDays, int loadLimitBytes)
    {
        if (!Directory.Exists(directory)) return;

        // Today is taken in the store's time zone, matching how EntryDay names files, so retention
        // and loading look for the same dates.
        DateTime today = Day(_now());
        // With retention 7 and today the 10th, files dated the 2nd and earlier are deleted; the
        // 3rd survives.
        DateTime cutoff = today.AddDays(-retentionDays);
        try
        {
            foreach (string file in Directory.EnumerateFiles(directory, "*.jsonl"))
            {
                // Dated by its own name, not mtime: a backup or an OS restore must not
                // keep a week-old log alive.
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day) && day < cutoff)
                {
                    // A file held open elsewhere stays until the next start; the rest are still deleted.
                    try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Yesterday's tail rounds out a day that spans midnight; a legacy `*.log` is skipped.
        var loaded = new List<LogEntry>();
        foreach (DateTime day in new[] { today.AddDays(-1), today })
            foreach (string line in TailLines(FilePath(day), loadLimitBytes))
            {
                try
                {
                    // Lines missing Message or ConnectionName are dropped, since filtering and
                    // export read both without null checks.
                    if (JsonSerializer.Deserialize<LogEntry>(line, Json) is { Message: not null, ConnectionName: not null } entry)
                        loaded.Add(entry);
                }
                catch (Exception ex) when (ex is JsonException or FormatException) { /* half-written last line */ }
            }
        // Keeps only the newest _capacity loaded lines, yesterday's first, so the ring starts in
        // date order.
        _ring.AddRange(loaded.Skip(Math.Max(0, loaded.Count - _capacity)));
    }

    private static IEnumerable<string> TailLines(string path, int limit)
    {
        byte[] bytes;
        long start;

        // Another instance may hold the file open for writing, and a scanner or sync
        // client can briefly hold any file; share read, write and delete so neither
        // makes loading fail.
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Only the last limit bytes are read; a file shorter than the limit is read from
            // offset 0 and keeps its first line.
            start = Math.Max(0, stream.Length - limit);
            stream.Seek(start, SeekOrigin.Begin);
            bytes = new byte[stream.Length - start];

            // One Read() may legitimately return a short count; a torn last line then
            // fails JSON and drops the last real entry.
            stream.ReadExactly(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        // A tail that starts mid-line lost its first line's head; skip to the next newline.
        int first = 0;
        // Back up to the first newline so the partial first line is dropped; IndexOf gives -1 when
        // there is none, so first becomes 0.
        if (start > 0) first = Array.IndexOf(bytes, (byte)'\n') + 1;
        // A tail with no newline at all is one partial line, so nothing in it can be parsed and
        // nothing is returned.
        if (first <= 0 && start > 0) return [];
        return System.Text.Encoding.UTF8.GetString(bytes, first, bytes.Length - first)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    private DateTime Day(DateTimeOffset date) =>
        TimeZoneInfo.ConvertTime(date, _zone).Date;

    private string FilePath(DateTime day) =>
        Path.Combine(_directory!, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");

    private void ScheduleWrite(bool urgent)
    {
        if (_directory == null) return;
        // After Dispose the timer is disposed, so every later Add writes synchronously on the
        // logging thread.
        if (urgent || _disposed)
        {
            // Error lines go out at once instead of waiting for the debounce; after
            // Dispose the timer is gone, so the write happens inline.
            if (_disposed) WritePending();
            else ThreadPool.QueueUserWorkItem(_ => WritePending());
            return;
        }

        lock (_lock)
        {
            // Only the first non-urgent Add in a window arms the one-shot timer; later entries
            // ride along in the same batch about a second later.
            if (_writeScheduled || _disposed) return;
            _writeScheduled = true;
            _writeTimer.Change(1000, Timeout.Infinite);
        }
    }

    /// <summary>Writes anything still pending — call before exit so the tail isn't lost.</summary>
    public void Flush() => WritePending();

    public void Dispose()
    {
        // Set under _lock so a ScheduleWrite racing Dispose either sees the flag or armed the
        // timer before it is disposed; Flush then writes what is left.
        lock (_lock) _disposed = true;
        _writeTimer.Dispose();
        Flush();
    }

    /// <remarks>Public so the disk invariants are testable without racing the timer.</remarks>
    public void WritePending()
    {
        lock (_writeLock)
        {
            List<LogEntry> batch;
            lock (_lock)
            {
                // Cleared before the empty check so a timer tick with nothing to write still lets
                // the next Add arm the timer again.
                _writeScheduled = false;
                if (_directory == null || _pending.Count == 0) return;
                batch = [.. _pending];
                _pending.Clear();
            }

            try
            {
                Directory.CreateDirectory(_directory);
                // A batch that spans local midnight is split by each entry's own day, so entries
                // land in the file for the date they carry.
                var lines = batch.GroupBy(EntryDay)
                    .ToDictionary(g => g.Key, g => g.Select(e => JsonSerializer.Serialize(e, Json)).ToArray());
                foreach ((DateTime day, string[] written) in lines)
                    File.AppendAllLines(FilePath(day), written);
                _writeFailed = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the first failure in a run is logged; that warning itself lands in
                // _pending, so logging every failure would grow the backlog on each retry.
                if (!_writeFailed)
                {
                    _writeFailed = true;
                    // Add re-enters ScheduleWrite, which can queue another WritePending;
                    // _writeLock is reentrant on this thread, so a nested inline call does not
                    // deadlock.
                    Add(LogLevel.Warning, LogSource.App, CoreStrings.LogDiskWriteFailed(string.Empty, ex.Message));
                }
                // The failed batch goes back in front of anything logged since, so the file order
                // stays the log order on the next attempt.
                lock (_lock) _pending.InsertRange(0, batch);
                return;
            }
        }
    }

    private DateTime EntryDay(LogEntry e) => Day(e.Date);

    private sealed class DateConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateTimeOffset.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The block the log window copies and support reads — header first, one line per entry
    /// in the window's own columns, version and OS up top.
    /// </summary>
    /// <remarks>
    /// <paramref name="exportedAt"/> is supplied by the caller, not read from the clock here.
    /// </remarks>
    public static string ExportText(IEnumerable<LogEntry> entries, LogExportInfo info,
        string filterDescription, DateTimeOffset exportedAt, TimeZoneInfo? timeZone = null)
    {
        TimeZoneInfo zone = timeZone ?? TimeZoneInfo.Local;
        string Local(DateTimeOffset date, string format) =>
            TimeZoneInfo.ConvertTime(date, zone).ToString(format, CultureInfo.InvariantCulture);

        var builder = new System.Text.StringBuilder()
            .Append($"mRemoteFG {info.AppVersion}\n")
            .Append($"Windows {info.OsVersion} · {info.Architecture}\n")
            .Append(string.Format(CoreStrings.LogExportedAt, Local(exportedAt, "yyyy-MM-dd HH:mm:ss"))).Append('\n')
            .Append(string.Format(CoreStrings.LogFilter, filterDescription)).Append('\n')
            .Append(new string('-', 60)).Append('\n');

        foreach (LogEntry entry in entries)
        {
            // An entry with no connection shows "-" so the column never comes out empty.
            string connection = entry.ConnectionName.Length == 0 ? "-" : entry.ConnectionName;
            builder.Append($"{Local(entry.Date, "yyyy-MM-dd HH:mm:ss.fff")} " +
                $"{LogLabels.Label(entry.Level),-5} [{LogLabels.Label(entry.Source)}] {connection}: {entry.Message}\n");
        }
        return builder.ToString();
    }
}
