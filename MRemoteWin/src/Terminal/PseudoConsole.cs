/*
 * Runs a command line inside a Windows pseudo console and exposes the two pipe ends this process
 * keeps: one whose writes reach the process, and one that yields its terminal output. Start
 * creates two anonymous pipes, gives one end of each to CreatePseudoConsole, and attaches the
 * console to a new process through a one-entry thread attribute list. It then wraps the remaining
 * ends in FileStreams. WaitForExit turns the process handle into a Task that completes from a
 * thread-pool wait. Resize has an effect only until Dispose, which closes the input, then the
 * console, then the output.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MRemoteWin.Terminal;

/// <summary>
/// A process running under a Windows pseudo console (ConPTY): what is written to Input reaches it
/// as typed keys, and Output carries what it draws, terminal sequences included.
/// </summary>
internal sealed class PseudoConsole : IDisposable
{
    /// <summary>
    /// The pseudo console handle, closed only in Dispose.
    /// </summary>
    private readonly IntPtr _console;
    private readonly FileStream _input;
    private readonly FileStream _output;
    /// <summary>
    /// Set once by Dispose; it makes a second Dispose do nothing and makes Resize do nothing
    /// afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so only Start builds an instance, and only after the process exists.
    /// </summary>
    private PseudoConsole(IntPtr console, FileStream input, FileStream output, Task<int> exited)
    {
        _console = console;
        _input = input;
        _output = output;
        Exited = exited;
    }

    public Stream Input => _input;

    public Stream Output => _output;

    /// <summary>Completes with the process's exit code.</summary>
    public Task<int> Exited { get; }

    /// <param name="environmentBlock">The whole environment, double-NUL terminated.</param>
    public static PseudoConsole Start(string commandLine, string environmentBlock, short cols, short rows)
    {
        // Anonymous pipe for input: the console reads inputRead, and this class writes inputWrite.
        // A size of 0 asks for the default buffer.
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)) throw new Win32Exception();
        if (!CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0)) throw new Win32Exception();
        // Returns an HRESULT instead of setting the last error, so it is checked as a number
        // below.
        var result = CreatePseudoConsole(new Coord(cols, rows), inputRead, outputWrite, 0, out var console);
        // The console holds its own copies of these ends.
        inputRead.Dispose();
        // With this process's copy of the write end gone, the console is the only writer, so reads
        // of Output can reach end of stream once the console closes.
        outputWrite.Dispose();
        // On failure, the two ends still held here are released before throwing with the returned
        // HRESULT.
        if (result != 0)
        {
            inputWrite.Dispose();
            outputRead.Dispose();
            throw new Win32Exception(result);
        }

        var attributes = IntPtr.Zero;
        try
        {
            var size = IntPtr.Zero;
            // This first call is made with no list and serves only to learn the size needed for
            // one attribute; its return value is ignored.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attributes, 0, (IntPtr)ProcThreadAttributePseudoConsole, console, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();
            // cb is set to the size of StartupInfoEx, and the extended flag below makes
            // CreateProcessW read AttributeList. The standard handles stay zero.
            var startup = new StartupInfoEx { StartupInfo = { cb = Marshal.SizeOf<StartupInfoEx>() }, AttributeList = attributes };
            // Handles are not inherited. CreateUnicodeEnvironment matches the UTF-16 environment
            // block that the Unicode marshalling passes.
            if (!CreateProcessW(null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    ExtendedStartupInfoPresent | CreateUnicodeEnvironment, environmentBlock, null, ref startup, out var process))
                throw new Win32Exception();
            // Only the process handle is needed, and it now belongs to WaitForExit.
            CloseHandle(process.hThread);
            return new PseudoConsole(console,
                new FileStream(inputWrite, FileAccess.Write),
                new FileStream(outputRead, FileAccess.Read),
                WaitForExit(process.hProcess));
        }
        catch
        {
            // Any failure after the console exists closes it and both kept pipe ends before
            // rethrowing.
            ClosePseudoConsole(console);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            // Runs on success and on failure alike, so the attribute list is always deleted and
            // freed once it has been allocated.
            if (attributes != IntPtr.Zero)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    private static Task<int> WaitForExit(IntPtr process)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running on the thread-pool wait
        // callback.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // ownsHandle: true means that disposing the event also closes the process handle.
        var handle = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process, ownsHandle: true) };
        ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
        {
            // The exit code is read before handle.Dispose closes the process handle; a code above
            // int.MaxValue becomes negative in the cast below.
            GetExitCodeProcess(process, out var code);
            handle.Dispose();
            exited.TrySetResult((int)code);
        }, null, Timeout.Infinite, executeOnlyOnce: true);
        return exited.Task;
    }

    public void Resize(short cols, short rows)
    {
        if (!_disposed) ResizePseudoConsole(_console, new Coord(cols, rows));
    }

    /// <summary>Closing the console ends the process in it; reads of Output then end.</summary>
    public void Dispose()
    {
        // The order matters: input first, then the console, then output, so Output stays open
        // until ClosePseudoConsole returns.
        if (_disposed) return;
        _disposed = true;
        _input.Dispose();
        ClosePseudoConsole(_console);
        _output.Dispose();
    }

    /// <summary>
    /// Creation flags for CreateProcessW, named after their meanings.
    /// </summary>
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    /// <summary>
    /// The attribute key passed to UpdateProcThreadAttribute to attach the console.
    /// </summary>
    private const int ProcThreadAttributePseudoConsole = 0x00020016;

    /// <summary>
    /// X is the column count and Y the row count; it is passed by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    /// <summary>
    /// Field order and types follow STARTUPINFOW, which the sequential layout relies on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    /// <summary>
    /// SetLastError lets the parameterless Win32Exception pick up the failure code.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string? application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint flags, string environment, string? directory, ref StartupInfoEx startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
