using System.Text;

namespace belmetro.core.Utils;

/// <summary>
/// A single plain-text file for one belmetro process. One lock, one file, and a flush once a
/// second so a crash loses at most a second of lines. The process id is part of the file name,
/// so two processes never share a file and can never interleave.
/// </summary>
public static class TransferLog
{
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static string? _path;
    /// The flush timer runs with it stored, so the collector never collects it.
    private static Timer? _flusher;

    /// Rolled at 50 MB, so one long session cannot create a file hundreds of megabytes
    /// large; a log that keeps running past midnight spans both days, so nothing here may
    /// ever assume a log is one day's.
    /// The folder keeps the 20 newest rather than deleting on age alone: an unattended computer
    /// that was off for a holiday returns to logs older than any sensible age limit.
    private const long MaxFileBytes = 50L * 1024 * 1024;
    private const int KeepFiles = 20;
    /// It also gets a time limit, so a single series of small transfers cannot accumulate
    /// logs for as long as the computer stays on.
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
    private static long _written;

    private static string? _role, _folder;
    private static int _part = 1;
    private static string? _previousPart;

    private static readonly char[] LineBreaks = ['\r', '\n'];

    /// Pushes unwritten lines to disk. A failure cannot propagate to the caller: this also
    /// runs on the exit path, where an exception would crash the process the log was meant
    /// to explain.
    public static void Flush()
    {
        lock (Gate) { try { _writer?.Flush(); } catch (Exception) { } }
    }

    /// Where the log went, so the caller can report it at exit.
    public static string? Path => _path;

    /// Opens the log in the given folder, or in the logs folder of the local data directory
    /// when none is given. Never throws: a log the package cannot write must not stop the
    /// transfer it was asked to explain.
    /// <param name="role">&quot;send&quot;, &quot;receive&quot;, or similar; it becomes part of the file name.</param>
    public static void Start(string role, string? folder = null)
    {
        lock (Gate)
        {
            // A second call after a successful start does nothing. After a failed start the writer
            // is null again, so a later call tries once more.
            if (_writer is not null) return; // one file per process, at startup

            try
            {
                // Default the log to the logs folder of the local data directory.
                folder ??= AppPaths.InLocalData("logs");
                Directory.CreateDirectory(folder);
                // Pruning runs before this process's own file exists, so the new log is never
                // counted or deleted.
                Prune(folder);

                _role = role; _folder = folder;
                _path = System.IO.Path.Combine(folder,
                    $"transfer-{role}-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
                _writer = new StreamWriter(_path, false, new UTF8Encoding(false), 64 * 1024);
                // The first flush comes one second after start, then every second. Flush takes
                // Gate, so a tick waits for any line being written.
                _flusher = new Timer(_ => Flush(), null, 1000, 1000);

                // A transfer that exits without a final flush must not lose its tail.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
                AppDomain.CurrentDomain.UnhandledException += (_, _) => Flush();

                Line("log", 0, $"started, {role}, pid {Environment.ProcessId}");
            }
            catch (Exception)
            {
                // No log is better than a torn transfer.
                _writer = null; _path = null;
            }
        }
    }

    private static void Roll()
    {
        // Nothing to roll when no log is open.
        if (_writer is null || _folder is null || _role is null || _path is null) return;

        // Kept before _path is replaced, because the new name overwrites it.
        var finished = _path;
        _writer.Dispose();
        // _part starts at 1, so the first rolled file ends in "-2.log". The first file carries no
        // part suffix.
        _part++;
        _path = System.IO.Path.Combine(_folder,
            $"transfer-{_role}-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{_part}.log");
        _writer = new StreamWriter(_path, false, new UTF8Encoding(false), 64 * 1024);
        _written = 0;

        // The part just finished stays, so the lines right before a roll are never lost;
        // only the part before it is removed, since it is no longer the write target.
        if (_previousPart is not null) { try { File.Delete(_previousPart); } catch (Exception) { } }
        _previousPart = finished;
    }

    /// <summary>A line, timestamped, tagged with the thread and the file it belongs to, so a
    /// file can be followed through the log even where several streams share one process.</summary>
    public static void Line(string where, uint fileId, string message)
    {
        // Lines written before Start, or after a failed start, are dropped.
        if (_writer is null) return; // hot path: a transfer writes thousands of lines, so this must cost next to nothing

        // A message containing its own line break would start a second line the reader takes
        // for a new event. The backslash forms keep it on one line.
        if (message.IndexOfAny(LineBreaks) >= 0)
            message = message.Replace("\r", "\\r").Replace("\n", "\\n");

        // Fixed widths keep the columns aligned; a longer value just pushes the rest of the line
        // right.
        var text = $"{DateTime.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId,3}]" +
                   $" {where,-14} #{fileId,-6} {message}";
        lock (Gate)
        {
            try
            {
                // Checked before writing, so a file can pass 50 MB (52,428,800) by one line before
                // the next line rolls it.
                if (_written > MaxFileBytes) Roll();
                _writer?.WriteLine(text);
                _written += text.Length + 1; // the line and its break; length is all the count needs
            }
            // A log the package cannot write must not stop the transfer it was asked to explain.
            catch (Exception) { }
        }
    }

    /// An exception that was caught rather than rethrown is invisible in a log filled with
    /// per-file lines; this writes its type, message and stack trace.
    public static void Error(string where, uint fileId, string doing, Exception ex)
    {
        Line(where, fileId, $"{doing}: {ex.GetType().Name}: {ex.Message}");
        // An exception that was never thrown has no stack trace, so only its head line is written.
        if (ex.StackTrace is not { } trace) return;
        // Indented under the head and tagged like any other line, so the reader keeps a handle
        // on its file as well as its own thread.
        foreach (var frame in trace.Split('\n'))
            Line(where, fileId, "    " + frame.Trim());
    }

    /// <summary>One log per transfer, and the folder has no other owner that would ever remove
    /// it. Removed by age and by count, and only files matching the pattern this writes.</summary>
    private static void Prune(string folder)
    {
        try
        {
            var logs = new DirectoryInfo(folder).GetFiles("transfer-*.log");
            // Newest first, so the count cut keeps the newest logs ahead of any old one.
            Array.Sort(logs, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = 0; i < logs.Length; i++)
            {
                // With 25 logs, indexes 20 to 24 are deleted whatever their age. A 15-day-old log
                // is deleted even when it is among the newest 20.
                if (i >= KeepFiles || DateTime.UtcNow - logs[i].LastWriteTimeUtc > MaxAge)
                {
                    try { logs[i].Delete(); } catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }
}
