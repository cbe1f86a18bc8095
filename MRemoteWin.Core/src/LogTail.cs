using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MRemoteWin.Core;

/// <summary>
/// Reads a log file that another process holds open, polling it and opening it with full sharing
/// so the writer is never blocked.
/// Lives in core so the whole tail contract runs under test while the process it feeds runs elsewhere.
/// </summary>
public sealed class LogTail : IDisposable
{
    private readonly Timer _timer;
    private readonly string _path;
    private readonly Action<string> _line;
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    private readonly StringBuilder _partial = new();
    private readonly object _lock = new();
    private long _offset;
    private bool _disposed;

    /// <param name="line">Called with each complete line, without its terminator.</param>
    public LogTail(string path, Action<string> line)
    {
        _path = path;
        _line = line;
        // First poll after 200 ms, then every 200 ms on a thread-pool thread; the lock serializes
        // polls that overlap.
        _timer = new Timer(_ => ReadAvailable(), null, dueTime: 200, period: 200);
    }

    /// <summary>Public so the process boundary can be tested without a timer in the picture.</summary>
    public void ReadAvailable()
    {
        lock (_lock)
        {
            if (_disposed) return;
            ReadLocked();
        }
    }

    /// <summary>
    /// Failures are swallowed on purpose: the file may not exist yet when the process starts, and
    /// skipping one poll is better than stopping the tail.
    /// </summary>
    private void ReadLocked()
    {
        byte[] bytes;
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            // A shorter file than the offset means ssh wrote a new log at this path, and
            // reading from the old offset would then skip the beginning of it forever.
            if (stream.Length < _offset)
            {
                _offset = 0;
                // The old log's unfinished last line is delivered as it is and its incomplete
                // character dropped, so neither joins the first line of the new log.
                _decoder.Reset();
                if (_partial.Length > 0) Emit();
            }
            // Reads only bytes written since the last poll; _offset counts bytes, not characters.
            stream.Seek(_offset, SeekOrigin.Begin);
            // Sized from the length at open time, so bytes appended during the read wait for the
            // next poll.
            bytes = new byte[stream.Length - _offset];
            var read = stream.Read(bytes, 0, bytes.Length);
            _offset += read;
            // Read may return fewer bytes than asked; the offset and buffer follow what actually
            // arrived.
            bytes = bytes[..read];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // The decoder keeps an incomplete UTF-8 sequence between reads, so a boundary that
        // splits a character never turns it into '\uFFFD'.
        var characters = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
        _decoder.GetChars(bytes, 0, bytes.Length, characters, 0);
        foreach (var c in characters)
        {
            if (c == '\n') Emit();
            else _partial.Append(c);
        }
    }

    private void Emit()
    {
        // Handles CRLF endings by dropping the trailing carriage return; a lone '\r' elsewhere
        // stays in the line.
        var line = _partial.ToString().TrimEnd('\r');
        _partial.Clear();
        _line(line);
    }

    public void Dispose()
    {
        // The timer is stopped first so no new poll starts, and the lock then waits for one
        // already running.
        _timer.Dispose();
        lock (_lock)
        {
            if (_disposed) return;

            // The process is already finished, so what it wrote after the last poll is
            // still on disk, and a log whose end nobody ever saw is useless.
            ReadLocked();
            // A final line without a newline is still delivered.
            if (_partial.Length > 0) Emit();
            _disposed = true;
        }
    }
}
