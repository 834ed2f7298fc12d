namespace belmetro.server.hosting;

/// <summary>The real terminal, captured before the host redirects Standard output.</summary>
public static class Terminal
{
    /// <summary>Call before the redirect: the console logger must keep talking to the real terminal after it.</summary>
    public static void Capture()
    {
        // Reading the property runs the static initializer, fixing Out to the console as it is
        // now.
        _ = Out;
    }

    /// <summary>The operator's terminal: the server's log goes here.</summary>
    public static TextWriter Out { get; } = Console.Out;
}
