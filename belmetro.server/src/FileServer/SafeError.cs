using System;
using System.IO;
using belmetro.core.Common;
using belmetro.core.Utils;

namespace belmetro.server.FileServer;

/// <summary>
/// Turns a failure into something safe to say, in one place, so a client
/// never receives the machine's own file names or the wording of an error
/// that reads like one of its answers.
/// </summary>
public static class SafeError
{
    /// <summary>
    /// What to put in a report sent through this sender.
    ///
    /// A report from the server to a client gets a fixed description of the
    /// failure: the underlying message names paths, drive letters and users.
    /// Any other report gets the message as-is.
    ///
    /// For a client, the real failure is written to the local log first, so
    /// what a client is denied is still there for the person running this.
    /// </summary>
    public static string For(IMessageSender? sender, Exception ex)
    {
        // A sender in the server role reports to a client, so only it gets a fixed sentence; a
        // null sender gets the raw message.
        if (sender is not { Role: SenderRole.Server })
            return ex.Message;

        TransferLog.Error("safe-error", 0, $"told the client only: {Describe(ex)}", ex);
        return Describe(ex);
    }

    /// <summary>
    /// The underlying message with <paramref name="knownPaths"/> taken out,
    /// and any quoted name that starts with a drive, a network prefix or a
    /// root separator replaced as well.
    /// </summary>
    public static string WithoutPaths(string message, params string?[] knownPaths)
    {
        if (string.IsNullOrEmpty(message))
            return message;

        // known paths longer than a bare drive are replaced
        foreach (var path in knownPaths)
            if (!string.IsNullOrEmpty(path) && path.Length > 3)
                message = message.Replace(path, "…", StringComparison.OrdinalIgnoreCase);

        // Quoted text beginning with a drive, "\\" or "/" is blanked, catching paths not passed
        // in.
        return System.Text.RegularExpressions.Regex.Replace(message, @"'(?:[A-Za-z]:[\\/]|\\\\|/)[^']*'", "'…'");
    }

    /// <summary>
    /// What to show in place of a raw exception message when displayed to the
    /// client: a fixed sentence chosen by the kind of failure.
    /// </summary>
    public static string Describe(Exception ex)
    {
        return ex switch
        {
            FileNotFoundException => "The file was not found on the server.",
            DirectoryNotFoundException => "The folder was not found on the server.",
            PathTooLongException => "The path is too long for the server.",
            UnauthorizedAccessException => "The server is not allowed to open this file.",
            IOException io => (io.HResult & 0xFFFF) switch
            {
                // the low word of the HRESULT holds the Windows error code:
                // 32/33 sharing or lock violation, 39/112 disk full,
                // 80/183 already exists
                32 or 33 => "The file is in use by another program on the server.",
                39 or 112 => "The server's disk is full.",
                80 or 183 => "The file already exists on the server.",
                _ => "The server could not read or write the file.",
            },
            _ => "The server could not handle this file.",
        };
    }
}
