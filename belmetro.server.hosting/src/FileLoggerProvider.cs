using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace belmetro.server.hosting;

/// <summary>
/// How large a log file and the whole log folder may grow, and how old a file may get
/// before it is pruned. Applied to <b>every</b> log file in the folder.
/// </summary>
public sealed class FileLogLimits
{
    /// <summary>
    /// The total size the folder may reach before pruning is considered, as a function rather
    /// than a byte count so it can change while the service keeps running. The default is
    /// one gibibyte.
    /// </summary>
    public Func<long> MaxTotalBytes { get; init; } = () => 1024L * 1024 * 1024;

    /// <summary>
    /// The limit is checked before each write, so a file can end up larger by up to one record.
    /// </summary>
    public long MaxFileBytes { get; init; } = 100L * 1024 * 1024;

    /// <summary>A file younger than this is never deleted, whatever the total says.</summary>
    public TimeSpan MinAge { get; init; } = TimeSpan.FromDays(1);

    /// <summary>A file older than this is deleted whatever the total is.</summary>
    public TimeSpan MaxAge { get; init; } = TimeSpan.FromDays(14);

    /// <summary>
    /// Sets both the day in the file name and the "now" used for pruning ages.
    /// </summary>
    public Func<DateTime> Clock { get; init; } = () => DateTime.Now;
}

