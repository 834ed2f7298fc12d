using Microsoft.Extensions.Logging;

namespace belmetro.server.hosting;

/// <summary>
/// How the server's log shows on its terminal. On a terminal: short lines with time and level for
/// whoever is watching. In a journal: one plain line at the level the prefix names, for the service
/// manager to date and search.
/// </summary>
public sealed class TerminalLoggerProvider : ILoggerProvider
{
    private readonly bool _journal;
    private readonly object _lock = new();

    public TerminalLoggerProvider(bool journal) => _journal = journal;

    public ILogger CreateLogger(string categoryName) => new TerminalLogger(this, categoryName);

    public void Dispose() { }

    internal void Write(LogLevel level, string category, string message, Exception? exception)
    {
        TextWriter target = Terminal.Out;
        // The exception's full text, stack included, follows the message on its own lines.
        string text = exception is null ? message : message + Environment.NewLine + exception;
        // One lock for every logger of this provider, so lines from different threads never
        // interleave.
        lock (_lock)
        {
            if (_journal)
            {
                // A leading <n> is the syslog priority systemd turns into the journal's PRIORITY field.
                int priority = level switch
                {
                    LogLevel.Critical => 2,
                    LogLevel.Error => 3,
                    LogLevel.Warning => 4,
                    LogLevel.Information => 6,
                    _ => 7
                };
                // Every line gets its own prefix, or stack lines would lose their priority in the
                // journal.
                foreach (string line in text.Split('\n'))
                {
                    target.WriteLine($"<{priority}>{line.TrimEnd('\r')}");
                }
            }
            else
            {
                // Local time, to the second, for whoever watches the terminal.
                string clock = DateTime.Now.ToString("HH:mm:ss");
                string tag = level switch
                {
                    LogLevel.Critical => "crit",
                    LogLevel.Error => "fail",
                    LogLevel.Warning => "warn",
                    LogLevel.Information => "info",
                    LogLevel.Debug => "dbug",
                    _ => "trce"
                };
                // The server's own lines need no name; anything else keeps its category so the source stays visible.
                string from = category == "belmetro.server" ? string.Empty : $"[{category}] ";
                target.WriteLine($"{clock} {tag} {from}{text}");
            }
            // Flushed at once so a service manager sees each line as it happens.
            target.Flush();
        }
    }

    private sealed class TerminalLogger : ILogger
    {
        private readonly TerminalLoggerProvider _provider;
        private readonly string _category;

        public TerminalLogger(TerminalLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Filtering is left to the host's level and category filters; only None is refused here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                _provider.Write(logLevel, _category, formatter(state, exception), exception);
            }
        }
    }
}
