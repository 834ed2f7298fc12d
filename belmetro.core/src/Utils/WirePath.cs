namespace belmetro.core.Utils;

/// <summary>
/// Paths inside a share travel with "\" between their parts, whatever the server's platform; these
/// turn local paths into that form and back.
/// </summary>
public static class WirePath
{
    /// <summary>How names on this machine compare: case matters on Linux only.</summary>
    public static StringComparison Comparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public static string ToWire(string path) =>
        Path.DirectorySeparatorChar == '\\' ? path : path?.Replace(Path.DirectorySeparatorChar, '\\')!;

    public static string ToLocal(string path) =>
        Path.DirectorySeparatorChar == '\\' ? path : path?.Replace('\\', Path.DirectorySeparatorChar)!;
}
