/*
 * Keeps the active file receivers keyed by file id, creating them either at once through
 * ReceiveFile or ahead of the first request through Prepare, and removing them when they report
 * completion, stop or error. Both creation paths first ignore ids already received, replace a
 * receiver still active for the same id, and on the server side resolve the destination inside the
 * share. The receiver is then hooked to the manager's events, registered, and only then subscribed
 * to messages. End and data events come back through Detach or the table and are passed on as
 * FileStatusUpdated. One lock guards the receiver table and the bounded set of finished ids.
 */
using System.Collections.Concurrent;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer.Controllers;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.server.FileServer;

public class FileReceiveManager
{
    private readonly object _fileReceiverLock = new object();
    private readonly Dictionary<uint, FileReceiver> _fileReceivers = new();

    /// <summary>Ids that have finished, kept for a while, so that a duplicated
    /// send cannot start a second receiver for a file that already exists.</summary>
    private readonly HashSet<uint> _finished = new();
    /// <summary>
    /// Arrival order of _finished, so the oldest id can be dropped once more than
    /// FinishedRemembered are held.
    /// </summary>
    private readonly Queue<uint> _finishedOrder = new();
    private const int FinishedRemembered = 10000;

    /// <returns>True when this file has already been handled, and must not be again.</returns>
    private bool AlreadyHandled(uint fileId)
    {
        bool already;
        lock (_fileReceiverLock)
        {
            // A finished id is ignored outright.
            if (_finished.Contains(fileId))
            {
                TransferLog.Line("receive-mgr", fileId, "an announcement for a file already received - ignored");
                return true;
            }

            already = _fileReceivers.ContainsKey(fileId);
        }

        // A still-active id has its receiver stopped, and returning false lets the caller build a
        // new one.
        if (already && Stop(fileId))
            TransferLog.Line("receive-mgr", fileId, "announced again - the sender is starting it over; the old receiver is let go");

        return false;
    }

    /// <summary>Works out where the offered file lives before anything is opened:
    /// a local destination path as given, otherwise the path resolved inside the
    /// share.</summary>
    /// <returns>False when the destination escapes the share.</returns>
    private static bool PlaceOnDisk(FileReceiverInit fri, IMessageSender communicator)
    {
        // Outside the server role, including a null communicator, the path is left as given.
        if (communicator?.Role != SenderRole.Server) return true;

        if (fri.LocalDestPath != null)
        {
            fri.DestFilePath = fri.LocalDestPath;
            return true;
        }

        // Trailing backslashes are trimmed from the root; an unknown share or a path that does not
        // resolve inside it refuses the file.
        string root = FileManager.GetFileShare(fri.ShareId)?.RootPath?.TrimEnd('\\');
        if (root == null || !ShareBoundary.TryResolve(root, fri.DestFilePath, out string resolved)) return false;
        fri.DestFilePath = resolved;
        return true;
    }

    public void ReceiveFile(uint roundtripId, FileReceiverInit fri, IMessageSender communicator)
    {
        if (AlreadyHandled(fri.FileId)) return;

        // Used only for the log line below.
        string shareRoot = communicator.Role == SenderRole.Server
            ? FileManager.GetFileShare(fri.ShareId)?.RootPath?.TrimEnd('\\') : null;

        if (!PlaceOnDisk(fri, communicator))
        {
            TransferLog.Line("receive-mgr", fri.FileId, "refused: the destination does not resolve inside the share");
            return;
        }

        TransferLog.Line("receive-mgr", fri.FileId, $"receiver up, dest '{fri.DestFilePath}' (share root {(shareRoot == null ? "none" : "'" + shareRoot + "'")}), intent {fri.Intent}, size {fri.Size}");

        FileReceiver fileReceiver= new(fri,roundtripId);

        // Subscribe to file transfer events
        fileReceiver.FileReceived += FileReceived;
        fileReceiver.TransferStopped += TransferStopped;
        fileReceiver.FileReceiveError += FileReceiveError;
        fileReceiver.FileReceiveData += FileReceiveData;

        // Add to active transfers
        lock (_fileReceiverLock)
        {
            // Add throws on a present id; AlreadyHandled has already removed any earlier receiver
            // for it.
            _fileReceivers.Add(fri.FileId, fileReceiver);
        }

        // Messages come last: by then the receiver is in the table, so the events it raises are
        // found there by Detach.
        communicator.SubscribeMessages(fileReceiver);
    }

    /// <summary>
    /// Opens and places a receiver that will not ask its first chunk until the
    /// sender has been told the Roundtrip id.
    /// </summary>
    /// <returns>The id to announce, zero on refusal or failure.</returns>
    public uint Prepare(FileReceiverInit fri, IMessageSender communicator)
    {
        if (AlreadyHandled(fri.FileId)) return 0;

        if (!PlaceOnDisk(fri, communicator)) return 0;

        // Starts with roundtrip id 0; the id returned below is read back from the receiver after
        // it has subscribed.
        FileReceiver fileReceiver = new FileReceiver(fri, 0) { ReplyOnInitialize = false };
        fileReceiver.FileReceived += FileReceived;
        fileReceiver.TransferStopped += TransferStopped;
        fileReceiver.FileReceiveError += FileReceiveError;
        fileReceiver.FileReceiveData += FileReceiveData;

        lock (_fileReceiverLock)
        {
            _fileReceivers.Add(fri.FileId, fileReceiver);
        }

        communicator.SubscribeMessages(fileReceiver);

        // HasError is read after subscribing, so an error raised while subscribing turns the
        // result into zero.
        if (fileReceiver.HasError) return 0;

        TransferLog.Line("receive-mgr", fri.FileId,
            $"receiver ready before asking, id {fileReceiver.RoundtripId}, dest '{fri.DestFilePath}', size {fri.Size}");
        return fileReceiver.RoundtripId;
    }

