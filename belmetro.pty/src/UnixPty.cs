using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace belmetro.pty;

/// <summary>
/// A pseudo-terminal on POSIX operating systems.
/// </summary>
/// <remarks>
/// The shell is started through a native helper that takes the slave side as the shell's
/// terminal; this side keeps the master.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class UnixPty(
    Process process,
    string slave,
    string helper,
    FileStream input,
    FileStream output) : IPty
{
    /// <summary>
    /// One lock shared by all instances, because ptsname's result buffer is process-wide.
    /// </summary>
    private static readonly object PtsNameLock = new();

    private readonly Process _process = process;
    private readonly string _slave = slave;
    private readonly string _helper = helper;
    private readonly FileStream _input = input;
    private readonly FileStream _output = output;
    /// <summary>
    /// This is 0 until Dispose and then 1. It is set with Interlocked and read with Volatile by
    /// Resize.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Opens a pty pair, spawns the shell with the slave as its controlling terminal, and
    /// returns both ends as blocking streams.
    /// </summary>
    public static UnixPty Start(PtyStartInfo info)
    {
        // The helper is resolved before the pty is opened, so a missing helper throws with no
        // descriptor to close.
        string helper = HelperPath();

        int master = OpenMaster(out string slave);

        int inputFd;
        try
        {
            var helperInfo = new ProcessStartInfo(helper) { UseShellExecute = false };
            // The helper takes positional arguments: slave path, cols, rows, directory, program,
            // argument zero, then the arguments. Any change here must match the helper.
            helperInfo.ArgumentList.Add(slave);
            helperInfo.ArgumentList.Add(info.Cols.ToString(System.Globalization.CultureInfo.InvariantCulture));
            helperInfo.ArgumentList.Add(info.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture));
            helperInfo.ArgumentList.Add(info.WorkingDirectory);
            helperInfo.ArgumentList.Add(info.Program);
            // Without Argv0, the program path itself is argument zero.
            helperInfo.ArgumentList.Add(info.Argv0 ?? info.Program);
            foreach (string argument in info.Arguments) helperInfo.ArgumentList.Add(argument);
            // This clears the environment the helper is started with.
            if (!info.InheritEnvironment) helperInfo.Environment.Clear();
            foreach (KeyValuePair<string, string?> variable in info.Environment)
            {
                // Entries are applied after the clear. With InheritEnvironment false, only the
                // non-null entries remain.
                if (variable.Value is null) helperInfo.Environment.Remove(variable.Key);
                else helperInfo.Environment[variable.Key] = variable.Value;
            }
            // The helper applies the limits with setrlimit and removes these variables before the exec.
            if (info.MaxProcesses > 0) helperInfo.Environment["BELMETRO_PTY_MAX_PROCESSES"] = info.MaxProcesses.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (info.MaxMemoryBytes > 0) helperInfo.Environment["BELMETRO_PTY_MAX_MEMORY"] = info.MaxMemoryBytes.ToString(System.Globalization.CultureInfo.InvariantCulture);

            Process helperProcess = Process.Start(helperInfo)
                ?? throw new IOException("The terminal helper did not start");

            // inputFd is a duplicate of the master descriptor, used to write the shell's input. Reading and
            // writing each get their own FileStream that owns and closes its own descriptor.
            // On Linux the duplicate is made close-on-exec, like the master it copies.
            inputFd = OperatingSystem.IsLinux()
                ? Native.Fcntl(master, Native.LinuxF_DUPFD_CLOEXEC, 0)
                : Native.Dup(master);
            if (inputFd < 0)
            {
                int error = Marshal.GetLastPInvokeError();
                // The started helper's group is killed so that no shell outlives a failed start.
                KillGroup(helperProcess.Id, Native.SIGKILL);
                throw new IOException($"dup failed: {error}");
            }

            var outputStream = new FileStream(
                new SafeFileHandle(master, ownsHandle: true), FileAccess.Read, bufferSize: 0);
            var inputStream = new FileStream(
                new SafeFileHandle(inputFd, ownsHandle: true), FileAccess.Write, bufferSize: 0);

            // The write stream is Input, for what the host sends to the shell. The read stream is
            // Output.
            return new UnixPty(helperProcess, slave, helper, inputStream, outputStream);
        }
        catch
        {
            // The master is closed on any failure above. Only the dup path also kills the helper.
            Native.Close(master);
            throw;
        }
    }

    private static int OpenMaster(out string slave)
    {
        // On Linux the master is opened with O_CLOEXEC so that processes started concurrently
        // do not inherit it.
        int flags = Native.O_RDWR
            | (OperatingSystem.IsLinux() ? Native.LinuxO_NOCTTY | Native.LinuxO_CLOEXEC : Native.MacO_NOCTTY);

        // O_NOCTTY keeps the master from becoming this process's controlling terminal. The flag
        // bits differ between Linux and macOS, so each has its own constant.
        int master = Native.PosixOpenPt(flags);
        if (master < 0)
            throw new IOException(
                $"posix_openpt failed: {Marshal.GetLastPInvokeError()}");

        try
        {
            // grantpt and then unlockpt must both succeed before the slave side can be opened.
            if (Native.GrantPt(master) != 0)
                throw new IOException($"grantpt failed: {Marshal.GetLastPInvokeError()}");
            if (Native.UnlockPt(master) != 0)
                throw new IOException($"unlockpt failed: {Marshal.GetLastPInvokeError()}");

            slave = SlaveName(master);
            return master;
        }
        catch
        {
            // The master is closed on any failure up to naming the slave. On success the caller
            // owns it.
            Native.Close(master);
            throw;
        }
    }

    private static string SlaveName(int master)
    {
        if (OperatingSystem.IsLinux())
        {
            // 256 bytes holds names like "/dev/pts/12" with room to spare. If no terminator is
            // found, the whole buffer is taken.
            var buffer = new byte[256];
            if (Native.PtsNameR(master, buffer, (nuint)buffer.Length) != 0)
                throw new IOException(
                    $"ptsname_r failed: {Marshal.GetLastPInvokeError()}");
            int length = Array.IndexOf(buffer, (byte)0);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }

        // Not thread-safe, unlike the Linux variant, hence the lock.
        lock (PtsNameLock)
        {
            IntPtr name = Native.PtsName(master);
            if (name == IntPtr.Zero)
                throw new IOException($"ptsname failed: {Marshal.GetLastPInvokeError()}");
            return Marshal.PtrToStringUTF8(name)
                   ?? throw new IOException("ptsname returned nothing");
        }
    }

    /// <summary>
    /// The helper binary for this platform and architecture, looked for in the package's
    /// runtime folder first and then beside the application.
    /// </summary>
    internal static string HelperPath()
    {
        // This matches the runtime identifier folders, for example "runtimes/linux-arm64/native".
        string platform = OperatingSystem.IsMacOS() ? "osx" : "linux";
        string architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            var other => throw new PlatformNotSupportedException(
                $"No terminal helper is built for {other}"),
        };

        string beside = Path.Combine(AppContext.BaseDirectory, "runtimes", platform + "-" + architecture,
            "native", "belmetro-pty-helper");
        string[] candidates = [beside, Path.Combine(AppContext.BaseDirectory, "belmetro-pty-helper")];
        foreach (string candidate in candidates)
        {
            if (!File.Exists(candidate)) continue;

            UnixFileMode mode = File.GetUnixFileMode(candidate);
            // Only the user execute bit is tested. When it is missing, user, group and other
            // execute are all added.
            if ((mode & UnixFileMode.UserExecute) is 0)
            {
                // NuGet packages do not reliably keep the execute bit.
                try
                {
                    File.SetUnixFileMode(candidate,
                        mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }
                catch (UnauthorizedAccessException) { }
            }

            // The candidate is returned even if the mode could not be changed.
            return candidate;
        }

        // The message names only the first candidate path.
        throw new FileNotFoundException(
            "The terminal helper is missing; looked for " + candidates[0], candidates[0]);
    }

    /// <inheritdoc />
    public Stream Input => _input;

    /// <inheritdoc />
    public Stream Output => _output;

    /// <inheritdoc />
    public int ProcessId => _process.Id;

    /// <inheritdoc />
    public void Resize(int cols, int rows)
    {
        // Non-positive sizes and calls after Dispose are ignored silently, whereas Pty.Start
        // throws for a bad size.
        if (cols <= 0 || rows <= 0 || Volatile.Read(ref _disposed) != 0) return;

        // The helper applies the new size to the slave side.
        using Process? helper = Process.Start(new ProcessStartInfo(_helper)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            ArgumentList = { "--resize", _slave,
                cols.ToString(System.Globalization.CultureInfo.InvariantCulture),
                rows.ToString(System.Globalization.CultureInfo.InvariantCulture) },
        });
        // The wait is at most 5000 ms, then the helper is killed, so Resize cannot hang.
        if (helper is not null && !helper.WaitForExit(5000)) helper.Kill();
    }

    /// <inheritdoc />
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // This is the exit code of the helper process, the one this instance started.
        return _process.ExitCode;
    }

    /// <summary>
    /// Kills every process in the shell's session.
    /// </summary>
    public void Kill() => KillSession(_process.Id, Native.SIGKILL);

    /// <inheritdoc />
    public void Dispose()
    {
        // The first caller runs the shutdown. Later and concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        int shell = _process.Id;

        // Hang up the session and close the input, as a closing terminal would.
        KillSession(shell, Native.SIGHUP);
        // Closing Input here drops the write descriptor. The read side stays open until the end.
        _input.Dispose();

        // Give the shell a second to exit, then kill whatever is left.
        try { _process.WaitForExit(1000); } catch (InvalidOperationException) { }
        // This is sent even if the shell has already exited, to reach jobs still left in its
        // session.
        KillSession(shell, Native.SIGKILL);

        // Output is closed only after the whole session has been killed.
        _output.Dispose();
        _process.Dispose();
    }

    /// <summary>Signals the group the shell was started as its own leader of.</summary>
    private static void KillGroup(int shell, int signal)
    {
        // A negative pid signals the whole process group with that id. The result is ignored, so a
        // group that is already gone is not an error.
        Native.Kill(-shell, signal);
    }

    /// <summary>
    /// Signals everything started inside the pty's session, whichever process group it is in.
    /// </summary>
    private static void KillSession(int shell, int signal)
    {
        KillGroup(shell, signal);

        // The group signal above only reaches members still in the shell's original group;
        // this also reaches those that moved to another group within the session.
        if (OperatingSystem.IsLinux())
        {
            // Every pid on the system is scanned, so the cost grows with the process count.
            foreach (string entry in Directory.EnumerateDirectories("/proc"))
            {
                // Non-numeric entries such as "self" are skipped.
                if (!int.TryParse(Path.GetFileName(entry), out int pid)) continue;
                if (pid == Environment.ProcessId) continue; // Never our own host.
                // An unreadable stat gives -1, which never matches a real session id.
                if (SessionOf(entry) != shell) continue;

                Native.Kill(pid, signal);
            }
        }
        else
        {
            // No procfs; pkill selects the processes by session itself.
            try
            {
                using Process? pkill = Process.Start(new ProcessStartInfo("/usr/bin/pkill")
                {
                    UseShellExecute = false,
                    ArgumentList = { "-" + signal.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "-s", shell.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                });
                // The wait is bounded. If pkill cannot start, only the group signal above was
                // sent.
                pkill?.WaitForExit(5000);
            }
            catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception) { }
        }
    }

    /// <summary>The session a process belongs to, from <c>/proc/&lt;pid&gt;/stat</c>.</summary>
    private static int SessionOf(string procDirectory)
    {
        try
        {
            string stat = File.ReadAllText(Path.Combine(procDirectory, "stat"));
            // The executable name may itself contain spaces or parens, so the fields after it
            // are not at fixed offsets unless that name is skipped first.
            string[] fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            // "42 (a b) S 1 42 42 ..." leaves state, ppid, pgrp, session after ") ", so index 3 is
            // the session.
            return fields.Length > 3 && int.TryParse(fields[3], out int session) ? session : -1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    private static class Native
    {
        /// <summary>
        /// Signal numbers and O_RDWR are the same on Linux and macOS. The NOCTTY and CLOEXEC bits
        /// are not.
        /// </summary>
        public const int O_RDWR = 0x0002;
        public const int LinuxO_NOCTTY = 0x100;
        public const int LinuxO_CLOEXEC = 0x80000;
        public const int MacO_NOCTTY = 0x20000;
        public const int LinuxF_DUPFD_CLOEXEC = 1030;

        public const int SIGHUP = 1;
        public const int SIGKILL = 9;

        [DllImport("libc", EntryPoint = "posix_openpt", SetLastError = true)]
        public static extern int PosixOpenPt(int flags);

        [DllImport("libc", EntryPoint = "grantpt", SetLastError = true)]
        public static extern int GrantPt(int fd);

        [DllImport("libc", EntryPoint = "unlockpt", SetLastError = true)]
        public static extern int UnlockPt(int fd);

        [DllImport("libc", EntryPoint = "ptsname_r", SetLastError = true)]
        public static extern int PtsNameR(int fd, byte[] buffer, nuint length);

        [DllImport("libc", EntryPoint = "ptsname", SetLastError = true)]
        public static extern IntPtr PtsName(int fd);

        [DllImport("libc", EntryPoint = "dup", SetLastError = true)]
        public static extern int Dup(int fd);

        [DllImport("libc", EntryPoint = "fcntl", SetLastError = true)]
        public static extern int Fcntl(int fd, int command, int argument);

        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        public static extern int Close(int fd);

        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        public static extern int Kill(int pid, int signal);
    }
}
