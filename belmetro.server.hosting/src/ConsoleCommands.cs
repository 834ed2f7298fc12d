/*
 * Runs as a hosted service that, once the host has started, reads typed commands from an
 * interactive console on a background thread and acts on the running server. Each line is split
 * into words. The first word picks a command, matched case-insensitively with several aliases, and
 * the rest are its arguments. Commands report status and sessions, disconnect sessions, or ask the
 * host to stop. A failing command prints its message and reading goes on; reading ends at end of
 * input, on a console failure, or once stopping is seen.
 */
using System.Globalization;
using Microsoft.Extensions.Hosting;
using belmetro.server.Hosting;

namespace belmetro.server.hosting;

/// <summary>
/// Typed commands, read from the console while the server runs. No prompt, because
/// the server writes log lines at the same moment a prompt would pretend to wait.
/// </summary>
/// <remarks>
/// Reads on a background thread; when input is redirected nothing is read at all.
/// </remarks>
public sealed class ConsoleCommands : IHostedService
{
    public const string Help = "While running: status, sessions, disconnect ID|USER, help, stop (or Ctrl+C)";

    private readonly BelmeTroServer _server;
    private readonly IHostApplicationLifetime _lifetime;

    public ConsoleCommands(BelmeTroServer server, IHostApplicationLifetime lifetime)
    {
        _server = server;
        _lifetime = lifetime;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The redirect check and the reader thread wait for ApplicationStarted, so StartAsync
        // itself returns at once.
        _lifetime.ApplicationStarted.Register(() =>
        {
            if (Console.IsInputRedirected) return;

            Terminal.Out.WriteLine("Type help for commands.");
            // A background thread, so a ReadLine still blocked on the console does not keep the
            // process alive at shutdown.
            new Thread(ReadLoop) { IsBackground = true, Name = "BelmeTro console" }.Start();
        });
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void ReadLoop()
    {
        // Stopping is only checked between lines: a read already blocked returns only when a line
        // arrives or input ends.
        while (!_lifetime.ApplicationStopping.IsCancellationRequested)
        {
            string? line;
            try { line = Console.In.ReadLine(); }
            catch (Exception) { return; } // the console went away: stop listening

            if (line is null) return; // end of input

            // RemoveEmptyEntries makes runs of spaces act as one separator; tabs are not
            // separators and stay inside a word.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;

            try
            {
                Run(words);
            }
            catch (Exception ex)
            {
                Terminal.Out.WriteLine("error: " + ex.Message);
            }
        }
    }

    private void Run(string[] words)
    {
        var sw = Terminal.Out;
        var verb = words[0].ToLowerInvariant();
        switch (verb)
        {
            case "help" or "?":
                sw.WriteLine(Help);
                break;

            case "status":
                // An AdminPort of zero or less leaves the administration part out of the line.
                sw.WriteLine($"Files on port {_server.FilePort}{(_server.AdminPort > 0 ? $", administration on {_server.AdminPort}" : string.Empty)}");
                sw.WriteLine("Fingerprint " + _server.Fingerprint);
                sw.WriteLine($"{_server.GetSessions().Count} session(s), {_server.OrphanConnectionCount} connection(s) still handshaking");
                sw.WriteLine("Total: down " + Rate(_server.TotalDownloadRate) + ", up " + Rate(_server.TotalUploadRate));
                break;

            case "sessions" or "who":
                var active = _server.GetSessions();
                if (active.Count == 0)
                {
                    sw.WriteLine("Nobody is connected.");
                    break;
                }
                sw.WriteLine($"{"USER",-20} {"TYPE",-8} {"CONN",4}  {"DOWN",-12} {"UP",-12} SESSION");
                foreach (var s in active.OrderBy(s => s.UserName, StringComparer.OrdinalIgnoreCase))
                    sw.WriteLine($"{s.UserName,-20} {s.AccountType,-8} {s.ConnectionCount,4}  {Rate(s.DownloadRate),-12} {Rate(s.UploadRate),-12} {s.SessionId}");
                break;

            case "kick" or "disconnect":
                if (words.Length < 2) { sw.WriteLine("disconnect ID|USER - a session id, or every session of a user."); break; }
                // The argument matches an exact session id or, ignoring case, a user name, so
                // naming a user ends every session of that user.
                var matching = _server.GetSessions().Where(
                    s => s.SessionId == words[1] || string.Equals(s.UserName, words[1], StringComparison.OrdinalIgnoreCase)).ToList();
                if (matching.Count == 0) sw.WriteLine("No session or user '" + words[1] + "' is connected.");
                foreach (var s in matching) _server.Disconnect(s.SessionId);
                break;

            case "stop" or "quit" or "exit":
                _lifetime.StopApplication();
                break;

            default:
                sw.WriteLine("Unknown command '" + words[0] + "'. " + Help);
                break;
        }
    }

    /// <summary>
    /// Converts bytes to bits before scaling: 250,000 B/s is 2,000,000 bit/s, shown as "2.0
    /// Mbit/s"; 12,500 B/s is 100,000 bit/s, shown as "100.0 kbit/s". Invariant culture keeps a dot
    /// as the decimal separator.
    /// </summary>
    private static string Rate(double bytesPerSecond)
    {
        var bits = bytesPerSecond * 8;
        var inv = CultureInfo.InvariantCulture;
        return bits >= 1_000_000 ? (bits / 1_000_000).ToString("0.0", inv) + " Mbit/s"
                                 : (bits / 1000).ToString("0.0", inv) + " kbit/s";
    }
}
