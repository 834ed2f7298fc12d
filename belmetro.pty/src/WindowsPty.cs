using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace belmetro.pty;

/// <summary>
/// A pseudo-terminal on Windows, through the pseudo console (ConPTY).
/// </summary>
/// <remarks>
/// The program is started attached to the pseudo console; this side keeps the write end of its
/// input pipe and the read end of its output pipe.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsPty(
    IntPtr console,
    SafeProcessHandle process,
    FileStream input,
    FileStream output) : IPty
{
    private readonly IntPtr _console = console;
    private readonly SafeProcessHandle _process = process;
    private readonly FileStream _input = input;
    private readonly FileStream _output = output;
    /// <summary>This is 0 until Dispose and then 1, like UnixPty's.</summary>
    private int _disposed;

    /// <summary>
    /// Creates a pseudo console of the start size, starts the program attached to it, and
    /// returns both pipe ends as blocking streams.
    /// </summary>
    public static WindowsPty Start(PtyStartInfo info)
    {
        // inputRead and outputWrite are the pseudo console's ends; it holds its own copies, so
        // ours are closed once it exists.
        if (!Native.CreatePipe(out SafeFileHandle inputRead, out SafeFileHandle inputWrite, IntPtr.Zero, 0))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreatePipe");
        if (!Native.CreatePipe(out SafeFileHandle outputRead, out SafeFileHandle outputWrite, IntPtr.Zero, 0))
        {
            int error = Marshal.GetLastPInvokeError();
            inputRead.Dispose();
            inputWrite.Dispose();
            throw new Win32Exception(error, "CreatePipe");
        }

        IntPtr console = IntPtr.Zero;
        IntPtr attributes = IntPtr.Zero;
        try
        {
            int result = Native.CreatePseudoConsole(Size(info.Cols, info.Rows), inputRead, outputWrite, 0, out console);
            if (result != 0) throw new Win32Exception(result, "CreatePseudoConsole");
            inputRead.Dispose();
            outputWrite.Dispose();

            // The pseudo console is handed to the new process as its one thread attribute.
            IntPtr attributesSize = IntPtr.Zero;
            Native.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attributesSize);
            attributes = Marshal.AllocHGlobal(attributesSize);
            if (!Native.InitializeProcThreadAttributeList(attributes, 1, 0, ref attributesSize))
            {
                int error = Marshal.GetLastPInvokeError();
                Marshal.FreeHGlobal(attributes);
                attributes = IntPtr.Zero;
                throw new Win32Exception(error, "InitializeProcThreadAttributeList");
            }
            if (!Native.UpdateProcThreadAttribute(attributes, 0, Native.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                    console, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "UpdateProcThreadAttribute");

            var startup = new Native.STARTUPINFOEX { lpAttributeList = attributes };
            startup.StartupInfo.cb = Marshal.SizeOf<Native.STARTUPINFOEX>();
            // Standard handles left empty: without this, a host whose own output is redirected
            // (a service) hands that output to the program instead of the pseudo console.
            startup.StartupInfo.dwFlags = Native.STARTF_USESTDHANDLES;

            // Argv0 is Unix's; Windows has only the command line.
            var commandLine = new StringBuilder(Quote(info.Program));
            foreach (string argument in info.Arguments) commandLine.Append(' ').Append(Quote(argument));

            if (!Native.CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    Native.EXTENDED_STARTUPINFO_PRESENT | Native.CREATE_UNICODE_ENVIRONMENT,
                    EnvironmentBlock(info), info.WorkingDirectory, ref startup, out Native.PROCESS_INFORMATION created))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "CreateProcess " + info.Program);
            Native.CloseHandle(created.hThread);

            var inputStream = new FileStream(inputWrite, FileAccess.Write, bufferSize: 0);
            var outputStream = new FileStream(outputRead, FileAccess.Read, bufferSize: 0);
            return new WindowsPty(console, new SafeProcessHandle(created.hProcess, ownsHandle: true),
                inputStream, outputStream);
        }
        catch
        {
            // Everything made above is released on any failure; no process was started.
            if (console != IntPtr.Zero) Native.ClosePseudoConsole(console);
            inputRead.Dispose();
            outputWrite.Dispose();
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            if (attributes != IntPtr.Zero)
            {
                Native.DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    /// <summary>
    /// The inherited environment or none, then the start info's entries on top; a null value
    /// removes the variable. Names fold their case, as Windows folds them.
    /// </summary>
    private static string EnvironmentBlock(PtyStartInfo info)
    {
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (info.InheritEnvironment)
        {
            foreach (System.Collections.DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
                variables[(string)entry.Key] = (string?)entry.Value ?? string.Empty;
        }
        foreach (KeyValuePair<string, string?> variable in info.Environment)
        {
            if (variable.Value is null) variables.Remove(variable.Key);
            else variables[variable.Key] = variable.Value;
        }

        // "A=1\0B=2\0\0": each entry ends with a terminator and the block with one more.
        var block = new StringBuilder();
        foreach (KeyValuePair<string, string> variable in variables)
            block.Append(variable.Key).Append('=').Append(variable.Value).Append('\0');
        return block.Append('\0').ToString();
    }

    /// <summary>
    /// One argument quoted so that the program's command-line parser reads it back unchanged:
    /// backslashes are doubled only before a quote.
    /// </summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;

        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in argument)
        {
            if (c == '\\') { backslashes++; continue; }
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    private static Native.COORD Size(int cols, int rows) =>
        new() { X = (short)Math.Min(cols, short.MaxValue), Y = (short)Math.Min(rows, short.MaxValue) };

    /// <inheritdoc />
    public Stream Input => _input;

    /// <inheritdoc />
    public Stream Output => _output;

    /// <inheritdoc />
    public void Resize(int cols, int rows)
    {
        // Like UnixPty: non-positive sizes and calls after Dispose are ignored.
        if (cols <= 0 || rows <= 0 || Volatile.Read(ref _disposed) != 0) return;
        Native.ResizePseudoConsole(_console, Size(cols, rows));
    }

    /// <inheritdoc />
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        // The process handle is signalled when the process exits.
        using var exited = new ProcessWaitHandle(_process);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(
            exited, (_, _) => done.TrySetResult(), null, Timeout.Infinite, executeOnlyOnce: true);
        try
        {
            await done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            registration.Unregister(null);
        }

        if (!Native.GetExitCodeProcess(_process, out int exitCode))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "GetExitCodeProcess");
        return exitCode;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The first caller runs the shutdown. Later and concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Closing the input and then the pseudo console ends the programs attached to it, as
        // closing a console window would.
        _input.Dispose();
        Native.ClosePseudoConsole(_console);

        // Give the program a second to exit, then end it.
        if (Native.WaitForSingleObject(_process, 1000) != 0) Native.TerminateProcess(_process, 1);

        // Output is closed only after the program has ended.
        _output.Dispose();
        _process.Dispose();
    }

    /// <summary>The process handle as a wait handle; it does not own the handle.</summary>
    private sealed class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(SafeProcessHandle process) =>
            SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), ownsHandle: false);
    }

    private static class Native
    {
        public const int STARTF_USESTDHANDLES = 0x00000100;
        public const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        public static readonly IntPtr PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

        [StructLayout(LayoutKind.Sequential)]
        public struct COORD
        {
            public short X;
            public short Y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public IntPtr lpReserved;
            public IntPtr lpDesktop;
            public IntPtr lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFOEX
        {
            public STARTUPINFO StartupInfo;
            public IntPtr lpAttributeList;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CreatePipe(out SafeFileHandle readPipe, out SafeFileHandle writePipe,
            IntPtr pipeAttributes, int size);

        [DllImport("kernel32.dll")]
        public static extern int CreatePseudoConsole(COORD size, SafeFileHandle input, SafeFileHandle output,
            uint flags, out IntPtr console);

        [DllImport("kernel32.dll")]
        public static extern int ResizePseudoConsole(IntPtr console, COORD size);

        [DllImport("kernel32.dll")]
        public static extern void ClosePseudoConsole(IntPtr console);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool InitializeProcThreadAttributeList(IntPtr attributeList, int attributeCount,
            int flags, ref IntPtr size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool UpdateProcThreadAttribute(IntPtr attributeList, uint flags, IntPtr attribute,
            IntPtr value, IntPtr size, IntPtr previousValue, IntPtr returnSize);

        [DllImport("kernel32.dll")]
        public static extern void DeleteProcThreadAttributeList(IntPtr attributeList);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateProcess(string? applicationName, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            string environment, string currentDirectory, ref STARTUPINFOEX startupInfo,
            out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(SafeProcessHandle process, out int exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(SafeProcessHandle handle, int milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(SafeProcessHandle process, int exitCode);
    }
}
