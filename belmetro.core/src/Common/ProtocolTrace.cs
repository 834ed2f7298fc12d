namespace belmetro.core.Common;

/// <summary>
/// Writes protocol trace lines to the console when <c>BELMETRO_TRACE=1</c> is set in the environment.
/// </summary>
public static class ProtocolTrace
{
    /// <summary>True when <c>BELMETRO_TRACE=1</c> is in the environment.</summary>
    public static readonly bool Enabled = Environment.GetEnvironmentVariable("BELMETRO_TRACE") == "1";

    /// <summary>Writes one line when tracing is enabled.</summary>
    public static void Write(string message)
    {
        // Enabled is read once when the type initializes, so changing the environment variable
        // afterwards has no effect.
        if (Enabled) Console.WriteLine(message);
    }
}
