using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using belmetro.core.Desktop;
using belmetro.core.Utils;

namespace belmetro.server.Desktop;

/// <summary>The <see cref="IBuiltInDesktop"/> every backend shares: at most one desktop transmitter for any number of viewers, the screen picked by <paramref name="create"/> when the first one arrives, and released the moment the last one goes.</summary>
public sealed class BuiltInDesktop(DesktopSourceFactory create, Func<bool> available) : IBuiltInDesktop, IDisposable
{
    private static readonly ILogger Log = CoreLog.For("Desktop");

    private readonly DesktopSourceFactory _create = create;
    private readonly Func<bool> _available = available;
    private readonly object _lock = new();

    private DesktopHost? _host;

    private int _viewers;

    private bool _disposed;

    public bool Available => _available();

    public event Action? LetGo;

    /// <summary>The number of viewers connected right now.</summary>
    public int Viewers
    {
        get { lock (_lock) { return _viewers; } }
    }

    public Stream? Open(out string? why)
    {
        DesktopHost host;
        lock (_lock)
        {
            if (_disposed) { why = "the server is stopping"; return null; }

            // The source is created inside the lock, so viewers arriving at the same moment share
            // one host and never build two.
            if (_host == null)
            {
                var source = _create(out why);
                // Nothing has been counted yet at this point, so a failed create leaves the viewer
                // count unchanged.
                if (source == null)
                    return null;

                _host = new DesktopHost(source);
                Log.LogInformation("Built-in desktop: showing {Name}", source.Name);
            }

            host = _host;
            // The count goes up under the same lock as the host is taken, so Leave cannot release
            // this host between the two steps.
            _viewers++;
        }

        (Stream serverEnd, Stream local) = DuplexPipe.Create();
        _ = Task.Run(async () =>
        {
            using var server = new DesktopServer(serverEnd, host);
            try
            {
                await server.RunAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Built-in desktop: a viewer's connection failed");
            }
            finally
            {
                serverEnd.Dispose();
                // Runs however the session ends, so every successful Open is paired with exactly
                // one Leave.
                Leave(host);
            }
        });

        why = null;
        return local;
    }

    /// <summary>One viewer gone; release the host when it is the last one, so an idle machine carries no transmitter.</summary>
    private void Leave(DesktopHost host)
    {
        lock (_lock)
        {
            _viewers--;
            // After Dispose, or after a newer host has replaced this one, _host is no longer this
            // host, and this viewer must not clear the other one.
            if (_viewers > 0 || !ReferenceEquals(_host, host))
                return;

            _host = null;
        }

        // Disposing and raising LetGo happen outside the lock, so handlers can call Open again
        // without deadlocking.
        host.Dispose();
        Log.LogInformation("Built-in desktop: no one looking, let go");
        LetGo?.Invoke();
    }

    public void Dispose()
    {
        DesktopHost? host;
        lock (_lock)
        {
            // Once set, Open refuses new viewers; sessions already running keep their host
            // reference and still call Leave.
            _disposed = true;
            host = _host;
            _host = null;
        }

        host?.Dispose();
    }
}
