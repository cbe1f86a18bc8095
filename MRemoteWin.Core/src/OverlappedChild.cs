/*
 * Starts a Windows child process whose stdin, stdout and stderr are each one end of its own
 * asynchronous named pipe. For each stream Pipe creates a server end kept by the parent and opens
 * an inheritable client end for the child. Start then passes the three client ends to
 * CreateProcessW and closes the parent's copies of them once the child exists. The Process object
 * is kept only for killing the child, so Dispose kills the whole process tree and then disposes
 * the three server ends, which ends any read still waiting on them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MRemoteWin.Core;

/// <summary>
/// The Windows branch of <see cref="SftpProcess"/>: a child process whose standard streams are
/// overlapped named pipes, so disposing it ends the child and no read stays blocked on them.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OverlappedChild : IDisposable
{
    /// <summary>
    /// Null when the child exited before it could be looked up by id; Dispose then only disposes
    /// the pipes.
    /// </summary>
    private readonly Process? _process;
    /// <summary>
    /// The parent's server ends, owned by this object and disposed only in Dispose.
    /// </summary>
    private readonly NamedPipeServerStream _input, _output, _error;

    private OverlappedChild(Process? process, NamedPipeServerStream input, NamedPipeServerStream output, NamedPipeServerStream error)
    {
        _process = process;
        _input = input;
        _output = output;
        _error = error;
    }

    /// <summary>The child's standard input.</summary>
    public Stream Input => _input;

    /// <summary>The child's standard output.</summary>
    public Stream Output => _output;

    /// <summary>
    /// The child's standard error, read the same way as Output.
    /// </summary>
    public Stream Error => _error;

    /// <param name="environment">The child's whole environment; null inherits this process's.</param>
    public static OverlappedChild Start(string executable, IEnumerable<string> arguments, IReadOnlyDictionary<string, string>? environment)
    {
        // pipes collects every server end made so far, so a failure part way through disposes them
        // all; childEnds collects the child's handles, which the finally block always closes,
        // whether Start succeeds or fails.
        var pipes = new List<NamedPipeServerStream>();
        var childEnds = new List<SafeFileHandle>();
        try
        {
            // Directions are seen from the parent: it writes stdin (Out) and reads stdout and
            // stderr (In). The order of these three calls fixes childEnds as 0 stdin, 1 stdout, 2
            // stderr, which the StartupInfo below relies on.
            var input = Pipe(PipeDirection.Out, pipes, childEnds);
            var output = Pipe(PipeDirection.In, pipes, childEnds);
            var error = Pipe(PipeDirection.In, pipes, childEnds);
            var startup = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                dwFlags = StartfUseStdHandles,
                hStdInput = childEnds[0].DangerousGetHandle(),
                hStdOutput = childEnds[1].DangerousGetHandle(),
                hStdError = childEnds[2].DangerousGetHandle(),
            };
            // The command line is passed in a mutable buffer because CreateProcessW may write into
            // the string it is given.
            var commandLine = new StringBuilder(SshLaunch.CommandLine(executable, arguments));
            // A null environment passes no block to CreateProcessW, so the child inherits this
            // process's environment; otherwise the block from SshLaunch becomes its whole
            // environment.
            var block = environment is null ? null : SshLaunch.EnvironmentBlock(environment);
            // Handle inheritance is turned on so the child gets the three inheritable pipe ends;
            // CreateUnicodeEnvironment is needed because the block is marshalled as a UTF-16
            // string.
            if (!CreateProcessW(executable, commandLine, IntPtr.Zero, IntPtr.Zero, true,
                    CreateNoWindow | CreateUnicodeEnvironment, block, null, ref startup, out var info))
                throw new Win32Exception();
            // The child's main thread handle is never used, so it is closed at once.
            CloseHandle(info.hThread);
            Process? process = null;
            try
            {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // which is the case when the child has already exited.
                process = Process.GetProcessById(info.dwProcessId);
            }
            catch (ArgumentException)
            {
                // Already gone: its pipes report end of stream.
            }
            // The raw process handle from CreateProcessW is closed whichever way the lookup went;
            // from here on only the Process object, if any, refers to the child.
            CloseHandle(info.hProcess);
            return new OverlappedChild(process, input, output, error);
        }
        catch
        {
            // On any failure the server ends made so far are disposed before the exception goes
            // on; the child ends are left to the finally block.
            foreach (var pipe in pipes) pipe.Dispose();
            throw;
        }
        finally
        {
            // The child holds its own copies; the parent's would keep the pipes open after it exits.
            foreach (var end in childEnds) end.Dispose();
        }
    }

    private static NamedPipeServerStream Pipe(PipeDirection direction, List<NamedPipeServerStream> pipes, List<SafeFileHandle> childEnds)
    {
        // A fresh GUID gives each pipe its own name, and the single instance allowed means only
        // one client can ever connect to it.
        var name = "mrm-child-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, direction, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        pipes.Add(server);
        var security = new SecurityAttributes { nLength = Marshal.SizeOf<SecurityAttributes>(), bInheritHandle = true };
        // The child's access is the opposite of the parent's direction: when the parent writes
        // (Out) the child end is opened for reading, otherwise for writing. A share mode of 0 lets
        // no other open share this handle.
        var child = CreateFileW(@"\\.\pipe\" + name, direction == PipeDirection.Out ? GenericRead : GenericWrite,
            0, ref security, OpenExisting, 0, IntPtr.Zero);
        // new Win32Exception() takes the last Win32 error set by CreateFileW; the server end is
        // already in pipes, so Start's catch disposes it.
        if (child.IsInvalid)
            throw new Win32Exception();
        childEnds.Add(child);
        // The child end is already open, so this returns at once.
        server.WaitForConnection();
        return server;
    }

    /// <summary>
    /// Kills before disposing, so the child cannot keep running against pipes that are gone.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Kill(true) ends the child and its descendants; an exception from a child that exits
            // in the meantime is ignored.
            if (_process is { HasExited: false }) _process.Kill(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
        _process?.Dispose();
        // Disposing the server ends is what ends any read still pending on Output or Error.
        _input.Dispose();
        _output.Dispose();
        _error.Dispose();
    }

    /// <summary>
    /// The Win32 values STARTF_USESTDHANDLES, CREATE_NO_WINDOW, CREATE_UNICODE_ENVIRONMENT,
    /// GENERIC_READ, GENERIC_WRITE and OPEN_EXISTING, under the names the calls above use.
    /// </summary>
    private const int StartfUseStdHandles = 0x100;
    private const uint CreateNoWindow = 0x08000000;
    private const uint CreateUnicodeEnvironment = 0x400;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint OpenExisting = 3;

    /// <summary>
    /// Mirrors the Win32 SECURITY_ATTRIBUTES; the bool field marshals as a 4-byte BOOL, and a null
    /// descriptor gives default security.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        /// <summary>
        /// Set to the marshalled size of the struct, so the API can tell which layout it was given.
        /// </summary>
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        /// <summary>
        /// The three standard handles are read by the child only because dwFlags includes
        /// STARTF_USESTDHANDLES.
        /// </summary>
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, ref SecurityAttributes security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, string? environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