    public bool IsReceiving(uint fileId)
    {
        lock (_fileReceiverLock)
        {
            return _fileReceivers.ContainsKey(fileId);
        }
    }

    public void SetSpeedLimit(uint fileId, bool hasSpeedLimit, int speedLimit)
    {
        lock (_fileReceiverLock)
        {
            if (_fileReceivers.ContainsKey(fileId))
            {
                // Unknown ids are ignored.
                _fileReceivers[fileId].SetSpeedLimit(hasSpeedLimit, speedLimit);
            }
        }
    }

    /// <summary>TRUE if Stop trying was successful</summary>
    public bool Stop(uint fileId)
    {
        lock (_fileReceiverLock)
        {
            if (_fileReceivers.ContainsKey(fileId))
            {
                FileReceiver item = _fileReceivers[fileId];

                // Remove Events
                item.FileReceived -= FileReceived;
                item.TransferStopped -= TransferStopped;
                item.FileReceiveError -= FileReceiveError;
                item.FileReceiveData -= FileReceiveData;

                // Events are unhooked first, so anything the receiver raises while disposing does
                // not reach the manager's handlers. Stop does not record the id as finished, so it
                // can be announced again.
                item.Dispose("Stop");
                _fileReceivers.Remove(fileId);
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    public void StopAll()
    {
        lock (_fileReceiverLock)
        {
            // Keys are copied because entries are removed inside the loop.
            foreach (uint fileId in _fileReceivers.Keys.ToList())
            {
                FileReceiver item = _fileReceivers[fileId];

                // Remove Events
                item.FileReceived -= FileReceived;
                item.TransferStopped -= TransferStopped;
                item.FileReceiveError -= FileReceiveError;
                item.FileReceiveData -= FileReceiveData;

                item.Dispose("StopAll");
                _fileReceivers.Remove(fileId);
            }
        }
    }

    public delegate void FileStatusUpdatedDelegate(uint fileId, FileReceiver fileTransferItem);
    public event FileStatusUpdatedDelegate FileStatusUpdated;

    private void FileReceiveData(uint fileId)
    {
        lock (_fileReceiverLock)
        {
            if (_fileReceivers.ContainsKey(fileId))
            {
                // The status handler runs with the lock held.
                OnFileStatusUpdated(fileId, _fileReceivers[fileId]);
            }
        }
    }

    /// <summary>Takes the file's receiver off the manager and disposes it.</summary>
    private FileReceiver Detach(uint fileId, string reason)
    {
        lock (_fileReceiverLock)
        {
            // Remove fails for an id already gone, so when several end events arrive only the
            // first detaches and reports.
            if (!_fileReceivers.Remove(fileId, out FileReceiver item)) return null;

            item.FileReceived -= FileReceived;
            item.TransferStopped -= TransferStopped;
            item.FileReceiveError -= FileReceiveError;
            item.FileReceiveData -= FileReceiveData;

            item.Dispose(reason);
            return item;
        }
    }

    private void FileReceiveError(uint fileId, string message)
    {
        /* Reported here, and only here. */
        FileReceiver item = Detach(fileId, "Error:" + message);
        // Status is raised outside the lock, and only by the call that detached the receiver.
        if (item != null) OnFileStatusUpdated(fileId, item);
    }

    private void TransferStopped(uint fileId)
    {
        // A stop is neither reported as a status update nor remembered as finished.
        Detach(fileId, "TransferStopped");
    }

    private void FileReceived(uint fileId)
    {
        FileReceiver item = Detach(fileId, "FileReceived");
        if (item == null) return;

        lock (_fileReceiverLock)
        {
            // Only completed files are remembered; Add returning false keeps duplicates out of the
            // queue.
            if (_finished.Add(fileId))
            {
                _finishedOrder.Enqueue(fileId);
                // Example: with 10000 remembered, the 10001st completion evicts the oldest id,
                // which could then be received again.
                if (_finishedOrder.Count > FinishedRemembered) _finished.Remove(_finishedOrder.Dequeue());
            }
        }

        OnFileStatusUpdated(fileId, item);
    }

    private void OnFileStatusUpdated(uint fileId, FileReceiver fileTransferItem)
    {
        try
        {
            // Handler exceptions are logged and swallowed, so they do not propagate back to the
            // receiver that raised the event.
            FileStatusUpdated?.Invoke(fileId, fileTransferItem);
        }
        catch (Exception e)
        {
            TransferLog.Error("receiver", fileId, "status handler", e);
        }
    }
}
