using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace belmetro.server.Desktop.Linux;

public static partial class SinkLatency
{
    /// <summary>The default sink's own latency in milliseconds, or null when it cannot be said</summary>
    [SupportedOSPlatform("linux")]
    public static double? DefaultSinkMs()
    {
        var info = Pactl("info");
        if (info == null || DefaultSink().Match(info) is not { Success: true } name) return null;

        var sinks = Pactl("list", "sinks");
        return sinks == null ? null : Of(sinks, name.Groups[1].Value.Trim());
    }

    /// <summary>The latency of one named sink in milliseconds: the actual one, or the configured one when that is zero</summary>
    public static double? Of(string sinks, string name)
    {
        // Splitting on the sink header gives one block per sink; the text before the first header
        // holds no Name line that matches a sink.
        foreach (var block in sinks.Split("\nSink #"))
            if (SinkName().Match(block) is { Success: true } named && named.Groups[1].Value.Trim() == name)
            {
                var match = Latency().Match(block);
                if (!match.Success) return null;

                double actual = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                       asked = double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);

                // pactl reports microseconds; 25000 usec gives 25 ms. A zero actual latency falls
                // back to the configured one.
                return (actual > 0 ? actual : asked) / 1000;
            }

        return null;
    }

    static string? Pactl(params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo("pactl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

            // The C locale keeps pactl's labels in English and its numbers with a dot, which the
            // patterns and the invariant parse rely on.
            startInfo.Environment["LC_ALL"] = "C";

            using var process = Process.Start(startInfo);
            if (process == null) return null;

            // The output is read while waiting, so a full pipe does not stall the process
            var reading = process.StandardOutput.ReadToEndAsync();
            // Output after a timeout or a non-zero exit is dropped; a process still running is killed.
            if (!process.WaitForExit(3000))
            {
                process.Kill(true);
                return null;
            }
            string output = reading.GetAwaiter().GetResult();
            return process.ExitCode == 0 ? output : null;
        }
        // A missing or failing pactl means no latency
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"^Default Sink:\s*(.+)$", RegexOptions.Multiline)] private static partial Regex DefaultSink();
    [GeneratedRegex(@"^\s*Name:\s*(.+)$", RegexOptions.Multiline)] private static partial Regex SinkName();
    // Both are kept: 'latency' is what the sink delivers, 'configured' what it was asked for
    [GeneratedRegex(@"Latency:\s*([0-9.]+)\s*usec,\s*configured\s*([0-9.]+)\s*usec")] private static partial Regex Latency();
}
