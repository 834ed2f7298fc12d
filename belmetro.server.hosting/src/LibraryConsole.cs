using System.Text;
using Microsoft.Extensions.Logging;

namespace belmetro.server.hosting;

/// <summary>
/// belmetro.core speaks through Console.WriteLine. Under the host, Console.Out goes through here
/// instead and each line becomes a debug entry.
/// </summary>
internal sealed class LibraryConsole : TextWriter
{
    private readonly ILogger _log;
    private readonly StringBuilder _line = new();

    private LibraryConsole(ILogger log) => _log = log;

    /// <summary>Replaces Standard output: call once, when the host exists.</summary>
    public static void Redirect(ILogger log) => Console.SetOut(new LibraryConsole(log));

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value)
    {
        // One lock covers the whole line, so characters from two threads never mix into one entry.
        lock (_line)
        {
            if (value == '\n')
            {
                // The newline itself is not logged; a blank line gives no entry at all.
                Flush(true);
                return;
            }
            // Dropping '\r' lets "\r\n" and "\n" end a line the same way.
            if (value != '\r')
            {
                _line.Append(value);
            }
        }
    }

    public override void Write(string? value)
    {
        if (value is null)
        {
            return;
        }
        foreach (char c in value)
        {
            Write(c);
        }
    }

    /// <summary>
    /// Overridden so a whole line is logged under a single lock instead of char by char.
    /// </summary>
    public override void WriteLine(string? value)
    {
        lock (_line)
        {
            _line.Append(value);
            Flush(true);
        }
    }

    /// <summary>
    /// The flag is unused; every caller already holds the lock on _line.
    /// </summary>
    private void Flush(bool locked)
    {
        if (_line.Length == 0)
        {
            return;
        }
        string text = _line.ToString();
        _line.Clear();
        _log.LogDebug("{Message}", text);
    }
}
