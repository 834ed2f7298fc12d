using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using belmetro.core.Utils;
using belmetro.server.hosting;
using belmetro.server.Settings.Controllers;

namespace BelmeTro.Server.Cli;

/// <summary>
/// <c>belmetro-server</c>: runs the server (the default command), administers its data
/// (users, shares, tunnels, settings) and installs it as a systemd service.
/// </summary>
internal static class Program
{
    private const string Usage =
        "Usage: belmetro-server [COMMAND] [OPTIONS]\n" +
        "\n" +
        "Server:\n" +
        "  run [--port N] [--admin-port N] [--no-admin] [-v|-q]\n" +
        "                                  run in the foreground (the default command)\n" +
        "  install [--user U] [--name N] [--no-start]\n" +
        "                                  the systemd service: its account, data folder and unit\n" +
        "  uninstall [--name N]            stop and remove the service; its data and account stay\n" +
        "  desktop-setup USER [--login] [--no-start] | desktop-setup --off [USER]\n" +
        "                                  the account's always-on desktop\n" +
        "  systemd-unit [--user U] [--name N]\n" +
        "                                  print the unit install writes\n" +
        "  desktop-agent                   offer this session's desktop to the server (the agent unit runs it)\n" +
        "\n" +
        "Every command: --data-dir DIR (where the users, settings, identity and logs are), -h|--help.\n";

    private static int Main(string[] args)
    {
        try
        {
            var line = CommandLine.Parse(args);
            if (line.Has("help"))
            {
                Console.Out.WriteLine(Usage + "\n" + ManagementCommands.Help + "\n\n" + ConsoleCommands.Help);
                return ExitCodes.Ok;
            }

            // user, share, tunnel, config, identity and paths; null for everything else.
            if (ManagementCommands.TryRun(line) is int code)
            {
                return code;
            }

            var command = line.Words.Count == 0 ? "run" : line.Words[0].ToLowerInvariant();
            switch (command)
            {
                case "run":
                    line.Allow("port", "admin-port", "no-admin");
                    return ServerHost.Run(line, "belmetro-server", Shell);
                case "install":
                    line.Allow("user", "name", "no-start");
                    return Systemd.Install(line);
                case "uninstall":
                    line.Allow("name");
                    return Systemd.Uninstall(line);
                case "desktop-setup":
                    line.Allow("off", "login", "no-start");
                    return Systemd.DesktopSetup(line);
                case "systemd-unit":
                    line.Allow("user", "name");
                    Console.Out.Write(Systemd.Unit(line.Get("user") ?? Systemd.DefaultUser, line.Get("name") ?? Systemd.DefaultName));
                    return ExitCodes.Ok;
                case "desktop-agent":
                    line.Allow();
                    return DesktopAgent();
                default:
                    throw new UsageException($"No command '{line.Words[0]}'.");
            }
        }
        catch (UsageException e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            Console.Error.WriteLine("See: belmetro-server --help");
            return ExitCodes.Usage;
        }
        catch (NotFoundException e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return ExitCodes.NotFound;
        }
        catch (InvalidOperationException e)
        {
            // A change the stored settings refuse, such as a user name the server cannot take.
            Console.Error.WriteLine("error: " + e.Message);
            return ExitCodes.Failed;
        }
    }

    /// <summary>The desktop agent (the agent unit's ExecStart): offers this session's desktop to the
    /// server until Ctrl+C or SIGTERM. 0, 3 when the session has no desktop, 75 when upgraded.</summary>
    private static int DesktopAgent()
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            throw new UsageException("The desktop agent is for Linux and macOS.");
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); });
        return belmetro.server.Desktop.Linux.LinuxDesktopAgent.Run(null, stop.Token);
    }

    /// <summary>This program's part of the host: where the log goes, systemd, the typed commands.</summary>
    private static void Shell(HostApplicationBuilder builder)
    {
        // systemd sets JOURNAL_STREAM when the output goes to the journal.
        builder.Logging.AddProvider(new TerminalLoggerProvider(journal: Environment.GetEnvironmentVariable("JOURNAL_STREAM") != null));
        // Made by the container, so the host's end disposes it and the last lines reach the file.
        builder.Services.AddSingleton<ILoggerProvider>(_ => new FileLoggerProvider(AppPaths.InServerData("logs"), new FileLogLimits
        {
            MaxTotalBytes = () => FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().LogFolderLimitBytes
        }));
        // The unit is Type=notify: ready once the server listens. Does nothing outside systemd.
        builder.Services.AddSystemd();
        builder.Services.AddHostedService<ConsoleCommands>();
    }
}
