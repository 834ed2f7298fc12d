using System;
using Microsoft.Extensions.Logging;

namespace belmetro.server.Hosting
{
    /// <summary>
    /// Bridges core's Microsoft.Extensions.Logging output into the embedding
    /// host's log stream. Entries below Information are dropped; the message is
    /// rendered through the caller's formatter and forwarded together with the
    /// exception and the logger's category.
    /// </summary>
    internal sealed class ServerCoreLog : ILoggerFactory
    {
        private readonly Action<ServerLogLevel, string, Exception?, string?> _write;

        public ServerCoreLog(Action<ServerLogLevel, string, Exception?, string?> write)
        {
            _write = write;
        }

        public ILogger CreateLogger(string categoryName) => new Logger(_write, categoryName);
        /// <summary>
        /// Providers are ignored because every logger writes straight to the host's callback.
        /// </summary>
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }

        private sealed class Logger : ILogger
        {
            private readonly Action<ServerLogLevel, string, Exception?, string?> _write;
            private readonly string _category;
            public Logger(Action<ServerLogLevel, string, Exception?, string?> write, string category)
            {
                _write = write; _category = category;
            }

            /// <summary>
            /// Scopes are not tracked, so scope state never reaches the host.
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            /// <summary>
            /// Information and every level above it pass, but None sits above Critical in the enum
            /// and must be excluded explicitly, or a None entry would be forwarded as an error.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Callers may call Log without asking IsEnabled, so the filter is applied again
                // here.
                if (!IsEnabled(logLevel)) return;
                // Error and Critical both map to Error; Trace and Debug never get here because
                // IsEnabled rejects them first.
                var level = logLevel switch
                {
                    LogLevel.Information => ServerLogLevel.Info,
                    LogLevel.Warning => ServerLogLevel.Warning,
                    _ => ServerLogLevel.Error,
                };
                // The message is built only after filtering, so dropped entries never pay for
                // formatting.
                var rendered = formatter(state, exception);
                // The category is the name passed to CreateLogger, which lets the host tell which
                // core component wrote the entry.
                _write(level, rendered, exception, _category);
            }
        }
    }

    /// <summary>Structured log line translated from core's Microsoft.Extensions.Logging
    /// stream for an embedding host's UI.</summary>
    public sealed class ServerLogEntry
    {
        public ServerLogLevel Level { get; init; }
        public required string Message { get; init; }
        public Exception? Exception { get; init; }
        public string? Category { get; init; }
    }

    /// <summary>Per-client session snapshot for the monitor UI.</summary>
    public sealed class ServerSessionInfo
    {
        public required string SessionId { get; init; }

        /// <summary>User name of the client; null if unknown.</summary>
        public string? UserName { get; init; }

        /// <summary>Whether the client is an administrator.</summary>
        public bool IsAdmin { get; init; }

        /// <summary>Human-readable account type derived from IsAdmin.</summary>
        public string AccountType => IsAdmin ? "Admin" : "Regular";

        /// <summary>Number of live connections for this session.</summary>
        public int ConnectionCount { get; init; }

        public double UploadRate { get; init; }
        public double DownloadRate { get; init; }
    }
}
