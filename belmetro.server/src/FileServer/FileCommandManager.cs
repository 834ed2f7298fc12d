/*
 * Dispatches file-server commands from a session's channel by command id and answers on the same
 * channel under the request's client roundtrip id, or with a refusal that carries the request's
 * reference. Most handlers follow the same steps: decode the payload, look up the share for this
 * session, confine the requested path to the share's root through ShareBoundary, then do the work.
 * Errors from the disk are wrapped by Attempt. Transfers in both directions go to one receive
 * manager and one send manager per session, kept in lock-guarded dictionaries; each is created on
 * first use and removed through a Closed hook that WatchSession attaches once per session. Editor
 * saves arrive whole or in chunks gathered in PendingSaves, and both kinds end in WriteEdited,
 * which compares SHA-256 versions under one server-wide lock. Large scans run on the thread pool,
 * at most four at a time.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using belmetro.core.Common;
using belmetro.core.Server;
using belmetro.core.Utils;
using belmetro.pty;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.FileServer.Controllers;

namespace belmetro.server.FileServer
{
    /// <summary>
    /// All state here is static and shared by every session; per-session data is kept apart by
    /// keying on the session id.
    /// </summary>
    public static class FileCommandManager
    {
        /// <summary>
        /// Handed to each session's FileSendManager as its MaxParallelUploads, i.e. how many files
        /// the server sends to one client at once.
        /// </summary>
        public const int MaxParallelDownloadsPerSession = 20;
        /// <summary>
        /// 8388608 bytes is 8 MB (8388608 &gt;&gt; 20 = 8, the figure shown in the refusal texts);
        /// caps a whole-file editor read and a single-message save.
        /// </summary>
        public const int MaxEditBytes = 8388608;
        /// <summary>
        /// 25 MB; the largest TotalLength a chunked save may announce, which is also the size of
        /// the buffer allocated for it.
        /// </summary>
        public const int MaxEditFileBytes = 26214400;
        /// <summary>
        /// 4 MB; caps one range read and one chunk of a chunked save, so a 25 MB save needs at
        /// least seven chunks (25 / 4 = 6.25, rounded up).
        /// </summary>
        public const int MaxEditRangeBytes = 4194304;
        /// <summary>
        /// Open chunked saves per session; with two saves at 25 MB each, one session can hold at
        /// most 50 MB of save buffers.
        /// </summary>
        private const int MaxPendingSavesPerSession = 2;
        /// <summary>
        /// 256 MB; a scan request's Length is clamped to this before the scan starts.
        /// </summary>
        public const long MaxBigScanBytes = 268435456L;
        /// <summary>
        /// Also the value used when a scan request asks for zero or a negative number of results.
        /// </summary>
        public const int MaxBigScanResults = 10000;

        public class FileToTransfer
        {
            public string Filename { get; set; }
            public string RemotePath { get; set; }
            public string LocalPath { get; set; }
            public long Size { get; set; }
        }

        /// <summary>
        /// Each dictionary has its own lock object; the Closed hook and the creating handlers take
        /// the same lock, so a manager is never added for a session after its cleanup has run.
        /// </summary>
        private static readonly Object SessionFileDownloadManagersLock = new();
        private static readonly Dictionary<string, FileReceiveManager> SessionFileDownloadManagers = new();
        private static readonly Object SessionFileUploadManagersLock = new();
        private static readonly Dictionary<string, FileSendManager> SessionFileUploadManagers = new();
  
        /// <summary>Session-Ids mit Abbau-Hook.</summary>
        private static readonly HashSet<string> WatchedSessions = new();

        /// <summary>
        /// Attaches the cleanup hook at most once per session id, and handles a session that is
        /// already closed, because a hook attached at that point might not be called.
        /// </summary>
        private static void WatchSession(ServerSessionObject session)
        {
            bool first;

            lock (WatchedSessions)
            {
                // HashSet.Add returns false for an id already present, so repeated calls for the
                // same session attach no second handler; once the id is removed on close, a later
                // call would attach one again.
                first = WatchedSessions.Add(session.SessionId);
            }

            if (first)
            {
                session.Closed += closed =>
                {
                    lock (WatchedSessions)
                    {
                        WatchedSessions.Remove(closed.SessionId);
                    }

                    SessionRemoved(closed.SessionId);
                };
            }

            // For an open session the Closed handler does the cleanup later.
            if (!session.IsClosed)
            {
                return;
            }

            string sessionId = session.SessionId;

            // Callers hold a dictionary lock and look up the manager they just added right after
            // this returns. Because lock is re-entrant, running the cleanup inline would remove
            // that manager first and make the lookup fail; on the thread pool it waits for the
            // lock and runs afterwards.
            Task.Run(() =>
            {
                lock (WatchedSessions)
                {
                    WatchedSessions.Remove(sessionId);
                }

                SessionRemoved(sessionId);
            });
        }

        /// <summary>
        /// Share ids are looked up together with the session id; every caller treats a null result
        /// as an unknown share.
        /// </summary>
        private static FileShare? ShareFor(ServerSessionObject session, string shareId)
        {
            return FileManager.Shares.GetFileShare(session.SessionId, shareId);
        }

        private static void SendRefusal(Message msg, ServerSessionObject session, Commands refusal,
                                        long reference, string reason)
        {
            // The stream is rewound before sending so the channel reads the serialized refusal
            // from its start.
            var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, new RequestRefusal { Reference = reference, Reason = reason });
            stream.Position = 0;

            // The refusal kind travels as the command id, and the reference lets the client tie it
            // to the request it made.
            session.Channel(Services.FileServer)
                .Send(stream, (uint)refusal, msg.ClientRoundtripId);
        }

        /// <summary>
        /// The default reason is used when the share or path does not resolve; Attempt and the size
        /// checks pass the text of the actual error instead.
        /// </summary>
        private static void SendBadPath(Message msg, ServerSessionObject session, long reference,
                                        string reason = "No such path in this session's shares")
        {
            SendRefusal(msg, session, Commands.BadPath, reference, reason);
        }

        /// <summary>Der Server schreibt nicht in eine Freigabe, die nur gelesen werden darf.</summary>
        private static void SendReadOnly(Message msg, ServerSessionObject session, long reference, string reason)
        {
            SendRefusal(msg, session, Commands.NotAllowedShareIsReadOnly, reference, reason);
        }

        /// <summary>Sitzung geschlossen: Halt der Treiber.</summary>
        public static void SessionRemoved(string sessionId)
        {
            // A call for a session without managers finds nothing and returns, so a second call
            // after the first cleanup does no harm. Only the send manager is also disposed.
            lock (SessionFileDownloadManagersLock)
            {
                if (SessionFileDownloadManagers.ContainsKey(sessionId))
                {
                    SessionFileDownloadManagers[sessionId].StopAll();
                    SessionFileDownloadManagers.Remove(sessionId);
                }
            }

            lock (SessionFileUploadManagersLock)
            {
                if (SessionFileUploadManagers.ContainsKey(sessionId))
                {
                    SessionFileUploadManagers[sessionId].StopAll();
                    SessionFileUploadManagers[sessionId].Dispose();
                    SessionFileUploadManagers.Remove(sessionId);
                }
            }
        }

        /// <summary>
        /// Command ids without a case fall into default and get no reply.
        /// </summary>
        public static void IncommingCommand(Message msg, ServerSessionObject session)
        {
            var cmd = (Commands)msg.CommandId;
            switch (cmd)
            {
                default: break;

                case Commands.GetDriveList:
                {
                    GetDriveList(msg, session);
                    break;
                }

                case Commands.GetFolderItemList:
                {
                    GetFolderItemList(msg, session);
                    break;
                }

                case Commands.GetRemotePaths:
                {
                    List<RemoteObject> remoteObjects;

                    // Every monitor and path command carries a protobuf payload in RequiredData;
                    // it is read into a memory stream and deserialized before any checks.
                    using (var ms = new MemoryStream(msg.RequiredData))
                    {
                        remoteObjects = ProtoBuf.Serializer.Deserialize<List<RemoteObject>>(ms);
                    }

                    FileDirectoriesToTransfer sendFiles;

                    try
                    {
                        // Enumerating folders can meet a folder that vanished or is denied; such
                        // errors go back as BadPath, tagged with the first object's reference,
                        // which is the same reference the result would have carried.
                        sendFiles = GetRecursiveFilePaths(remoteObjects, session);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        /* Die Enumeration trifft auf einen verschwundenen oder
                           verweigerten Ordner. */
                        SendBadPath(msg, session, remoteObjects.Count > 0
                                                 ? remoteObjects[0].RoundtripReference : 0, ex.Message);
                        break;
                    }

                    var stream = new MemoryStream();
                    ProtoBuf.Serializer.Serialize(stream, sendFiles);

                    // The reply reuses the request's command id, so the client matches it to its
                    // GetRemotePaths call.
                    session.Channel(Services.FileServer)
                        .Send(stream, msg.CommandId, msg.ClientRoundtripId);
                    break;
                }

                case Commands.AddFileSystemEventMonitor:
                {
                    RemotePath rpath;

                    using (var ms = new MemoryStream(msg.RequiredData))
                    {
                        rpath = ProtoBuf.Serializer.Deserialize<RemotePath>(ms);
                    }

                    // On an unknown share the root is null. A path that TryCanonical does not
                    // accept ends the case without any reply, unlike the other handlers, which
                    // send BadPath.
                    string? share = ShareFor(session, rpath.ShareId)?.RootPath;

                    if (!ShareBoundary.TryCanonical(share, rpath.Path, out string? leaf))
                    {
                        break;
                    }

                    // A non-null return is a hint string describing why the watcher could not be
                    // set; it is sent as BadPath with reference 0 because RemotePath's own
                    // reference is not used here.
                    string? hint = ServerFileSystemWatcher.AddWatcherToSession(
                                       leaf!, share!, rpath.ShareId, session, msg.ClientRoundtripId,
                                       isFileWatcher: true, initialWatcher: true);

                    if (hint != null)
                    {
                        SendBadPath(msg, session, reference: 0, hint);
                    }
                    break;
                }

                case Commands.RemoveFileSystemEventMonitor:
                {
                    RemotePath rpath;

                    using (var ms = new MemoryStream(msg.RequiredData))
                    {
                        rpath = ProtoBuf.Serializer.Deserialize<RemotePath>(ms);
                    }

                    string? share = ShareFor(session, rpath.ShareId)?.RootPath;

                    if (!ShareBoundary.TryCanonical(share, rpath.Path, out string? leaf))
                    {
                        break;
                    }

                    // Removing a file monitor passes infoToOtherSessions true; the directory
                    // variant below passes false.
                    ServerFileSystemWatcher.RemoveWatcherFromSession(
                        session.SessionId, leaf!, share!, isFileWatcher: true, infoToOtherSessions: true,
                        msg.ClientRoundtripId, rpath.ShareId);
                    break;
                }

                case Commands.AddDirectoryEventMonitor:
                {
                    RemotePath rpath;

                    using (var ms = new MemoryStream(msg.RequiredData))
                    {
                        rpath = ProtoBuf.Serializer.Deserialize<RemotePath>(ms);
                    }

                    string? share = ShareFor(session, rpath.ShareId)?.RootPath;

                    if (!ShareBoundary.TryCanonical(share, rpath.Path, out string? leaf))
                    {
                        break;
                    }

                    string? hint = ServerFileSystemWatcher.AddWatcherToSession(
                                       leaf!, share!, rpath.ShareId, session, msg.ClientRoundtripId,
                                       isFileWatcher: false, initialWatcher: true);

                    if (hint != null)
                    {
                        SendBadPath(msg, session, reference: 0, hint);
                    }
                    break;
                }

                case Commands.RemoveDirectoryEventMonitor:
                {
                    RemotePath rpath;

                    using (var ms = new MemoryStream(msg.RequiredData))
                    {
                        rpath = ProtoBuf.Serializer.Deserialize<RemotePath>(ms);
                    }

                    string? share = ShareFor(session, rpath.ShareId)?.RootPath;

                    if (!ShareBoundary.TryCanonical(share, rpath.Path, out string? leaf))
                    {
                        break;
                    }

                    ServerFileSystemWatcher.RemoveWatcherFromSession(
                        session.SessionId, leaf!, share!, isFileWatcher: false, infoToOtherSessions: false,
                        msg.ClientRoundtripId, rpath.ShareId);
                    break;
                }

                // These handlers decode their own payloads and send their own replies or refusals.
                case Commands.CmdCreateDir:      CreateDir(msg, session); break;
                case Commands.CmdDelete:         Delete(msg, session); break;
                case Commands.CmdRenameDir:      RenameDir(msg, session); break;
                case Commands.CmdRenameFile:     RenameFile(msg, session); break;
                case Commands.CmdEditRead:       EditRead(msg, session); break;
                case Commands.CmdEditWrite:      EditWrite(msg, session); break;
                case Commands.CmdEditInfo:       EditInfo(msg, session); break;
                case Commands.CmdEditReadRange:  EditReadRange(msg, session); break;
                case Commands.CmdBigScan:        BigScan(msg, session); break;
                case Commands.CmdEditWriteChunk: EditWriteChunk(msg, session); break;

                case Commands.FileReceiverInit:
                {
                    SendFileToServer(msg, session);
                    break;
                }

                case Commands.FileReceiverServerInit:
                {
                    // The client asks the server to send files. Each file is resolved in its
                    // share; a failure sends BadPath with the FileId as reference and marks the
                    // file so it is dropped below.
                    var files = msg.Decode<FileReceiverInit[]>();

                    foreach (var f in files)
                    {
                        // Trailing backslashes are trimmed from the root before resolving, as in
                        // the other handlers here.
                        string? root = ShareFor(session, f.ShareId)?.RootPath?.TrimEnd('\\');

                        if (root is null || !ShareBoundary.TryResolve(root, f.SrcFilePath, out string? p))
                        {
                            TransferLog.Line("server-init", f.FileId,
                                             $"BadPath: root '{root}' + '{f.SrcFilePath}'");
                            SendBadPath(msg, session, f.FileId);
                            f.HasError = true;
                            continue;
                        }

                        TransferLog.Line("server-init", f.FileId, $"download requested, source '{p}', intent {f.Intent}");
                        f.LocalSourcePath = p;
                    }

                    // Example: of three requested files one fails to resolve, so two are queued;
                    // when all fail the case ends here without creating a manager.
                    files = Array.FindAll(files, f => !f.HasError);

                    if (files.Length == 0)
                    {
                        break;
                    }

                    lock (SessionFileUploadManagersLock)
                    {
                        // IsClosed is checked under the same lock that the cleanup takes for this
                        // dictionary. A session already closed gets no manager, and one that
                        // closes later has its cleanup wait for this block and then remove what it
                        // added.
                        if (session.IsClosed)
                        {
                            break;
                        }

                        if (!SessionFileUploadManagers.ContainsKey(session.SessionId))
                        {
                            // The first request's client roundtrip id becomes the manager's
                            // ResponseId for the rest of the session; later requests reuse this
                            // manager and only add files.
                            var fileSendManager = new FileSendManager
                            {
                                ResponseId = msg.ClientRoundtripId,
                                MaxParallelUploads = MaxParallelDownloadsPerSession
                            };
                            // The manager subscribes to the channel before it is stored, so it
                            // receives the channel's messages from its first file on.
                            session.Channel(Services.FileServer).SubscribeMessages(fileSendManager);
                            SessionFileUploadManagers.Add(session.SessionId, fileSendManager);
                            WatchSession(session);
                        }

                        SessionFileUploadManagers[session.SessionId].AddFileToUpload(files);
                    }

                    break;
                }
            }
        }

        private static void SendFileToServer(Message msg, ServerSessionObject session)
        {
            // A server-role session answers under the client's roundtrip id, any other role under
            // the server's; with no id the method throws, and the exception goes out to the caller
            // of IncommingCommand.
            uint? roundtripId = session.Role == SenderRole.Server ? msg.ClientRoundtripId : msg.ServerRoundtripId;

            if (roundtripId is null)
            {
                throw new Exception("no roundtripId");
            }

            var fileReceiverInit = msg.Decode<FileReceiverInit>();

            // The client reports it cannot send this file, so there is nothing to receive; only a
            // log line is written.
            if (fileReceiverInit.HasError)
            {
                TransferLog.Line("server-init", fileReceiverInit.FileId,
                                 $"client cannot send it: '{fileReceiverInit.ErrorMessage}' - nothing to receive");
                return;
            }

            FileShare? share = ShareFor(session, fileReceiverInit.ShareId);

            /* Nicht in fremde oder schreibgeschuetzte Freigaben schreiben. */
            if (share is null || share.IsReadOnly)
            {
                // Refusals for uploads go out as a FileTransferStatusReply keyed by FileId rather
                // than as a RequestRefusal, so the transfer on the client side sees the error.
                var status = new FileTransferStatusReply
                {
                    FileId = fileReceiverInit.FileId,
                    HasError = true,
                    ErrorText = share is null ? "No such share" : "Destination write protected"
                };
                session.Channel(Services.FileServer)
                       .Send(Wire.Encode(status), (uint)Commands.FileTransferStatusReply, msg.ClientRoundtripId, null, false, true, true);
                return;
            }

            // The destination is resolved against the share root with trailing backslashes
            // trimmed; the resolved path is stored on the init object for the receive manager.
            if (ShareBoundary.TryResolve(share.RootPath?.TrimEnd('\\'),
                                         fileReceiverInit.DestFilePath, out string? dst))
            {
                fileReceiverInit.LocalDestPath = dst;
            }
            else
            {
                var refusal = new FileTransferStatusReply
                {
                    FileId = fileReceiverInit.FileId,
                    HasError = true,
                    ErrorText = "Destination is outside the share"
                };
                session.Channel(Services.FileServer)
                       .Send(Wire.Encode(refusal), (uint)Commands.FileTransferStatusReply, msg.ClientRoundtripId, null, false, true, true);
                return;
            }

            lock (SessionFileDownloadManagersLock)
            {
                // Same check as for sending: a session already closed gets no new receive manager.
                if (session.IsClosed)
                {
                    return;   /* Sitzung ab: kein neuer Empfangs-Treiber */
                }

                if (!SessionFileDownloadManagers.ContainsKey(session.SessionId))
                {
                    SessionFileDownloadManagers.Add(session.SessionId, new FileReceiveManager());
                    WatchSession(session);
                }

                // The roundtrip id chosen above ties the incoming data to this file on the
                // channel.
                SessionFileDownloadManagers[session.SessionId].ReceiveFile(roundtripId.Value, fileReceiverInit, session.Channel(Services.FileServer));
            }
        }

        private static void CreateDir(Message msg, ServerSessionObject session)
        {
            RemotePath rpath;
            using (var ms = new MemoryStream(msg.RequiredData)) rpath = ProtoBuf.Serializer.Deserialize<RemotePath>(ms);

            // WritableShare has already sent the refusal when it returns false, so the handler
            // just stops.
            if (!WritableShare(msg, session, rpath.ShareId, rpath.RoundtripReference, "create a folder", out string? root))
            {
                return;
            }

            // Uses TryResolve, as folder listing does, while delete, rename and edit use
            // TryResolveInside.
            if (!ShareBoundary.TryResolve(root, rpath.Path, out string? target))
            {
                SendBadPath(msg, session, rpath.RoundtripReference);
                return;
            }

            // Directory.CreateDirectory also creates missing parent folders and does nothing if
            // the folder already exists.
            Attempt(msg, session, rpath.RoundtripReference, () => Directory.CreateDirectory(target));
        }

        private static void Delete(Message msg, ServerSessionObject session)
        {
            DeleteObject del;
            using (var ms = new MemoryStream(msg.RequiredData)) del = ProtoBuf.Serializer.Deserialize<DeleteObject>(ms);

            if (!WritableShare(msg, session, del.ShareId, del.RoundtripReference, "delete", out string? root))
            {
                return;
            }

            // Files are handled before folders. Entries that do not resolve inside the share or do
            // not exist are skipped without a message. An exception stops the loop: deletions
            // already done stay done and the client gets one BadPath.
            Attempt(msg, session, del.RoundtripReference, () =>
            {
                if (del.FilesToDelete is not null)
                {
                    foreach (var f in del.FilesToDelete)
                    {
                        if (ShareBoundary.TryResolveInside(root, f, out string? fp) && File.Exists(fp))
                        {
                            File.Delete(fp);
                        }
                    }
                }

                if (del.DirsToDelete is not null)
                {
                    foreach (var d in del.DirsToDelete)
                    {
                        if (ShareBoundary.TryResolveInside(root, d, out string? dp)
                            && Directory.Exists(dp)
                            && !ShareRootPolicy.HoldsServerData(dp)) /* die Datenablage des Servers in dieser Wurzel */
                        {
                            // Folders are deleted recursively with all their contents.
                            Directory.Delete(dp, true);
                        }
                    }
                }
            });
        }

        private static void RenameDir(Message msg, ServerSessionObject session) => Rename(msg, session, true);

        private static void RenameFile(Message msg, ServerSessionObject session) => Rename(msg, session, false);

        private static void Rename(Message msg, ServerSessionObject session, bool directory)
        {
            RenameObject ren;
            using (var ms = new MemoryStream(msg.RequiredData)) ren = ProtoBuf.Serializer.Deserialize<RenameObject>(ms);

            if (!WritableShare(msg, session, ren.ShareId, ren.RoundtripReference, "rename", out string? root))
            {
                return;
            }

            /* Quelle und Ziel muessen in der Freigabe liegen. */
            if (!ShareBoundary.TryResolveInside(root, ren.FromName, out string? from)
                || !ShareBoundary.TryResolveInside(root, ren.ToName, out string? to))
            {
                SendBadPath(msg, session, ren.RoundtripReference);
                return;
            }

            /* Die Datenablage des Servers in dieser Freigabe bleibt stehen: sie
               zu verschieben oder umzubenennen entgeht dem Löschschutz der
               Ablage, und die hängt genau an diesem einen Ordner. */
            if (ShareRootPolicy.HoldsServerData(from))
            {
                SendBadPath(msg, session, ren.RoundtripReference,
                    "The server keeps its own data in that folder: it cannot be moved or renamed");
                return;
            }

            Attempt(msg, session, ren.RoundtripReference, () =>
            {
                // The flag chosen by RenameDir or RenameFile picks the Move call; File.Move
                // without overwrite throws when the target exists, and Attempt reports that to the
                // client.
                if (directory) Directory.Move(from, to); else File.Move(from, to);
            });
        }

        /// <summary>Schreiben nur in eine Freigabe, die das Schreiben erlaubt.</summary>
        private static bool WritableShare(Message msg, ServerSessionObject session, string? shareId, long reference,
                                          string what, out string? rootPath)
        {
            // The out value must be set on every path; the false paths have already sent a
            // refusal. Example: a delete on a read-only share sends "Not allowed to delete: the
            // share is read-only".
            rootPath = null;

            FileShare? share = ShareFor(session, shareId);

            if (share is null)
            {
                SendBadPath(msg, session, reference);
                return false;
            }

            if (share.IsReadOnly)
            {
                SendReadOnly(msg, session, reference, $"Not allowed to {what}: the share is read-only");
                return false;
            }

            // Trailing backslashes are trimmed so the root has the same form as in the other
            // resolution calls.
            rootPath = share.RootPath?.TrimEnd('\\');
            return true;
        }

        /// <summary>
        /// Fuehrt eine Aenderung auf der Festplatte aus; eine Ausnahme geht als
        /// BadPath mit ihrem Grund an den Client zurueck.
        /// </summary>
        private static void Attempt(Message msg, ServerSessionObject session, long reference, Action change)
        {
            try
            {
                // The action may send its own reply; an exception thrown while sending is also
                // reported as BadPath.
                change();
            }
            catch (Exception ex)
            {
                // The exception is turned into the reply text by SafeError.For for this channel.
                SendBadPath(msg, session, reference, SafeError.For(session.Channel(Services.FileServer), ex));
            }
        }

        /// <summary>
        /// Upper-case hex of the SHA-256 hash, 64 characters; EditVersionOf hashes the file stream,
        /// so unchanged bytes on disk give the same string as the version sent out.
        /// </summary>
        private static string EditVersion(byte[] content) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content));

        /// <summary>Versionssumme der Datei, wie sie gerade auf der Platte liegt.</summary>
        public static string EditVersionOf(string path)
        {
            // The share flags let other processes keep writing to or deleting the file while it is
            // hashed.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);

            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
        }

        private static void EditRead(Message msg, ServerSessionObject session)
        {
            var request = msg.Decode<EditFileRequest>();

            FileShare? share = ShareFor(session, request.ShareId);

            // The share must exist, the path must be inside it, and the target must be an existing
            // file; read-only shares may still be read.
            if (share is null || !ShareBoundary.TryResolveInside(share.RootPath?.TrimEnd('\\'), request.Path, out string? target) || !File.Exists(target))
            {
                SendBadPath(msg, session, request.RoundtripReference);
                return;
            }

            Attempt(msg, session, request.RoundtripReference, () =>
            {
                byte[] content;

                // Opened with the same sharing flags as the hashing, so an editor read does not
                // block other writers.
                using (var file = new FileStream(target, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    if (file.Length > MaxEditBytes)
                    {
                        // The return leaves only the action; the refusal has already been sent and
                        // no content reply follows.
                        SendBadPath(msg, session, request.RoundtripReference, $"Too large to edit: the editor takes files up to {MaxEditBytes >> 20} MB");
                        return;
                    }

                    content = new byte[file.Length];
                    // The buffer is sized from Length read just before; if the file shrinks
                    // meanwhile, ReadExactly throws and Attempt sends BadPath.
                    file.ReadExactly(content);
                }

                // The version is computed from exactly the bytes sent, and IsReadOnly tells the
                // client whether a save will be refused.
                var reply = new EditFileContent
                {
                    RoundtripReference = request.RoundtripReference,
                    Content = content,
                    Version = EditVersion(content),
                    IsReadOnly = share.IsReadOnly
                };

                session.Channel(Services.FileServer)
                    .Send(Wire.Encode(reply), msg.CommandId, msg.ClientRoundtripId, null, false, true);
            });
        }

        private static void EditWrite(Message msg, ServerSessionObject session)
        {
            var save = msg.Decode<EditFileSave>();
            // A missing content field means an empty file, so such a save truncates the target to
            // zero bytes.
            var content = save.Content ?? [];

            if (!WritableShare(msg, session, save.ShareId, save.RoundtripReference, "save", out string? sharedRoot))
            {
                return;
            }

            // A path naming an existing folder is refused, since the file write below cannot
            // replace a folder.
            if (!ShareBoundary.TryResolveInside(sharedRoot, save.Path, out string? target) || Directory.Exists(target))
            {
                SendBadPath(msg, session, save.RoundtripReference);
                return;
            }

            // Checked before any disk access, so an oversized save never reaches WriteEdited.
            if (content.Length > MaxEditBytes)
            {
                SendBadPath(msg, session, save.RoundtripReference, $"Too large to save: the editor takes files up to {MaxEditBytes >> 20} MB");
                return;
            }

            Attempt(msg, session, save.RoundtripReference, () =>
            {
                var reply = WriteEdited(target, content, save.ExpectedVersion, save.RoundtripReference);

                session.Channel(Services.FileServer).Send(Wire.Encode(reply), msg.CommandId, msg.ClientRoundtripId);
            });
        }

        /// <summary>Vergleicht die erwartete Version mit der Datei auf der Platte und
        /// schreibt nur, wenn kein Konflikt besteht - alles unter derselben Sperre.</summary>
        private static EditFileSaved WriteEdited(string target, byte[] content, string? expectedVersion, int reference)
        {
            // No expected version means the client saves without a check, e.g. for a new file.
            // Otherwise a missing file counts as a conflict with Version null, and a changed file
            // returns the version now on disk so the client can decide what to do.
            var reply = new EditFileSaved { RoundtripReference = reference };

            // The one lock covers saves from every session, so a version check and the write that
            // follows cannot interleave with another save made through this method.
            lock (EditWriteLock)
            {
                if (expectedVersion is not null)
                {
                    string? onDisk = File.Exists(target) ? EditVersionOf(target) : null;

                    if (onDisk != expectedVersion)
                    {
                        reply.Conflict = true;
                        reply.Version = onDisk;
                    }
                }

                if (!reply.Conflict)
                {
                    // OpenOrCreate keeps the old bytes until overwritten; SetLength then drops the
                    // rest. Example: a 10-byte file saved with 4 bytes is written at 0..3 and cut
                    // to 4.
                    using var dst = new FileStream(target, FileMode.OpenOrCreate,
                        FileAccess.Write, System.IO.FileShare.Read);
                    dst.Write(content);
                    dst.SetLength(content.Length);
                    // Flushed to the disk before the new version is reported, so the version
                    // matches what is stored.
                    dst.Flush(flushToDisk: true);
                    reply.Version = EditVersion(content);
                }
            }

            return reply;
        }

        /// <summary>Pfad in der Freigabe aufloesen - null ausserhalb der Freigabe oder bei fehlender Datei.</summary>
        private static string? EditTarget(ServerSessionObject session, string? shareId, string? path, out FileShare? share)
        {
            // The share is handed out even when the target is null, so EditInfo can report
            // IsReadOnly without a second lookup. A null target means an unknown share, a path
            // outside it, or no file there; a folder also fails File.Exists.
            share = ShareFor(session, shareId);
            return share is not null && ShareBoundary.TryResolveInside(share.RootPath?.TrimEnd('\\'), path, out string? target)
                   && File.Exists(target) ? target : null;
        }

        private static void EditInfo(Message msg, ServerSessionObject session)
        {
            var request = msg.Decode<EditFileRequest>();

            string? target = EditTarget(session, request.ShareId, request.Path, out FileShare? share);

            if (target is null)
            {
                SendBadPath(msg, session, request.RoundtripReference);
                return;
            }

            // Size and the write time in UTC ticks let the client tell whether the file changed
            // since it last read it.
            Attempt(msg, session, request.RoundtripReference, () =>
            {
                var info = new FileInfo(target);

                var reply = new EditFileInfo
                {
                    RoundtripReference = request.RoundtripReference,
                    Size = info.Length,
                    Modified = info.LastWriteTimeUtc.Ticks,
                    IsReadOnly = share!.IsReadOnly
                };

                session.Channel(Services.FileServer).Send(Wire.Encode(reply), msg.CommandId, msg.ClientRoundtripId);
            });
        }

        private static void EditReadRange(Message msg, ServerSessionObject session)
        {
            var request = msg.Decode<EditFileRangeRequest>();

            string? target = EditTarget(session, request.ShareId, request.Path, out _);

            if (target is null)
            {
                SendBadPath(msg, session, request.RoundtripReference);
                return;
            }

            // Negative values are refused here; too large values are clamped below instead of
            // refused.
            if (request.Offset < 0 || request.Length < 0)
            {
                SendBadPath(msg, session, request.RoundtripReference, "Not a range of the file");
                return;
            }

            Attempt(msg, session, request.RoundtripReference, () =>
            {
                byte[] content;
                long size;

                using (var file = new FileStream(target, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    size = file.Length;

                    /* Eine Zahl aus der Anfrage erscheint nie ungeprueft im
                       Speicherbedarf: Laenge vom Rest der Datei, Bereich vom Hoechstmass. */
                    long left = Math.Max(0, size - request.Offset);
                    content = new byte[(int)Math.Min(Math.Min(request.Length, MaxEditRangeBytes), left)];
                    // An offset past the end is moved to the end, leaving an empty buffer; the
                    // reply still carries the offset as requested.
                    file.Position = Math.Min(request.Offset, size);
                    file.ReadExactly(content);
                }

                /* Groesse und Stand zum Zeitpunkt des Lesevorgangs. */
                var reply = new EditFileRange
                {
                    RoundtripReference = request.RoundtripReference,
                    Offset = request.Offset,
                    Content = content,
                    Size = size,
                    Modified = File.GetLastWriteTimeUtc(target).Ticks
                };

                session.Channel(Services.FileServer).Send(Wire.Encode(reply), msg.CommandId, msg.ClientRoundtripId, null, false, true);
            });
        }

        /// <summary>Durchsucht einen Bereich einer grossen Datei mit
        /// <see cref="BigFileScanner"/> und schickt das Ergebnis an den Client.</summary>
        private static void BigScan(Message msg, ServerSessionObject session)
        {
            var request = msg.Decode<BigScanRequest>();

            string? target = EditTarget(session, request.ShareId, request.Path, out _);

            if (target is null)
            {
                SendBadPath(msg, session, request.RoundtripReference);
                return;
            }

            // Negative fields are refused here first; BigFileScanner.Check returns a reason string
            // for a request it refuses, or null for one it accepts.
            string? refusal = request.Offset < 0 || request.Length < 0 || request.TextStart < 0
                                  ? "Not a range of the file"
                                  : BigFileScanner.Check(request);

            if (refusal is not null)
            {
                SendBadPath(msg, session, request.RoundtripReference, refusal);
                return;
            }

            // Clamped after validation; Example: 500 MB is cut to 268435456 bytes, and MaxResults
            // 0 becomes 10000.
            request.Length = Math.Min(request.Length, MaxBigScanBytes);
            request.MaxResults = request.MaxResults <= 0 ? MaxBigScanResults : Math.Min(request.MaxResults, MaxBigScanResults);

            /* Das Lesen laeuft abseits des Empfangsfadens: bei Netzwerkfreigaben
               kann ein Lauf lange dauern. */
            _ = Task.Run(async () =>
            {
                // Waits for one of the four server-wide slots; the release in finally returns it
                // on success and failure alike.
                await BigScans.WaitAsync().ConfigureAwait(false);

                try
                {
                    // A 1 MiB buffer and the SequentialScan hint suit reading long stretches of
                    // one file.
                    using var file = new FileStream(target, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
                    // The size is read once; the scan works against this value even if the file
                    // grows later.
                    long size = file.Length;   /* Stichtag der Messung */

                    BigScanResult result = await BigFileScanner.ScanAsync(request, size, async (offset, length, cancellationToken) =>
                    {
                        var buffer = new byte[length];
                        file.Position = offset;

                        // Reading stops early at the end of the file rather than throwing.
                        // Example: 1024 bytes asked at 100 bytes before the end returns a new
                        // 100-byte array.
                        int read = await file.ReadAtLeastAsync(buffer, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);

                        return read == length ? buffer : buffer.AsSpan(0, read).ToArray();
                    }).ConfigureAwait(false);

                    // The write time is read after the scan so the client can compare it with its
                    // own copy.
                    result.Modified = File.GetLastWriteTimeUtc(target).Ticks;

                    session.Channel(Services.FileServer).Send(Wire.Encode(result), msg.CommandId, msg.ClientRoundtripId, null, false, true);
                }
                catch (Exception ex)
                {
                    SendBadPath(msg, session, request.RoundtripReference, SafeError.For(session.Channel(Services.FileServer), ex));
                }
                finally
                {
                    BigScans.Release();
                }
            });
        }

        /// <summary>
        /// Used only by WriteEdited; one lock for all files and sessions.
        /// </summary>
        private static readonly object EditWriteLock = new();

        /// <summary>
        /// Buffers one chunked save. The first chunk sets share, path, total length and expected
        /// version, and every later chunk must repeat them. Received lists the ranges already
        /// copied so repeats can be detected, and ReceivedBytes adds up their lengths.
        /// </summary>
        private sealed class PendingSave
        {
            public required string SessionId;
            public required string ShareId;
            public required string Path;
            public required byte[] Content;
            public required string? ExpectedVersion;
            public long ReceivedBytes;
            public readonly List<(long Offset, int Length)> Received = new();
            /// <summary>
            /// Set when the save begins and never refreshed, so a save is dropped two minutes after
            /// its first chunk even while chunks keep coming.
            /// </summary>
            public DateTime Started = DateTime.UtcNow;
        }

        private static readonly TimeSpan PendingSaveLifetime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Keyed by session id and the save's roundtrip reference, e.g. "abc|17"; guarded by
        /// locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, PendingSave> PendingSaves = new();

        /// <summary>Riesenanfrage-Scans laufen abseits des Empfangsfadens - serverweit
        /// gleichzeitig hoechstens diese Zahl.</summary>
        private static readonly System.Threading.SemaphoreSlim BigScans = new(4);

        /// <summary>
        /// Checks run in this order: writable share, path inside and not a folder, total size, then
        /// the piece's bounds. Only then is the shared state touched.
        /// </summary>
        private static void EditWriteChunk(Message msg, ServerSessionObject session)
        {
            var chunk = msg.Decode<EditFileSaveChunk>();
            var piece = chunk.Content ?? [];

            if (!WritableShare(msg, session, chunk.ShareId, chunk.RoundtripReference, "save", out string? sharedRoot))
            {
                return;
            }

            if (!ShareBoundary.TryResolveInside(sharedRoot, chunk.Path, out string? target) || Directory.Exists(target))
            {
                SendBadPath(msg, session, chunk.RoundtripReference);
                return;
            }

            if (chunk.TotalLength < 0 || chunk.TotalLength > MaxEditFileBytes)
            {
                SendBadPath(msg, session, chunk.RoundtripReference, $"Too large to save: the editor takes files up to {MaxEditFileBytes >> 20} MB");
                return;
            }

            // Example: total 10 MB (10485760) sent as pieces of 4, 4 and 2 MB at offsets 0,
            // 4194304 and 8388608; a 2 MB piece at 9 MB would end past the total and is refused.
            if (piece.Length > MaxEditRangeBytes || chunk.Offset < 0 || chunk.Offset + piece.Length > chunk.TotalLength)
            {
                SendBadPath(msg, session, chunk.RoundtripReference, "A piece of the save lies outside the file");
                return;
            }

            // The same reference from another session gives a different key, so sessions cannot
            // add pieces to each other's saves.
            string key = session.SessionId + "|" + chunk.RoundtripReference;

            PendingSave? complete = null;
            string? refusal = null;

            // All bookkeeping happens under this lock, while the disk write for a completed save
            // runs after the lock is released.
            lock (PendingSaves)
            {
                var now = DateTime.UtcNow;

                /* Begonnene Speicherungen, deren Beginn lange her ist, geben
                   den Puffer frei - ein abgebrochener Client leakt nicht. */
                foreach (string stale in PendingSaves.Where(p => now - p.Value.Started > PendingSaveLifetime).Select(p => p.Key).ToList())
                {
                    PendingSaves.Remove(stale);
                }

                if (!PendingSaves.TryGetValue(key, out PendingSave? pending))
                {
                    /* Je Sitzung nur wenige offene Speicherungen auf einmal - sonst
                       koennte ein Client den Arbeitsspeicher mit Puffern fuellen. */
                    if (PendingSaves.Values.Count(p => p.SessionId == session.SessionId) >= MaxPendingSavesPerSession)
                    {
                        refusal = "Too many saves in progress at once";
                    }
                    else
                    {
                        // The full buffer is allocated on whichever chunk arrives first, at any
                        // offset. A total of zero completes on its first chunk and writes an empty
                        // file.
                        pending = new PendingSave
                        {
                            SessionId = session.SessionId,
                            ShareId = chunk.ShareId ?? String.Empty,
                            Path = chunk.Path ?? String.Empty,
                            Content = new byte[chunk.TotalLength],
                            ExpectedVersion = chunk.ExpectedVersion
                        };

                        PendingSaves[key] = pending;
                    }
                }

                if (pending is not null && refusal is null)
                {
                    /* Passt ein Teilstueck nicht zur begonnenen Speicherung, wird
                       der Puffer verworfen. */
                    if (pending.Content.Length != chunk.TotalLength
                        || pending.ShareId != (chunk.ShareId ?? String.Empty)
                        || pending.Path != (chunk.Path ?? String.Empty)
                        || pending.ExpectedVersion != chunk.ExpectedVersion)
                    {
                        refusal = "The pieces of the save do not agree";
                    }
                    else if (pending.Received.Any(r => chunk.Offset < r.Offset + r.Length && r.Offset < chunk.Offset + piece.Length))
                    {
                        refusal = "A piece of the save came twice";
                    }

                    if (refusal is not null)
                    {
                        PendingSaves.Remove(key);
                    }
                    else
                    {
                        piece.CopyTo(pending.Content, chunk.Offset);
                        pending.Received.Add((chunk.Offset, piece.Length));
                        pending.ReceivedBytes += piece.Length;

                        // Overlaps are refused and every piece lies inside the total, so reaching
                        // the total means each byte arrived exactly once.
                        if (pending.ReceivedBytes == pending.Content.Length)
                        {
                            // The entry is removed before writing, freeing the key and this
                            // session's quota at once.
                            PendingSaves.Remove(key);
                            complete = pending;
                        }
                    }
                }
            }

            if (refusal is not null)
            {
                SendBadPath(msg, session, chunk.RoundtripReference, refusal);
                return;
            }

            // Pieces that do not complete a save get no reply; only the last one is answered, or a
            // refusal.
            if (complete is null)
            {
                return;   /* nicht die letzte Lieferung */
            }

            Attempt(msg, session, chunk.RoundtripReference, () =>
            {
                // The target comes from the final chunk; every chunk had to carry the same path,
                // so it names the file the save began with.
                var reply = WriteEdited(target, complete.Content, complete.ExpectedVersion, chunk.RoundtripReference);

                session.Channel(Services.FileServer).Send(Wire.Encode(reply), msg.CommandId, msg.ClientRoundtripId);
            });
        }

        private static void GetDriveList(Message msg, ServerSessionObject session)
        {
            var stream = new MemoryStream();
            // The drive list depends on the user name and the session id.
            ProtoBuf.Serializer.Serialize(stream, FileManager.GetDriveList(session.Username, session.SessionId));
            session.Channel(Services.FileServer)
                .Send(stream, msg.CommandId, msg.ClientRoundtripId);
        }

        private static void GetFolderItemList(Message msg, ServerSessionObject session)
        {
            RemotePath rPath;
            using (var stream = new MemoryStream(msg.RequiredData))
            {
                rPath = ProtoBuf.Serializer.Deserialize<RemotePath>(stream);
            }
            // Null or blank paths become "\", i.e. the share's root. Example: "  " is trimmed to
            // "" and then set to "\".
            if (rPath.Path is null) rPath.Path = String.Empty;
            rPath.Path = rPath.Path.Trim();
            if (String.IsNullOrEmpty(rPath.Path)) rPath.Path = @"\";

            string? shareRoot = ShareFor(session, rPath.ShareId)?.RootPath?.TrimEnd('\\');

            /* Nur Pfade innerhalb einer Freigabe dieser Sitzung. */
            if (!ShareBoundary.TryResolve(shareRoot, rPath.Path, out string? abs) || !Directory.Exists(abs))
            {
                SendBadPath(msg, session, rPath.RoundtripReference);
                return;
            }

            // FileManager receives the share-relative path and the share id, not the resolved
            // absolute path.
            var folderItems = FileManager.GetFolderItems(rPath.Path, rPath.ShareId);

            // The client's reference is copied into the list so it can match the reply to its
            // request.
            folderItems.RoundtripReference = rPath.RoundtripReference;

            session.Channel(Services.FileServer)
                .Send(Wire.Encode(folderItems), msg.CommandId, msg.ClientRoundtripId);
        }

        private static FileDirectoriesToTransfer GetRecursiveFilePaths(List<RemoteObject> remoteObjects, ServerSessionObject session)
        {
            var result = new FileDirectoriesToTransfer();
            // The reply takes the first object's reference, and its SenderPath is the first
            // non-null BasePath among the objects.
            result.RoundtripReference = remoteObjects.Count > 0 ? remoteObjects[0].RoundtripReference : 0;
            FileDirectoriesToTransfer? directFiles = null;

            foreach (var selectedObject in remoteObjects)
            {
                string? root = ShareFor(session, selectedObject.ShareId)?.RootPath?.TrimEnd('\\');

                if (result.SenderPath == null)
                    result.SenderPath = selectedObject.BasePath;

                // Each object's path is its BasePath without trailing backslashes, a backslash and
                // the object name; objects that do not resolve are skipped.
                if (!ShareBoundary.TryResolve(root, selectedObject.BasePath?.TrimEnd('\\') + @"\" + selectedObject.ObjectName, out string? objectFullPath))
                {
                    continue;   /* außerhalb seiner Freigaben */
                }

                if (selectedObject.IsDirectory)
                {
                    // Each folder gets the entries left under FileManager.MaxListedEntries,
                    // counting files and folders already collected; once the limit is reached each
                    // further folder still gets a budget of 1.
                    var fileDirList = FileManager.GetFileDirectoryLists(root!, objectFullPath, Math.Max(1, FileManager.MaxListedEntries - result.Files.Count - result.Directories.Count));
                    result.Directories.AddRange(fileDirList.Directories);
                    result.Files.AddRange(fileDirList.Files);
                }
                else
                {
                    if (directFiles == null)
                    {
                        directFiles = new FileDirectoriesToTransfer();
                        directFiles.SenderPath = selectedObject.BasePath;
                    }

                    // FileInfo.Length throws for a file that no longer exists; that IOException is
                    // caught by the GetRemotePaths case and sent as BadPath.
                    var fileInfo = new FileInfo(objectFullPath);
                    var file = new FileToDownload
                    {
                        FileName = WirePath.ToWire(fileInfo.FullName.Remove(0, root!.TrimEnd('\\', '/').Length)),
                        Size = fileInfo.Length
                    };
                    directFiles.Files.Add(file);
                }
            }

            /* Die direkt als Objekte angeforderten Dateien kommen nach denen
               aus Verzeichnissen. */
            if (directFiles != null)
            {
                result.Files.AddRange(directFiles.Files);
            }

            return result;
        }
    }
}
