/*
 * Starts the ssh child that carries SFTP and hands its pipes to an SftpClient. The child's stdout
 * becomes the client's input and its stdin the client's output, each wrapped in a DeadlineStream.
 * Stderr is drained in the background and dropped. Both the client's Dispose and a DeadlineStream
 * timer end in Dispose here, which stops the child only once. Calling Authenticated shortens the
 * per-call timeout from 300000 ms to 45000 ms.
 */
using System.ComponentModel;

using System.Diagnostics;



namespace MRemoteWin.Core;



public sealed partial class SftpProcess : IDisposable

{

    private readonly Process? _process;

    private readonly OverlappedChild? _child;

    /// <summary>
    /// _closed makes Dispose run once. _timeout, in milliseconds, is read by each DeadlineStream
    /// call through Volatile.Read.
    /// </summary>
    private int _closed, _timeout = 300000;

    public SftpClient Client { get; }



    public SftpProcess(string executable, IEnumerable<string> arguments, IReadOnlyDictionary<string, string>? environment = null)

    {

        Stream input, output, error;

        if (OperatingSystem.IsWindows())

        {

            _child = OverlappedChild.Start(executable, arguments, environment);

            input = _child.Input;

            output = _child.Output;

            error = _child.Error;

        }

        else

        {

            var info = new ProcessStartInfo(executable)

            {

                RedirectStandardInput = true,

                RedirectStandardOutput = true,

                RedirectStandardError = true,

                UseShellExecute = false,

                CreateNoWindow = true,

            };

            foreach (var argument in arguments) info.ArgumentList.Add(argument);

            if (environment is not null)

            {

                // A supplied environment replaces the inherited one entirely instead of adding to
                // it.
                info.Environment.Clear();

                foreach (var pair in environment) info.Environment[pair.Key] = pair.Value;

            }

            _process = Process.Start(info) ?? throw new IOException(CoreStrings.SftpInvalidPacket);

            input = _process.StandardInput.BaseStream;

            output = _process.StandardOutput.BaseStream;

            error = _process.StandardError.BaseStream;

        }

        // Stderr is read until it ends so the child does not stall on a full error pipe; errors
        // raised when the pipe closes just end the task.
        _ = Task.Run(async () =>

        {

            byte[] buffer = new byte[4096];

            try

            {

                while ((await error.ReadAsync(buffer, CancellationToken.None)) > 0) { }

            }

            catch (IOException)

            {

            }

            catch (ObjectDisposedException)

            {

            }

            catch (InvalidOperationException)

            {

            }

        });

        Client = new(new DeadlineStream(output, this), new DeadlineStream(input, this), Dispose);

    }



    public void Authenticated() => Volatile.Write(ref _timeout, 45000);



    public void Dispose()

    {

        void Safely(Action action)

        {

            try

            {

                action();

            }

            catch (IOException)

            {

            }

            catch (ObjectDisposedException)

            {

            }

            catch (InvalidOperationException)

            {

            }

        }

        // Interlocked.Exchange lets only the first of concurrent callers, such as a timer and the
        // client, do the teardown.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;

        if (_child is not null && OperatingSystem.IsWindows())

        {

            _child.Dispose();

            return;

        }

        var process = _process!;

        // The process may exit between the check and Kill, or fail to be killed. Either case is
        // ignored so the streams are still disposed.
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (Win32Exception) { }

        Safely(() => process.StandardInput.Dispose());

        Safely(() => process.StandardOutput.Dispose());

        Safely(() => process.StandardError.Dispose());

        process.Dispose();

    }



}
