using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace MRemoteWin.Core;

/// <summary>One pipe line per question and one line back; never a durable request record.</summary>
public sealed class AskPassServer : IAsyncDisposable
{
    /// <summary>
    /// A random name per server, sixteen hex digits of a fresh Guid, so connections do not share a
    /// pipe.
    /// </summary>
    public string PipeName { get; } = "mrm-ap-" + Guid.NewGuid().ToString("N")[..16];

    private readonly CancellationTokenSource _stop = new();
    private readonly Func<string, Task<string?>> _answer;
    private readonly Task _loop;
    private int _disposed;

    public AskPassServer(Func<string, Task<string?>> answer)
    {
        _answer = answer;
        // The loop starts in the constructor, so PipeName can be served as soon as the object
        // exists.
        _loop = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // One instance: a second connection must queue, never read another one's
                // answer. CurrentUserOnly limits the pipe to the user.
                var pipe = new NamedPipeServerStream(
                    PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Each question gets a fresh pipe instance, disposed before the next one is
                // created.
                await using (pipe.ConfigureAwait(false))
                {
                    await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                    using var reader = new StreamReader(pipe, AskPassProtocol.Utf8, false, 1024, leaveOpen: true);
                    await using var writer = new StreamWriter(pipe, AskPassProtocol.Utf8, leaveOpen: true) { NewLine = "\n", AutoFlush = true };
                    // The helper sends one question per process. The read is cancellable, so
                    // disposal never waits on a silent helper.
                    var line = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                    // A malformed request is answered with CANCEL rather than passed to the answer
                    // callback.
                    string? answer = AskPassProtocol.TryParseRequest(line, out var prompt) ? await _answer(prompt).ConfigureAwait(false) : null;
                    await writer.WriteLineAsync(AskPassProtocol.Answer(answer)).ConfigureAwait(false);
					// Wait for the helper to take the answer and hang up, so this instance is gone
					// before the next question arrives. The bound covers a helper that never comes.
					using var linger = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
					// Five seconds after writing the answer, the instance is dropped even if the
					// helper never hangs up.
					linger.CancelAfter(TimeSpan.FromSeconds(5));
					try
					{
						await reader.ReadLineAsync(linger.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
					{
						// A stuck helper must not strand the next question either.
					}
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation from disposal ends the loop; the linger timeout is caught
                // inside.
                break;
            }
            catch (IOException)
            {
                // A failed connection only costs that one question; keep the next one served.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Makes a second dispose a no-op, so the token source is not cancelled after being
        // disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when the loop wakes on the cancelled token.
        }

        // Disposed only after the loop has finished, because the loop still reads its token.
        _stop.Dispose();
    }
}
