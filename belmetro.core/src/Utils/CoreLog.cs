using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace belmetro.core.Utils;

/// <summary>
/// Where the core logs. Loggers are handed out from static initialisers, before any host exists, so
/// each one looks up <see cref="Factory"/> when it writes: setting the factory later reaches them all.
/// </summary>
public static class CoreLog
{
    private static volatile ILoggerFactory _factory = NullLoggerFactory.Instance;

    /// <summary>The factory core's loggers write through; nothing is written until one is set.</summary>
    public static ILoggerFactory Factory
    {
        get => _factory;
        set => _factory = value ?? NullLoggerFactory.Instance;
    }

    public static ILogger For(string category) => new ForwardingLogger(category);

    private sealed class ForwardingLogger : ILogger
    {
        private readonly string _category;
        private Resolved? _resolved;

        public ForwardingLogger(string category)
        {
            _category = category;
        }

        private ILogger Current
        {
            get
            {
                var factory = _factory;
                var resolved = _resolved;
                if (resolved == null || !ReferenceEquals(resolved.From, factory))
                    _resolved = resolved = new Resolved(factory, factory.CreateLogger(_category));
                return resolved.Logger;
            }
        }

        private sealed record Resolved(ILoggerFactory From, ILogger Logger);

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => Current.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => Current.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Current.Log(logLevel, eventId, state, exception, formatter);
    }
}
