namespace belmetro.server.hosting;

/// <summary>The caller's account password: read only when a command needs it.</summary>
internal static class Passwords
{
    /// <summary>
    /// The password to give the caller's user: read from Standard input with --password-stdin (script
    /// and test runs), or asked twice on Standard error. An empty password is refused - an account that
    /// cannot log in yet is made without one, on purpose.
    /// </summary>
    public static string Read(CommandLine line, string prompt)
    {
        // The piped password is taken as given: no confirmation and no length warning, only an
        // empty first line is refused.
        if (line.Has("password-stdin"))
        {
            string? fromPipe = Console.In.ReadLine();
            if (string.IsNullOrEmpty(fromPipe))
            {
                throw new UsageException("--password-stdin: standard input had no password on its first line.");
            }
            return fromPipe;
        }
        // Checked before asking because Console.ReadKey cannot read from redirected input, and a
        // script would otherwise hang or fail there.
        if (Console.IsInputRedirected)
        {
            throw new UsageException("No terminal to ask for a password on. Use --password-stdin, or --no-password.");
        }
        string password = Ask(prompt + ": ");
        if (password.Length == 0)
        {
            throw new UsageException("An empty password is not allowed. Use --no-password for an account that cannot log in yet.");
        }
        if (Ask("Again: ") != password)
        {
            throw new UsageException("The passwords did not match.");
        }
        // A short password is still accepted; the warning goes to Standard error so piped output
        // stays clean.
        if (password.Length < 8)
        {
            Console.Error.WriteLine("warning: that is a short password for a server anyone can reach.");
        }
        return password;
    }

    /// <summary>Asks on Standard error (the answers stay visible when Standard output is piped). Enter ends the line, Backspace corrects it; nothing is echoed.</summary>
    private static string Ask(string prompt)
    {
        Console.Error.Write(prompt);
        var typed = new System.Text.StringBuilder();
        while (true)
        {
            // intercept keeps the key from being echoed, so the password never shows on the
            // terminal.
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (typed.Length > 0)
                {
                    typed.Length--;
                }
                continue;
            }
            // Control keys such as Tab or Escape are dropped instead of ending up in the password.
            if (!char.IsControl(key.KeyChar))
            {
                typed.Append(key.KeyChar);
            }
        }
        // Ends the prompt line, since the Enter that finished it was intercepted and not echoed.
        Console.Error.WriteLine();
        return typed.ToString();
    }
}
