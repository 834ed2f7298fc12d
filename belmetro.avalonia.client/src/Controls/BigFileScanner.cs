/*
 * Both scanners pass a request to the shared BigFileScanner.ScanAsync, together with the file's
 * total size and a callback that reads a given byte range. The local scanner opens the file once
 * and seeks before each read. The source scanner first asks the source for its size and
 * modification stamp, then fills each range from repeated partial reads. Both run on the thread
 * pool and set the result's Modified after the scan returns.
 */
using belmetro.client;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>Counts lines, searches and filters a big file where it lies, a stretch at a time.</summary>
public interface IBigFileScanner
{
    Task<BigScanResult> ScanAsync(BigScanRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Scans a local file with the same code the host uses.
/// </summary>
public sealed class LocalBigFileScanner : IBigFileScanner
{
    private readonly string _path;
    public LocalBigFileScanner(string path) => _path = path;

    public Task<BigScanResult> ScanAsync(BigScanRequest request, CancellationToken cancellationToken = default)
        => Task.Run(async () =>
        {
            // Sharing ReadWrite and Delete lets other processes keep writing to or delete the file
            // during the scan; the size given to the scan is the length at open time.
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
            var result = await BigFileScanner.ScanAsync(request, file.Length, async (offset, length, token) =>
            {
                var buffer = new byte[length];
                file.Position = offset;
                var read = await file.ReadAtLeastAsync(buffer, length, false, token).ConfigureAwait(false);
                // A short read near the end is trimmed to a new array; asking for 100 bytes 50
                // bytes before the end returns 50.
                return read == length ? buffer : buffer.AsSpan(0, read).ToArray();
            }, cancellationToken).ConfigureAwait(false);
            result.Modified = File.GetLastWriteTimeUtc(_path).Ticks;
            return result;
        }, cancellationToken);
}

/// <summary>
/// The same scan over an <see cref="IEditFileSource"/>, for sources that are
/// not a plain local file.
/// </summary>
public sealed class SourceBigFileScanner : IBigFileScanner
{
    private readonly IEditFileSource _source;
    public SourceBigFileScanner(IEditFileSource source) => _source = source;

    public Task<BigScanResult> ScanAsync(BigScanRequest request, CancellationToken cancellationToken = default)
        => Task.Run(() => ScanHereAsync(request, cancellationToken), cancellationToken);

    private async Task<BigScanResult> ScanHereAsync(BigScanRequest request, CancellationToken cancellationToken)
    {
        // Size and Modified come from this single stat, so both describe the file as it was before
        // reading began.
        var stat = await _source.StatAsync(cancellationToken).ConfigureAwait(false);
        var result = await BigFileScanner.ScanAsync(request, stat.Size, async (offset, length, token) =>
        {
            var buffer = new byte[length];
            var got = 0;
            while (got < length)
            {
                var chunk = await _source.ReadAsync(offset + got, length - got, token).ConfigureAwait(false);
                // An empty chunk ends the loop, so a source that runs dry hands back fewer bytes
                // instead of spinning.
                if (chunk.Content.Length == 0) break;
                chunk.Content.CopyTo(buffer, got);
                got += chunk.Content.Length;
            }
            return got == length ? buffer : buffer.AsSpan(0, got).ToArray();
        }, cancellationToken).ConfigureAwait(false);
        result.Modified = stat.Modified;
        return result;
    }
}
