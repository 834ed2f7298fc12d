using belmetro.core.Common;
using belmetro.core.Server;
using belmetro.core.Utils;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.server.FileServer;

/// <summary>
/// The folder watchers of every session's file browsers, on one core
/// <see cref="FileSystemWatcherHelper"/>: a folder that several sessions look at is watched once,
/// and each change goes to every session (and receiver in it) that watches the folder, in that
/// session's share-relative form, under the FileSystemEvent* commands.
/// <para>
/// A file watcher (the file list) hears of files and folders, a directory watcher (the folder
/// tree) of folders only. Folders holding the server's own data are never reported.
/// </para>
/// </summary>
public static class ServerFileSystemWatcher
{
    private sealed class Subscription
    {
        public required ServerSessionObject Session { get; init; }
        public required string ShareId { get; init; }
        /// <summary>The share's root, full and without a trailing separator.</summary>
        public required string ShareRoot { get; init; }
        /// <summary>The watched folder as the client names it, share-relative.</summary>
        public required string Leaf { get; init; }
        /// <summary>The watched folder on this machine.</summary>
        public required string Folder { get; init; }
        public uint? RoundtripId { get; init; }
        public bool IsFileWatcher { get; init; }
    }

    private static readonly object Lock = new();
    private static readonly List<Subscription> Subscriptions = new();
    /// <summary>Sessions whose Closed event already takes their watchers away.</summary>
    private static readonly HashSet<string> HookedSessions = new();
    private static readonly FileSystemWatcherHelper Watcher = CreateWatcher();

    private static FileSystemWatcherHelper CreateWatcher()
    {
        var watcher = new FileSystemWatcherHelper();
        watcher.DirectoriesCreated += l => Report(Commands.FileSystemEventDirectoriesCreated, true, l.Select(o => (o.FullPath, o.Name, (string?)null, (string?)null)));
        watcher.FilesCreated += l => Report(Commands.FileSystemEventFilesCreated, false, l.Select(o => (o.FullPath, o.Name, (string?)null, (string?)null)));
        watcher.DirectoriesChanged += l => Report(Commands.FileSystemEventDirectoriesChanged, true, l.Select(o => (o.FullPath, o.Name, (string?)null, (string?)null)));
        watcher.FilesChanged += l => Report(Commands.FileSystemEventFilesChanged, false, l.Select(o => (o.FullPath, o.Name, (string?)null, (string?)null)));
        watcher.DirectoriesDeleted += l => Report(Commands.FileSystemEventDirectoriesDeleted, true, l.Select(o => (o.FullPath, o.Name, (string?)null, (string?)null)));
        watcher.FilesDeleted += l => Report(Commands.FileSystemEventFilesDeleted, false, l.Select(o => (o.FullPath, o.Name, (string?)null, (string?)null)));
        watcher.DirectoriesRenamed += l => Report(Commands.FileSystemEventDirectoriesRenamed, true, l.Select(o => (o.FullPath, o.Name, (string?)o.OldFullPath, o.OldName)));
        watcher.FilesRenamed += l => Report(Commands.FileSystemEventFilesRenamed, false, l.Select(o => (o.FullPath, o.Name, (string?)o.OldFullPath, o.OldName)));
        return watcher;
    }