/// <summary>A logger that writes each record as one line to a daily file.</summary>
/// <remarks>
/// Records are written by a single thread through one buffered stream. A day's log rolls
/// over to a new numbered file once it reaches the size limit. A failure to write the log
/// is never propagated into the code that logs.
/// </remarks>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _folder;
    private readonly FileLogLimits _limits;
    /// <summary>
    /// Bounded at 10,000 records; Enqueue drops a record rather than waiting once it is full.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(10_000);
    private readonly Thread _writer;

    /// <summary>Never occurs inside a record, so it cannot be mistaken for one.</summary>
    private const string FlushMarker = "\0flush:";
    /// <summary>
    /// Waiters are released in the same order as their markers are taken off the queue.
    /// </summary>
    private readonly ConcurrentQueue<ManualResetEventSlim> _flushWaiters = new();

    /// <summary>"2026-07-06_3.log", or the older single-file form "server-20260706.log".</summary>
    private static readonly Regex LogName =
        new(@"^(?:(?<day>\d{4}-\d{2}-\d{2})_(?<n>\d+)|server-(?<old>\d{8}))\.log$", RegexOptions.CultureInvariant);

    public FileLoggerProvider(string folder, FileLogLimits? limits = null)
    {
        _folder = folder;
        _limits = limits ?? new FileLogLimits();
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "BelmeTro log file" };
        _writer.Start();
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>The file currently being written.</summary>
    public string? CurrentFile { get; private set; }

    /// <summary>Never blocks the caller: a slow disk must not stall a connection.</summary>
    internal void Enqueue(string line)
    {
        try { _queue.TryAdd(line); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Blocks until every record queued before it has been written, or <paramref name="timeout"/> passes.</summary>
    public void Flush(TimeSpan timeout)
    {
        var waiter = new ManualResetEventSlim();
        // The waiter is queued before its marker, so the writer always finds it when the marker
        // arrives.
        _flushWaiters.Enqueue(waiter);
        // When the queue is full no marker is added and Flush returns without waiting.
        if (_queue.TryAdd(FlushMarker))
            waiter.Wait(timeout);
    }

    private void WriteLoop()
    {
        StreamWriter? writer = null;
        string? day = null;
        long size = 0;

        try
        {
            foreach (var line in _queue.GetConsumingEnumerable())
            {
                if (line.StartsWith(FlushMarker, StringComparison.Ordinal))
                {
                    try { writer?.Flush(); }
                    catch (Exception)
                    {
                        try { writer?.Dispose(); } catch (Exception) { }
                        writer = null;
                        day = null;
                    }
                    if (_flushWaiters.TryDequeue(out var waiting)) waiting.Set();
                    continue;
                }

                try
                {
                    var today = _limits.Clock().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // A new file is opened on a change of day, after a failed write, or once the
                    // size limit is reached.
                    if (today != day || writer is null || size >= _limits.MaxFileBytes)
                    {
                        writer?.Dispose();
                        writer = null;
                        (writer, size) = Open(today);
                        day = today;
                        // Pruning runs after Open so that CurrentFile already names the new file
                        // and is kept.
                        Prune();
                    }

                    writer.WriteLine(line);
                    // Counts encoded bytes: "abc" with a two-character newline adds 5.
                    size += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;

                    // Flushed when the queue catches up rather than per record.
                    if (_queue.Count == 0) writer.Flush();
                }
                catch (Exception)
                {
                    // The failing record is lost; clearing day forces a fresh Open for the next
                    // one.
                    try { writer?.Dispose(); } catch (Exception) { }
                    writer = null;
                    day = null;
                }
            }
        }
        finally
        {
            writer?.Dispose();
        }
    }

    private (StreamWriter Writer, long Size) Open(string today)
    {
        Directory.CreateDirectory(_folder);

        // The highest number already used today.
        var n = 1;
        // Today's highest number is reused and appended to. With _1 and _3 present and _3 at the
        // limit, _4 is opened.
        foreach (var existing in new DirectoryInfo(_folder).GetFiles(today + "_*.log"))
        {
            var m = LogName.Match(existing.Name);
            // The day and number are checked again because the wildcard also matches names like
            // "DAY_x.log".
            if (m.Success && m.Groups["day"].Value == today && int.TryParse(m.Groups["n"].Value, out var used) && used > n)
                n = used;
        }

        var file = Path.Combine(_folder, $"{today}_{n}.log");
        if (File.Exists(file) && new FileInfo(file).Length >= _limits.MaxFileBytes)
            file = Path.Combine(_folder, $"{today}_{++n}.log");

        // FileShare.Delete so pruning may remove a file while another writer still holds it.
        var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        CurrentFile = file;
        // No byte-order mark, so appending to an existing file never puts one in the middle; the
        // returned length is the starting size.
        return (new StreamWriter(stream, new UTF8Encoding(false)), stream.Length);
    }

    /// <summary>
    /// Upholds the two limits over <b>every</b> log file in the folder, oldest first.
    /// </summary>
    /// <remarks>
    /// Every file whose name matches counts, whoever wrote it. The file currently held open
    /// is never deleted.
    /// </remarks>
    private void Prune()
    {
        try
        {
            var now = _limits.Clock();
            var logs = new DirectoryInfo(_folder).GetFiles("*.log")
                .Select(f => (File: f, Name: LogName.Match(f.Name)))
                .Where(x => x.Name.Success)
                .Select(x => (
                    x.File,
                    // Old names are normalised to the dashed form so both formats share
                    // one chronological order.
                    Day: x.Name.Groups["day"].Success ? x.Name.Groups["day"].Value : Reformat(x.Name.Groups["old"].Value),
                    N: x.Name.Groups["n"].Success ? int.Parse(x.Name.Groups["n"].Value, CultureInfo.InvariantCulture) : 0))
                .OrderBy(x => x.Day, StringComparer.Ordinal).ThenBy(x => x.N)
                .ToList();

            var total = logs.Sum(l => l.File.Length);
            var cap = Math.Max(_limits.MaxFileBytes, _limits.MaxTotalBytes()); // never less than one file's worth

            foreach (var log in logs)
            {
                if (string.Equals(log.File.FullName, CurrentFile, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Age is measured from the last write, not from the day in the name.
                var age = now - log.File.LastWriteTime;
                var tooOld = age > _limits.MaxAge;
                // With a cap of 1 GiB and 1.2 GiB on disk, files more than a day old are deleted
                // oldest first until the total is at or below the cap.
                var tooMuch = total > cap && age > _limits.MinAge;
                if (!tooOld && !tooMuch) continue;

                var size = log.File.Length;
                // The total is reduced only when the delete succeeds; a file that cannot be
                // deleted still counts.
                try { log.File.Delete(); total -= size; }
                catch (Exception) { }
            }
        }
        catch (Exception)
        {
            // A problem cleaning old logs is of no importance.
        }
    }

    /// <summary>
    /// Turns yyyyMMdd into yyyy-MM-dd so that ordinal ordering stays chronological; any other
    /// length is left as it is.
    /// </summary>
    private static string Reformat(string compact) => compact.Length == 8
        ? $"{compact[..4]}-{compact.Substring(4, 2)}-{compact[6..]}"
        : compact;

    public void Dispose()
    {
        // Completing the queue lets the writer write what is already queued and then exit; it is
        // waited on for at most five seconds.
        _queue.CompleteAdding();
        _writer.Join(TimeSpan.FromSeconds(5));
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level except None is written; any filtering is left to the logging configuration.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var level = logLevel switch
            {
                LogLevel.Trace => "trce",
                LogLevel.Debug => "dbug",
                LogLevel.Information => "info",
                LogLevel.Warning => "warn",
                LogLevel.Error => "fail",
                _ => "crit",
            };

            var text = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                .Append(level).Append(' ')
                .Append(_category).Append(": ")
                .Append(formatter(state, exception));

            // With an exception, the record spans several lines in the file.
            if (exception is not null) text.AppendLine().Append(exception);

            _provider.Enqueue(text.ToString());
        }
    }
}
