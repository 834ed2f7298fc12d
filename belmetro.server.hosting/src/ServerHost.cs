using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using belmetro.core.Utils;
using belmetro.server.Hosting;

namespace belmetro.server.hosting;

/// <summary>The .NET host around the running server: logging, lifetime, wiring.</summary>
public static class ServerHost
{
    /// <summary>Runs the server until it stops, then how it stopped. <paramref name="shell"/> is the frontend's own wiring. Returns the code the process ends with.</summary>
    public static int Run(CommandLine line, string shellName, Action<HostApplicationBuilder> shell)
    {
        // Must come before LibraryConsole.Redirect replaces Console.Out, or the terminal logger
        // would write into the log it feeds.
        Terminal.Capture();
        // Applied first so that AppPaths.ServerData and the log folder below point at the chosen
        // data folder.
        line.ApplyDataDir();
        var options = new ServerOptions
        {
            FilePort = line.GetInt("port", 0, 65535),
            AdminPort = line.GetInt("admin-port", 0, 65535),
            EnableAdmin = !line.Has("no-admin")
        };
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            // Command line arguments are read by our parser, never by the host.
            Args = [],
            ApplicationName = shellName,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        // Verbose shows everything, quiet only problems.
        builder.Logging.SetMinimumLevel(line.Has("verbose") ? LogLevel.Debug : line.Has("quiet") ? LogLevel.Warning : LogLevel.Information);
        // Framework categories get one level quieter than our own: Warning normally, Information
        // under --verbose.
        builder.Logging.AddFilter("Microsoft", line.Has("verbose") ? LogLevel.Information : LogLevel.Warning);
        if (!line.Has("verbose"))
        {
            // The host's own starting-and-stopping lines are noise.
            builder.Logging.AddFilter("Microsoft.Extensions.Hosting.Internal.Host", LogLevel.Critical);
        }
        builder.Services.AddSingleton(options);
        // Built from the options registered above, so the shell's wiring can still replace
        // ServerOptions before Build.
        builder.Services.AddSingleton(provider => new BelmeTroServer(provider.GetRequiredService<ServerOptions>()));
        builder.Services.AddHostedService<BelmeTroHostedService>();
        // Runs after the defaults, so anything the frontend registers or filters wins over them.
        shell(builder);
        IHost host;
        try
        {
            host = builder.Build();
        }
        catch (Exception ex)
        {
            // Bad settings fail here, before the server has anything to start with.
            Console.Error.WriteLine($"error: {ex.Message}");
            return ExitCodes.Failed;
        }
        // Disposing the host stops the hosted service if Run left it running.
        using (host)
        {
            // Everything the library prints with Console.WriteLine now becomes a debug entry in the log.
            LibraryConsole.Redirect(host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("belmetro.core"));
            // Started only once the host is built, so a bad configuration leaves no log file
            // behind.
            TransferLog.Start("server", AppPaths.InServerData("logs"));
            try
            {
                host.Run();
                // Whatever code the running server or a shell set through Environment.ExitCode, 0
                // when nothing set it.
                return Environment.ExitCode;
            }
            catch (ServerStartException)
            {
                // The cause was already logged by the service as it failed.
                return ExitCodes.CannotStart;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"error: {ex.Message}");
                return ExitCodes.Failed;
            }
            finally
            {
                // Runs on every way out, including a failed start, so the last transfers reach the
                // disk.
                TransferLog.Flush();
            }
        }
    }
}

/// <summary>Runs the server inside the host's lifetime, so a service manager's stop request brings it down cleanly.</summary>
public sealed class BelmeTroHostedService : IHostedService
{
    private readonly BelmeTroServer _server;
    private readonly ILogger _log;
    private readonly ILoggerFactory _loggers;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ILogger> _byCategory = new();

    public BelmeTroHostedService(BelmeTroServer server, ILoggerFactory loggers)
    {
        _server = server;
        _loggers = loggers;
        _log = loggers.CreateLogger("belmetro.server");
        // Subscribed for the service's lifetime; server lines logged before StartAsync also arrive
        // here.
        _server.Log += OnLog;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            _server.Start();
        }
        catch (Exception ex)
        {
            _log.LogCritical("The server could not start: {Reason}", Describe(ex));
            // Surfaces as a startup failure, so the process exits instead of lingering half alive.
            throw new ServerStartException(ex.Message, ex);
        }
        return Task.CompletedTask;
    }

    /// <summary>What to fix, in words the operator can act on - the bare exception text is no help there.</summary>
    private static string Describe(Exception ex) => ex switch
    {
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.AddressAlreadyInUse } =>
            "a port it needs is already in use - is another BelmeTro server running? Choose others with --port and --admin-port.",
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.AccessDenied } =>
            "not allowed to listen on the port. Ports below 1024 need root on Linux.",
        UnauthorizedAccessException =>
            $"{ex.Message} The data folder is {BelmeTroServer.DataFolder}; the account the server runs as must be able to write there.",
        _ => ex.Message
    };

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _server.Stop();
        return Task.CompletedTask;
    }

    private void OnLog(ServerLogEntry entry)
    {
        LogLevel level = entry.Level switch
        {
            ServerLogLevel.Verbose => LogLevel.Debug,
            ServerLogLevel.Warning => LogLevel.Warning,
            ServerLogLevel.Error => LogLevel.Error,
            _ => LogLevel.Information
        };
        // One logger per category, made on first use; the dictionary keeps concurrent server
        // threads from building two.
        ILogger target = entry.Category is null ? _log : _byCategory.GetOrAdd(entry.Category, c => _loggers.CreateLogger("belmetro.server." + c));
        // A constant template keeps braces in the server's message from being read as
        // placeholders.
        target.Log(level, entry.Exception, "{Message}", entry.Message);
    }
}