    /// <summary>Starts telling the session about changes in a folder of one of its shares.</summary>
    /// <param name="leaf">The folder, share-relative and already checked against the share.</param>
    /// <param name="roundtripId">The client's receiver the changes are sent to.</param>
    /// <param name="initialWatcher">The client asked for this folder itself; only then is a refusal worth a reply.</param>
    /// <returns>Why the folder cannot be watched, or null when it is.</returns>
    public static string? AddWatcherToSession(string leaf, string shareRoot, string shareId, ServerSessionObject session,
                                              uint? roundtripId, bool isFileWatcher, bool initialWatcher)
    {
        string? root = FullRoot(shareRoot);
        if (root is null || !ShareBoundary.TryResolve(shareRoot, leaf, out string? folder) || !Directory.Exists(folder))
        {
            return initialWatcher ? "There is no such folder to watch" : null;
        }

        folder = Path.TrimEndingDirectorySeparator(folder);
        bool hook;

        lock (Lock)
        {
            if (session.IsClosed) return null;

            // Asking twice for the same folder, kind and receiver changes nothing.
            if (Subscriptions.Any(s => s.Session == session && s.IsFileWatcher == isFileWatcher
                                       && s.RoundtripId == roundtripId && s.ShareId == shareId
                                       && s.Folder.Equals(folder, WirePath.Comparison)))
            {
                return null;
            }

            // The folder's subfolders are always reported; its files only to file watchers, which
            // the helper widens to once one asks.
            if (!Watcher.AddPathWatcher(folder, watchFiles: isFileWatcher, watchDirectories: true))
            {
                return initialWatcher
                    ? $"The server cannot watch this folder (it watches at most {Watcher.MaxWatchedPaths} folders at once)"
                    : null;
            }

            Subscriptions.Add(new Subscription
            {
                Session = session,
                ShareId = shareId,
                ShareRoot = root,
                Leaf = leaf,
                Folder = folder,
                RoundtripId = roundtripId,
                IsFileWatcher = isFileWatcher
            });

            hook = HookedSessions.Add(session.SessionId);
        }

        if (hook)
        {
            session.Closed += closed => SessionClosed(closed.SessionId);

            // The session may have closed before the handler was attached.
            if (session.IsClosed) SessionClosed(session.SessionId);
        }

        return null;
    }

    /// <summary>Stops telling the session about a folder; the folder stays watched while anyone else watches it.</summary>
    /// <param name="roundtripId">The receiver that watched it; null takes the folder away from every receiver of the session.</param>
    /// <param name="infoToOtherSessions">Other sessions' watchers on the same folder are their own
    /// subscriptions, which this removal never touches, so there is nothing to tell them either way.</param>
    public static void RemoveWatcherFromSession(string sessionId, string leaf, string shareRoot, bool isFileWatcher,
                                                bool infoToOtherSessions, uint? roundtripId, string shareId)
    {
        if (!ShareBoundary.TryResolve(shareRoot, leaf, out string? folder))
        {
            return;
        }

        folder = Path.TrimEndingDirectorySeparator(folder);

        lock (Lock)
        {
            Subscriptions.RemoveAll(s => s.Session.SessionId == sessionId && s.IsFileWatcher == isFileWatcher
                                         && s.ShareId == shareId && s.Folder.Equals(folder, WirePath.Comparison)
                                         && (roundtripId is null || s.RoundtripId == roundtripId));
            Release(folder);
        }
    }

    private static void SessionClosed(string sessionId)
    {
        lock (Lock)
        {
            var gone = Subscriptions.Where(s => s.Session.SessionId == sessionId).ToList();
            Subscriptions.RemoveAll(s => s.Session.SessionId == sessionId);
            HookedSessions.Remove(sessionId);

            foreach (string folder in gone.Select(s => s.Folder).Distinct())
            {
                Release(folder);
            }
        }
    }

    /// <summary>Drops the watcher of a folder nobody watches any more. Called under the lock.</summary>
    private static void Release(string folder)
    {
        if (!Subscriptions.Any(s => s.Folder.Equals(folder, WirePath.Comparison)))
        {
            Watcher.RemoveWatcher(folder, false);
        }
    }

