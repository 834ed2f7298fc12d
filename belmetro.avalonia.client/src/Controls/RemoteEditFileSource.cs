using System.Collections.Concurrent;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A file in a share on the server, read a range at a time (file service from version 2) and scanned
/// where it lies (from version 3). Each request takes a reference of the editor window, whose
/// <see cref="RemoteEditorWindow.ReceiveMessage"/> hands the answer or the refusal back here.
/// </summary>
public sealed class RemoteEditFileSource : IEditFileSource, IBigFileScanner
{
    // A request the server has not answered in this time is given up.
    static readonly TimeSpan AnswerTime = TimeSpan.FromSeconds(60);

    readonly Func<IMessageSender?> _communicator;
    readonly Func<uint> _roundtripId;
    readonly Func<int> _nextReference;
    readonly string _shareId;
    readonly string _path;
    readonly ConcurrentDictionary<int, TaskCompletionSource<object>> _pending = new();

    public RemoteEditFileSource(Func<IMessageSender?> communicator, Func<uint> roundtripId, Func<int> nextReference, string shareId, string path)
    {
        _communicator = communicator;
        _roundtripId = roundtripId;
        _nextReference = nextReference;
        _shareId = shareId;
        _path = path;
    }

    public async Task<EditFileStat> StatAsync(CancellationToken cancellationToken = default)
    {
        var info = (EditFileInfo)await AskAsync(Commands.CmdEditInfo,
            reference => new EditFileRequest { RoundtripReference = reference, ShareId = _shareId, Path = _path }, cancellationToken);
        return new EditFileStat(info.Size, info.Modified, info.IsReadOnly);
    }

    public async Task<EditFileRange> ReadAsync(long offset, int length, CancellationToken cancellationToken = default)
    {
        var range = (EditFileRange)await AskAsync(Commands.CmdEditReadRange,
            reference => new EditFileRangeRequest { RoundtripReference = reference, ShareId = _shareId, Path = _path, Offset = offset, Length = length }, cancellationToken);
        // No content is an empty range: the file ends before the offset.
        range.Content ??= [];
        return range;
    }

    public async Task<BigScanResult> ScanAsync(BigScanRequest request, CancellationToken cancellationToken = default) =>
        (BigScanResult)await AskAsync(Commands.CmdBigScan, reference =>
        {
            request.RoundtripReference = reference;
            request.ShareId = _shareId;
            request.Path = _path;
            return request;
        }, cancellationToken);

    async Task<object> AskAsync<T>(Commands command, Func<int, T> request, CancellationToken cancellationToken)
    {
        var communicator = _communicator() ?? throw new EditSourceException("Not connected to the server");
        int reference = _nextReference();
        var answer = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[reference] = answer;
        try
        {
            communicator.Send(Wire.Encode(request(reference)), (uint)command, _roundtripId(), null, false, false, false, true, false, null);
            return await answer.Task.WaitAsync(AnswerTime, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new EditSourceException("No answer from the server");
        }
        finally
        {
            _pending.TryRemove(reference, out _);
        }
    }

    public void Complete(int reference, EditFileInfo info) => Answer(reference, info);

    public void Complete(int reference, EditFileRange range) => Answer(reference, range);

    public void Complete(int reference, BigScanResult result) => Answer(reference, result);

    void Answer(int reference, object answer)
    {
        if (_pending.TryGetValue(reference, out var pending)) pending.TrySetResult(answer);
    }

    /// <summary>A refusal: true when it ends a request of this source, false when it is someone else's.</summary>
    public bool Fail(long reference, string reason)
    {
        if (reference is < int.MinValue or > int.MaxValue || !_pending.TryRemove((int)reference, out var pending)) return false;
        pending.TrySetException(new EditSourceException(reason));
        return true;
    }

    /// <summary>Ends every request still waiting: no answer will come to them.</summary>
    public void FailAll(string reason)
    {
        foreach (var reference in _pending.Keys) Fail(reference, reason);
    }
}
