using System.Runtime.InteropServices;

namespace belmetro.pty;

/// <summary>The host the library itself runs on.</summary>
public sealed class SystemShellHost : IShellHost
{
    /// <summary>The shared instance — all operations are stateless reads of the process.</summary>
    public static readonly SystemShellHost Instance = new();

    /// <summary>
    /// This is the real user id, so a setuid process still resolves the account that started it.
    /// </summary>
    [DllImport("libc", EntryPoint = "getuid")]
    private static extern uint GetUid();

    [DllImport("libc", EntryPoint = "getpwuid", SetLastError = true)]
    private static extern IntPtr GetPwUid(uint uid);

    /// <inheritdoc />
    public bool IsWindows => OperatingSystem.IsWindows();

    /// <inheritdoc />
    public string? Environment(string name) => System.Environment.GetEnvironmentVariable(name);

    /// <inheritdoc />
    public bool FileExists(string path) => File.Exists(path);

    /// <inheritdoc />
    public (string? UserName, string? Home) Account()
    {
        if (OperatingSystem.IsWindows()) return (null, null);
        try
        {
            // getpwuid returns static storage, so both strings are copied into managed memory
            // before returning.
            IntPtr entry = GetPwUid(GetUid());
            if (entry == IntPtr.Zero) return (null, null);
            // Pointer-sized slots of struct passwd: macOS has pw_change and pw_class before pw_gecos.
            int dir = OperatingSystem.IsMacOS() ? 6 : 4;
            // With 8-byte pointers, pw_uid and pw_gid share slot 2. On Linux pw_dir is then slot
            // 4, which is byte 32.
            IntPtr home = Marshal.ReadIntPtr(entry, dir * IntPtr.Size);
            // pw_name is the first field, at offset 0.
            IntPtr name = Marshal.ReadIntPtr(entry, 0);
            return (name == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(name),
                home == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(home));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without a loadable libc or the entry point, the account is reported as unknown
            // rather than as an error.
            return (null, null);
        }
    }

    /// <inheritdoc />
    public string? AccountShell()
    {
        if (OperatingSystem.IsWindows()) return null;
        try
        {
            IntPtr entry = GetPwUid(GetUid());
            if (entry == IntPtr.Zero) return null;
            // Pointer-sized slots of struct passwd: macOS has pw_change and pw_class before pw_gecos.
            int shell = OperatingSystem.IsMacOS() ? 7 : 5;
            // pw_shell is the slot right after pw_dir on both layouts: 5 on Linux and 7 on macOS.
            IntPtr ptr = Marshal.ReadIntPtr(entry, shell * IntPtr.Size);
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(ptr);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