    /// <summary>Sends a batch of changes to every subscription watching the folder they happened in.</summary>
    private static void Report(Commands command, bool directory,
                               IEnumerable<(string FullPath, string Name, string? OldFullPath, string? OldName)> changes)
    {
        var batches = new Dictionary<Subscription, List<object>>();

        foreach (var change in changes)
        {
            string? folder = Path.GetDirectoryName(change.FullPath);
            if (folder is null) continue;

            List<Subscription> watching;
            lock (Lock)
            {
                watching = Subscriptions.Where(s => (directory || s.IsFileWatcher)
                                                    && s.Folder.Equals(folder, WirePath.Comparison)).ToList();
            }

            foreach (var sub in watching)
            {
                // The server's own data is never shown, so its changes are not either.
                if (ShareRootPolicy.IsFenced(sub.ShareRoot, change.FullPath)) continue;

                object? item = Describe(command, directory, sub, change);
                if (item is null) continue;

                if (!batches.TryGetValue(sub, out var list)) batches[sub] = list = new List<object>();
                list.Add(item);
            }
        }

        foreach (var (sub, items) in batches)
        {
            if (sub.Session.IsClosed) continue;

            try
            {
                byte[] data = command switch
                {
                    Commands.FileSystemEventDirectoriesDeleted or Commands.FileSystemEventFilesDeleted
                        => Wire.Encode(items.Cast<DeletedFolderItem>().ToList()),
                    Commands.FileSystemEventDirectoriesRenamed or Commands.FileSystemEventFilesRenamed
                        => Wire.Encode(items.Cast<RenamedFolderItem>().ToList()),
                    _ => Wire.Encode(items.Cast<ChangedFolderItem>().ToList())
                };

                sub.Session.Channel(Services.FileServer).Send(data, (uint)command, sub.RoundtripId);
            }
            catch (Exception ex)
            {
                // A session going away while its batch is sent must not stop the others'.
                TransferLog.Error("watcher", 0, "report " + command, ex);
            }
        }
    }

    /// <summary>One change as the subscription's client sees it: paths relative to its share.</summary>
    private static object? Describe(Commands command, bool directory, Subscription sub,
                                    (string FullPath, string Name, string? OldFullPath, string? OldName) change)
    {
        string fullPath = Relative(sub, change.FullPath);

        switch (command)
        {
            case Commands.FileSystemEventDirectoriesDeleted:
            case Commands.FileSystemEventFilesDeleted:
                return new DeletedFolderItem { ShareId = sub.ShareId, Path = sub.Leaf, FullPath = fullPath, Name = change.Name };

            case Commands.FileSystemEventDirectoriesRenamed:
            case Commands.FileSystemEventFilesRenamed:
                var renamed = new RenamedFolderItem
                {
                    ShareId = sub.ShareId,
                    Path = sub.Leaf,
                    FullPath = fullPath,
                    Name = change.Name,
                    OldFullPath = change.OldFullPath is null ? null : Relative(sub, change.OldFullPath),
                    OldName = change.OldName
                };
                if (directory) renamed.Directory = DirectoryOf(sub, change.FullPath);
                else renamed.File = new RemoteFileInfo(new FileInfo(change.FullPath), sub.ShareRoot);
                return renamed;

            default:
                var changed = new ChangedFolderItem { ShareId = sub.ShareId, Path = sub.Leaf, FullPath = fullPath, Name = change.Name };
                if (directory) changed.Directory = DirectoryOf(sub, change.FullPath);
                else changed.File = new RemoteFileInfo(new FileInfo(change.FullPath), sub.ShareRoot);
                return changed;
        }
    }

    private static RemoteDirectoryInfo? DirectoryOf(Subscription sub, string fullPath)
    {
        try
        {
            return new RemoteDirectoryInfo(new DirectoryInfo(fullPath), sub.ShareRoot, sub.ShareId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Gone again before it could be described: the name is all the client gets.
            return null;
        }
    }

    /// <summary>A path of this machine as the share's client names it: "\" and the part below the root.</summary>
    private static string Relative(Subscription sub, string fullPath)
    {
        string relative = Path.GetRelativePath(sub.ShareRoot, fullPath);
        return relative == "." ? @"\" : @"\" + WirePath.ToWire(relative).TrimStart('\\');
    }

    /// <summary>The share's root as the watcher compares it: full, without a trailing separator.</summary>
    private static string? FullRoot(string shareRoot)
    {
        try
        {
            string root = shareRoot.TrimEnd('\\');
            if (!Path.IsPathFullyQualified(root)) return null;
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
