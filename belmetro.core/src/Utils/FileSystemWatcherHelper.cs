namespace belmetro.core.Utils
{
    /// <summary>Watches paths non-recursively and reports significant events</summary>
    public class FileSystemWatcherHelper
    {
        /// <summary>Translates an incoming path before it is watched; identity by default</summary>
        public Func<string, string> OpenPath { get; set; } = (string path) => path;

        /// <summary>Translates a path before reporting it to the owner; identity by default</summary>
        public Func<string, string> ReportPath { get; set; } = (string path) => path;

        /// <summary>Event types.</summary>
        public enum EventTypes
        {
            Rename,
            Create,
            Delete,
            Change
        }

        /// <summary>How many roots may be watched at once.</summary>
        public int MaxWatchedPaths { get; set; } = PlatformWatcherLimit();

        /// <summary>The number of roots the platform can watch at once: half the inotify instance
        /// limit on Linux (between 8 and 1000, 64 when it can't be read), 1000 elsewhere</summary>
        /// <returns>The maximum number of watched roots.</returns>
        public static int PlatformWatcherLimit()
        {
            // Every platform but Linux gets a fixed budget of 1000 watched roots.
            if (!OperatingSystem.IsLinux())
            {
                return 1000;
            }

            try
            {
                // Worked example: max_user_instances of 128 gives 64 roots; 10 gives 5, raised to
                // 8; 5000 gives 2500, capped at 1000.
                int instances = int.Parse(File.ReadAllText("/proc/sys/fs/inotify/max_user_instances").Trim());
                return Math.Clamp(instances / 2, 8, 1000);
            }
            catch (Exception)
            {
                // A missing, unreadable or non-numeric limit file falls back to 64 roots.
                return 64;
            }
        }

        #region Watcher methods

        /// <summary>Adds a watcher on the specified path</summary>
        /// <param name="path">The path to watch for changes.</param>
        /// <param name="watchFiles">Whether to watch for changes to files.</param>
        /// <param name="watchDirectories">Whether to watch for changes to directories.</param>
        /// <returns>True if operation was successful, false otherwise.</returns>
        /// <remarks>
        /// This sets up a watcher to monitor changes to files and/or directories non-recursively in the given path.
        /// For each subfolder a dedicated watcher should be added, this allows the individual watchers to respons to any changes to the folder.
        /// For example, if you have on folder which has 2 subfolder (subfolder1, subfolder2).
        /// If files are added or modified in "subfolder1" and you're only monitoring "folder",
        /// the raw Windows events will only flag "subfolder1" as modified and not the changes that it contains.
        ///
        /// By adding 2 separate watchers (one for each subfolder) this issue is mitigated.
        /// <see cref="RemoveWatcher(string, bool)"/>.
        /// </remarks>
        public bool AddPathWatcher(string path, bool watchFiles, bool watchDirectories)
        {
            // The dictionary is keyed by the translated path, so RemoveWatcher must translate
            // through the same OpenPath to find the entry.
            path = OpenPath(path);   // translate an incoming path into the local view

            lock (_watcherListLock)
            {
                // Already watched: just widen what it watches
                if (FsWatchers.TryGetValue(path, out Watchers? existing))
                {
                    // Flags are only ever ORed in, so a later call can widen what a root reports
                    // but never narrow it.
                    existing.WatchFiles |= watchFiles;
                    existing.WatchDirectories |= watchDirectories;
                    return true;
                }

                // Beyond the OS watch budget we would never get an explicit result; refuse up front instead
                if (FsWatchers.Count >= MaxWatchedPaths)
                {
                    return false;
                }

                FileSystemWatcher newFsWatcher;
                try
                {
                    // The constructor throws for an empty or nonexistent path; that is caught
                    // below and nothing is added to the dictionary.
                    newFsWatcher = new FileSystemWatcher(path, "*.*")
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.FileName
                                       | NotifyFilters.DirectoryName
                                       | NotifyFilters.Size
                                       | NotifyFilters.LastWrite
                                       | NotifyFilters.CreationTime
                    };
                }
                catch (Exception e) when (e is ArgumentException or IOException)
                {
                    return false;
                }

                // The watcher is not running yet, so no handler can see this object before its
                // subdirectory set is filled.
                Watchers watchers = new()
                {
                    Watcher = newFsWatcher,
                    Path = path,
                    WatchFiles = watchFiles,
                    WatchDirectories = watchDirectories,
                };
                // The subdirectory set must be filled before events flow, because Deleted and
                // Changed rely on it to classify items that may no longer exist on disk.
                LoadSubdirectories(watchers);

                // Each handler captures its own Watchers object, so events from one root only ever
                // touch that root's flags and subdirectory set.
                FileSystemEventHandler createdHandler = (_, e) => Created(watchers, e);
                FileSystemEventHandler changedHandler = (_, e) => Changed(watchers, e);
                FileSystemEventHandler deletedHandler = (_, e) => Deleted(watchers, e);
                RenamedEventHandler renamedHandler = (_, e) => Renamed(watchers, e);
                // After a watcher error, events may have been lost, so the subdirectory set is
                // rebuilt from disk instead of being trusted.
                ErrorEventHandler errorHandler = (_, _) => LoadSubdirectories(watchers);

                newFsWatcher.Created += createdHandler;
                newFsWatcher.Changed += changedHandler;
                newFsWatcher.Deleted += deletedHandler;
                newFsWatcher.Renamed += renamedHandler;
                newFsWatcher.Error += errorHandler;

                try
                {
                    // Starting the watcher can fail, for example on permissions or the OS watch
                    // limit; the watcher is then disposed and never registered, so the dictionary
                    // only holds watchers that started.
                    newFsWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    newFsWatcher.Dispose();
                    return false;
                }

                // Registered last, after every step that can fail has passed.
                FsWatchers.Add(path, watchers);
                return true;
            }
        }

        /// <summary>Loads the current subdirectories into the watchers</summary>
        /// <param name="watchers">The watchers object.</param>
        private static void LoadSubdirectories(Watchers watchers)
        {
            List<string> dirs = [];
            try
            {
                // Only leaf names are kept, because the event handlers compare by event name, not
                // by full path.
                foreach (string dirPath in Directory.EnumerateDirectories(watchers.Path))
                {
                    dirs.Add(Path.GetFileName(dirPath));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The folder vanished or is unreadable; reload on the next Error event
            }

            // The list is built outside the lock and swapped in under it, so handlers on other
            // threads never see a half-filled set.
            lock (watchers.Subdirectories)
            {
                watchers.Subdirectories.Clear();
                watchers.Subdirectories.UnionWith(dirs);
            }
        }

        /// <summary>Returns a list of the paths that are currently being watched.</summary>
        /// <returns>A list of file paths.</returns>
        public List<string> GetCurrentWatcherPaths()
        {
            lock (_watcherListLock)
            {
                // Returns a copy so the caller can enumerate it without holding the lock.
                return FsWatchers.Keys.ToList();
            }
        }

        /// <summary>Removes a path watcher.</summary>
        /// <param name="path">The path to remove.</param>
        /// <param name="removeSubFolderWatchers">Whether to remove subfolder watchers.</param>
        public void RemoveWatcher(string path, bool removeSubFolderWatchers)
        {
            path = OpenPath(path); // translate an incoming path into the local view

            if (removeSubFolderWatchers)
            {
                List<string> paths;
                lock (_watcherListLock)
                {
                    // Snapshot the keys first, because the recursive calls below remove entries
                    // from the dictionary.
                    paths = FsWatchers.Keys.ToList();
                }
                foreach (string otherPath in paths)
                {
                    // Only strictly longer keys that lie under the path are removed here; the
                    // path's own entry is removed below.
                    if (otherPath.Length > path.Length && otherPath.StartsWith(path, StringComparison.Ordinal)
                        && (Path.EndsInDirectorySeparator(path)
                            || otherPath[path.Length] == Path.DirectorySeparatorChar
                            || otherPath[path.Length] == Path.AltDirectorySeparatorChar))
                    {
                        // Removed by key directly, because the keys are already translated.
                        lock (_watcherListLock)
                        {
                            if (FsWatchers.Remove(otherPath, out Watchers? other))
                            {
                                other.Watcher.EnableRaisingEvents = false;
                                other.Watcher.Dispose();
                            }
                        }
                    }
                }
            }

            lock (_watcherListLock)
            {
                if (FsWatchers.Remove(path, out Watchers? watchers))
                {
                    // Events are stopped before disposal, so no handler fires on a disposed
                    // watcher.
                    watchers.Watcher.EnableRaisingEvents = false;
                    watchers.Watcher.Dispose();
                }
            }
        }

        #endregion Watcher methods

        /// <summary>The roots being watched: one FileSystemWatcher each (non-recursive).</summary>
        private readonly Dictionary<string, Watchers> FsWatchers = new();

        /// <summary>
        /// Guards FsWatchers and the WatchFiles and WatchDirectories flags set in AddPathWatcher.
        /// </summary>
        private readonly object _watcherListLock = new();

        #region Processing

        /// <summary>Subdirectory names are compared case-insensitively on Windows and macOS,
        /// and ordinally elsewhere</summary>
        private static readonly StringComparer NameComparer =
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal;

        /// <summary>One watched root and the set of subdirectory names currently in it</summary>
        private sealed class Watchers
        {
            public required FileSystemWatcher Watcher { get; init; }
            public required string Path { get; init; }

            /// <summary>Whether the consumer wants events for files.</summary>
            public bool WatchFiles { get; set; }

            /// <summary>Whether the consumer wants events for directories.</summary>
            public bool WatchDirectories { get; set; }

            /// <summary>The subdirectories currently in this path</summary>
            public HashSet<string> Subdirectories { get; } = new(NameComparer);
        }
        #endregion Processing

        #region Event Queue

        /// <summary>
        /// Where the events need to be converted to something the consumer can use.
        /// </summary>
        /// <param name="watchers">The watchers object.</param>
        /// <param name="isFile">Whether it is a file to be watched.</param>
        /// <param name="data">The event data.</param>
        private void Queue(Watchers watchers, bool isFile, FileSystemEventData data)
        {
            // The consumer may not want this kind of event
            if (isFile ? !watchers.WatchFiles : !watchers.WatchDirectories)
            {
                // Filtered events are never queued, so they never wake the processing thread.
                return;
            }

            data.IsFile = isFile;

            lock (_eventLock)
            {
                _eventList.Add(data);
            }

            // Every queued event makes sure a processing thread is running; one started after the
            // idle timeout picks up this event.
            StartProcessingEvents();
        }

        /// <summary>
        /// A path's name as the watchers compare them: the raw event name when there is one,
        /// else the last element of the path
        /// </summary>
        private static string NameOf(FileSystemEventArgs e) => e.Name ?? Path.GetFileName(e.FullPath);

        /// <summary>
        /// Records a newly created subfolder in the watchers subfolders list and queues the creation event.
        /// </summary>
        /// <param name="watchers">The watchers object.</param>
        /// <param name="e">The event data.</param>
        private void Created(Watchers watchers, FileSystemEventArgs e)
        {
            // Checked on disk at event time; an item already gone by then is reported as a file.
            bool isDirectory = Directory.Exists(e.FullPath);
            if (isDirectory)
            {
                lock (watchers.Subdirectories)
                {
                    watchers.Subdirectories.Add(NameOf(e));
                }
            }
            Queue(watchers, !isDirectory,
                new FileSystemEventData
                {
                    EventType = EventTypes.Create,
                    FullPath = e.FullPath,
                    Name = NameOf(e),
                    Timestamp = DateTime.Now
                });
        }


        /// <summary>
        /// Checks whether the changed item is a subfolder or a file and queues the change event.
        /// </summary>
        /// <param name="watchers">The watchers object.</param>
        /// <param name="e">The event data.</param>
        private void Changed(Watchers watchers, FileSystemEventArgs e)
        {
            bool isDirectory;
            lock (watchers.Subdirectories)
            {
                // A directory that is already known is recognised by name even if it has just been
                // removed; a directory not yet in the set falls back to a disk check.
                isDirectory = watchers.Subdirectories.Contains(NameOf(e));
            }
            isDirectory = isDirectory || Directory.Exists(e.FullPath);
            Queue(watchers, !isDirectory,
                new FileSystemEventData
                {
                    EventType = EventTypes.Change,
                    FullPath = e.FullPath,
                    Name = NameOf(e),
                    Timestamp = DateTime.Now
                });
        }

        /// <summary>
        /// Remove the item from the watchers subfolders list, if it exists.
        /// </summary>
        /// <param name="watchers">The watchers object.</param>
        /// <param name="e">The event data.</param>
        private void Deleted(Watchers watchers, FileSystemEventArgs e)
        {
            bool isDirectory;
            lock (watchers.Subdirectories)
            {
                // A deleted item cannot be checked on disk, so membership in the set is the only
                // evidence; a directory missing from the set is reported as a file.
                isDirectory = watchers.Subdirectories.Remove(NameOf(e));
            }
            Queue(watchers, !isDirectory,
                new FileSystemEventData
                {
                    EventType = EventTypes.Delete,
                    FullPath = e.FullPath,
                    Name = NameOf(e),
                    Timestamp = DateTime.Now
                });
        }

        /// <summary>
        /// Remove the old item from the watchers subfolders list if it exists, and add the new item to the subfolder list if the new item is a directory.
        /// </summary>
        /// <param name="watchers">The watchers object.</param>
        /// <param name="e">The event data.</param>
        private void Renamed(Watchers watchers, RenamedEventArgs e)
        {
            bool isDirectory;
            lock (watchers.Subdirectories)
            {
                // A directory either had its old name in the set or exists under the new path; in
                // both cases the new name replaces the old one in the set.
                isDirectory = (e.OldName != null && watchers.Subdirectories.Remove(e.OldName))
                              || Directory.Exists(e.FullPath);
                if (isDirectory)
                {
                    watchers.Subdirectories.Add(NameOf(e));
                }
            }
            Queue(watchers, !isDirectory,
                new FileSystemEventData
                {
                    EventType = EventTypes.Rename,
                    FullPath = e.FullPath,
                    Name = NameOf(e),
                    OldFullPath = e.OldFullPath,
                    OldName = e.OldName,
                    Timestamp = DateTime.Now
                });
        }

        /// <summary>Watched events are stored in this list and grouped by type, then exposed via events when processed.</summary>
        private readonly List<FileSystemEventData> _eventList = [];
        private readonly object _eventLock = new();
        private readonly object _processLock = new();

        private bool _isProcessing;

        /// <summary>Starts the processing task if it isn't already running.</summary>
        private void StartProcessingEvents()
        {
            lock (_processLock)
            {
                if (!_isProcessing)
                {
                    // Set under the lock before the thread starts, so concurrent Queue calls start
                    // at most one processing thread.
                    _isProcessing = true;

                    Thread thread = new(ProcessEvents)
                    {
                        IsBackground = true
                    };
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Processes events in the event list.
        /// </summary>
        private void ProcessEvents()
        {
            int sleepCount = 0;
            List<FileSystemEventData> processingList = [];

            // Runs until the idle timeout clears the flag and the current batch is drained.
            while (_isProcessing || processingList.Count > 0)
            {
                if (_eventList.Count > 0 || processingList.Count > 0)
                {
                    if (processingList.Count == 0)
                    {
                        lock (_eventLock)
                        {
                            // Takes everything queued so far in one swap, so handlers keep
                            // appending to the shared list while this batch is processed.
                            processingList = [.. _eventList];
                            _eventList.Clear();
                        }
                    }

                    // A batch is grouped by the type of its first event. The run of Creates and
                    // Changes that follows is scanned: Creates are removed and reported, and
                    // Changes stay in place for a later pass. Example: [Create a, Change a, Create
                    // b, Delete c] reports a and b and leaves [Change a, Delete c].
                    if (processingList[0].EventType == EventTypes.Create)
                    {
                        List<FileSystemEventData>? createdDirectories = null;
                        List<FileSystemEventData>? createdFiles = null;

                        int j = 0;
                        while (processingList.Count - j > 0
                               && (processingList[j].EventType == EventTypes.Create
                                   || processingList[j].EventType == EventTypes.Change))
                        {
                            if (processingList[j].EventType == EventTypes.Create)
                            {
                                if (processingList[j].IsDirectory)
                                {
                                    createdDirectories ??= [];
                                    createdDirectories.Add(processingList[j]);
                                }
                                else
                                {
                                    createdFiles ??= [];
                                    createdFiles.Add(processingList[j]);
                                }

                                // j is not advanced because RemoveAt shifts the next item into
                                // slot j.
                                processingList.RemoveAt(j);
                            }
                            else
                            {
                                j++;
                            }
                        }

                        if (createdDirectories != null)
                        {
                            // Directories are reported before files in each group; the same order
                            // holds for the Delete and Rename groups.
                            OnDirectoriesCreated(createdDirectories);
                        }
                        if (createdFiles != null)
                        {
                            OnFilesCreated(createdFiles);
                        }
                    }
                    else if (processingList[0].EventType == EventTypes.Delete)
                    {
                        List<FileSystemEventData>? directories = null;
                        List<FileSystemEventData>? files = null;

                        int j = 0;
                        while (processingList.Count - j > 0
                               && (processingList[j].EventType == EventTypes.Delete
                                   || processingList[j].EventType == EventTypes.Change))
                        {
                            if (processingList[j].EventType == EventTypes.Delete)
                            {
                                if (processingList[j].IsDirectory)
                                {
                                    directories ??= [];
                                    directories.Add(processingList[j]);
                                }
                                else
                                {
                                    files ??= [];
                                    files.Add(processingList[j]);
                                }

                                processingList.RemoveAt(j);
                            }
                            else
                            {
                                j++;
                            }
                        }


                        if (directories != null)
                        {
                            OnDirectoriesDeleted(directories);
                        }
                        if (files != null)
                        {
                            OnFilesDeleted(files);
                        }
                    }
                    else if (processingList[0].EventType == EventTypes.Rename)
                    {
                        List<FileSystemEventData>? renamedDirectories = null;
                        List<FileSystemEventData>? renamedFiles = null;

                        int j = 0;
                        while (processingList.Count - j > 0
                               && (processingList[j].EventType == EventTypes.Rename
                                   || processingList[j].EventType == EventTypes.Change))
                        {
                            if (processingList[j].EventType == EventTypes.Rename)
                            {
                                if (processingList[j].IsDirectory)
                                {
                                    renamedDirectories ??= [];
                                    renamedDirectories.Add(processingList[j]);
                                }
                                else
                                {
                                    renamedFiles ??= [];
                                    renamedFiles.Add(processingList[j]);
                                }

                                processingList.RemoveAt(j);
                            }
                            else
                            {
                                j++;
                            }
                        }

                        if (renamedDirectories != null)
                        {
                            OnDirectoriesRenamed(renamedDirectories);
                        }
                        if (renamedFiles != null)
                        {
                            OnFilesRenamed(renamedFiles);
                        }
                    }
                    else if (processingList[0].EventType == EventTypes.Change)
                    {
                        int j = 0;
                        // Adjacent entries with the same type, path and kind are merged.
                        // Multiplier starts at 0, so three consecutive changes to one file become
                        // a single entry with Multiplier 2.
                        while (processingList.Count - 1 > j)
                        {
                            if (processingList[j].EventType == processingList[j + 1].EventType
                                && processingList[j].FullPath == processingList[j + 1].FullPath
                                && processingList[j].IsDirectory == processingList[j + 1].IsDirectory)
                            {
                                processingList[j].Multiplier++;
                                processingList.RemoveAt(j + 1);
                            }
                            else
                            {
                                j++;
                            }
                        }

                        List<FileSystemEventData>? changedDirectories = null;
                        List<FileSystemEventData>? changedFiles = null;

                        while (processingList.Count > 0
                               && processingList[0].EventType == EventTypes.Change)
                        {
                            if (processingList[0].IsDirectory)
                            {
                                // A change to an item that no longer exists at processing time is
                                // dropped rather than reported.
                                if (Directory.Exists(processingList[0].FullPath))
                                {
                                    changedDirectories ??= [];
                                    changedDirectories.Add(processingList[0]);
                                }
                            }
                            else
                            {
                                if (File.Exists(processingList[0].FullPath))
                                {
                                    changedFiles ??= [];
                                    changedFiles.Add(processingList[0]);
                                }
                            }

                            processingList.RemoveAt(0);
                        }

                        if (changedDirectories != null)
                        {
                            OnDirectoriesChanged(changedDirectories);
                        }
                        if (changedFiles != null)
                        {
                            OnFilesChanged(changedFiles);
                        }
                    }

                    // Pausing 100 ms between groups lets more events build up before the next
                    // grouping pass.
                    Task.Delay(100).Wait();
                }
                else
                {
                    sleepCount++;
                    // 50 idle ticks of 100 ms, about 5 seconds, clear the flag so the thread ends;
                    // the next Queue call starts a new one.
                    Task.Delay(100).Wait();
                    if (sleepCount == 50)
                    {
                        lock (_processLock)
                        {
                            lock (_eventLock)
                            {
                                if (_eventList.Count > 0)
                                {
                                    sleepCount = 0;
                                    continue;
                                }
                            }
                            _isProcessing = false;
                            return;
                        }
                    }
                }
            }
        }
        #endregion Event Queue

        #region Event types
        public class CreatedFileSystemObject
        {
            /// <summary>
            /// The full path of the file the event was raised for.
            /// </summary>
            public required string FullPath { get; set; }

            /// <summary>
            /// The name of the file the event was raised for.
            /// </summary>
            public required string Name { get; set; }

            /// <summary>
            /// The timestamp for when the creation event occurred.
            /// </summary>
            public DateTime TimeStamp { get; set; }
        }
        /// <summary>
        /// File system changed event.
        /// </summary>
        public class ChangeFileSystemObject
        {
            /// <summary>
            /// The change multiplier.
            /// </summary>
            public int Multiplier { get; set; }

            /// <summary>
            /// The full path of the file the event was raised for.
            /// </summary>
            public required string FullPath { get; set; }

            /// <summary>
            /// The name of the file the event was raised for.
            /// </summary>
            public required string Name { get; set; }

            /// <summary>
            /// The timestamp for when the change event occurred.
            /// </summary>
            public DateTime TimeStamp { get; set; }
        }
        public class RenameObject
        {
            /// <summary>
            /// The old full path of the file prior to renaming.
            /// </summary>
            public required string OldFullPath { get; set; }

            /// <summary>
            /// The old name (if any) of the file prior to renaming.
            /// </summary>
            public string? OldName { get; set; }

            /// <summary>
            /// The new full file path that was renamed to.
            /// </summary>
            public required string FullPath { get; set; }

            /// <summary>
            /// The new name that was renamed to.
            /// </summary>
            public required string Name { get; set; }

            /// <summary>
            /// The timestamp for when the rename event occurred.
            /// </summary>
            public DateTime TimeStamp { get; set; }
        }
        public class DeletedObject
        {
            /// <summary>
            /// The full path of the file the event was raised for.
            /// </summary>
            public required string FullPath { get; set; }

            /// <summary>
            /// The name of the file the event was raised for.
            /// </summary>
            public required string Name { get; set; }

            /// <summary>
            /// The timestamp for when the deletion event occurred.
            /// </summary>
            public DateTime TimeStamp { get; set; }
        }

        /// <summary>
        /// A class for the event data.
        /// </summary>
        private class FileSystemEventData
        {
            public DateTime Timestamp { get; set; }
            public FileSystemWatcherHelper.EventTypes EventType { get; set; }
            public required string FullPath { get; set; }
            public required string Name { get; set; }
            public string? OldFullPath { get; set; }
            public string? OldName { get; set; }
            public int Multiplier { get; set; }

            public bool IsFile { get; set; }
            /// <summary>
            /// Stored as a single flag, so IsDirectory is always the inverse of IsFile.
            /// </summary>
            public bool IsDirectory { get => !IsFile; set => IsFile = !value; }
        }

        #endregion

        #region Events

        #region File watcher events

        public delegate void DirectoryCreatedDelegate(List<CreatedFileSystemObject> directoriesCreated);
        public event DirectoryCreatedDelegate? DirectoriesCreated;

        public delegate void FilesCreatedDelegate(List<CreatedFileSystemObject> filesCreated);
        public event FilesCreatedDelegate? FilesCreated;

        public delegate void DirectoriesChangedDelegate(List<ChangeFileSystemObject> directoriesChanged);
        public event DirectoriesChangedDelegate? DirectoriesChanged;

        public delegate void FilesChangedDelegate(List<ChangeFileSystemObject> filesChanged);
        public event FilesChangedDelegate? FilesChanged;

        public delegate void DirectoriesRenamedDelegate(List<RenameObject> renamedDirectories);
        public event DirectoriesRenamedDelegate? DirectoriesRenamed;

        public delegate void FilesRenamedDelegate(List<RenameObject> renamedFiles);
        public event FilesRenamedDelegate? FilesRenamed;

        public delegate void DirectoriesDeletedDelegate(List<DeletedObject> deletedDirectories);
        public event DirectoriesDeletedDelegate? DirectoriesDeleted;

        public delegate void FilesDeletedDelegate(List<DeletedObject> deletedFiles);
        public event FilesDeletedDelegate? FilesDeleted;
        #endregion

        #region Invokation of actions are done here.

        /// <summary>Fires the <see cref="FilesCreated"/> event, if there are any listeners.</summary>
        /// <param name="files">List of newly created files.</param>
        private void OnFilesCreated(List<FileSystemEventData> files)
        {
            // Paths are passed through ReportPath here, at delivery time, not when the event is
            // queued.
            List<CreatedFileSystemObject> created = [];
            foreach (FileSystemEventData e in files)
            {
                created.Add(new CreatedFileSystemObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    TimeStamp = e.Timestamp
                });
            }

            try { FilesCreated?.Invoke(created); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="DirectoriesCreated"/> event, if there are any listeners.</summary>
        /// <param name="directories">List of newly created directories.</param>
        private void OnDirectoriesCreated(List<FileSystemEventData> directories)
        {
            List<CreatedFileSystemObject> created = [];
            foreach (FileSystemEventData e in directories)
            {
                created.Add(new CreatedFileSystemObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    TimeStamp = e.Timestamp
                });
            }

            try { DirectoriesCreated?.Invoke(created); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="FilesChanged"/> event, if there are any listeners.</summary>
        /// <param name="changedFiles">List of changed files.</param>
        private void OnFilesChanged(List<FileSystemEventData> changedFiles)
        {
            List<ChangeFileSystemObject> changed = [];
            foreach (FileSystemEventData e in changedFiles)
            {
                changed.Add(new ChangeFileSystemObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    Multiplier = e.Multiplier,
                    TimeStamp = e.Timestamp
                });
            }

            try { FilesChanged?.Invoke(changed); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="DirectoriesChanged"/> event, if there are any listeners.</summary>
        /// <param name="changedDirectories">List of changed directories.</param>
        private void OnDirectoriesChanged(List<FileSystemEventData> changedDirectories)
        {
            List<ChangeFileSystemObject> changed = [];
            foreach (FileSystemEventData e in changedDirectories)
            {
                changed.Add(new ChangeFileSystemObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    Multiplier = e.Multiplier,
                    TimeStamp = e.Timestamp
                });
            }

            try { DirectoriesChanged?.Invoke(changed); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="FilesRenamed"/> event, if there are any listeners.</summary>
        /// <param name="renamedFiles">List of renamed files.</param>
        private void OnFilesRenamed(List<FileSystemEventData> renamedFiles)
        {
            List<RenameObject> renamed = [];
            foreach (FileSystemEventData e in renamedFiles)
            {
                renamed.Add(new RenameObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    OldFullPath = ReportPath.Invoke(e.OldFullPath),
                    OldName = e.OldName,
                    TimeStamp = e.Timestamp
                });
            }

            try { FilesRenamed?.Invoke(renamed); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="DirectoriesRenamed"/> event, if there are any listeners.</summary>
        /// <param name="renamedDirectories">List of renamed directories.</param>
        private void OnDirectoriesRenamed(List<FileSystemEventData> renamedDirectories)
        {
            List<RenameObject> renamed = [];
            foreach (FileSystemEventData e in renamedDirectories)
            {
                renamed.Add(new RenameObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    OldFullPath = ReportPath.Invoke(e.OldFullPath),
                    OldName = e.OldName,
                    TimeStamp = e.Timestamp
                });
            }

            try { DirectoriesRenamed?.Invoke(renamed); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="DirectoriesDeleted"/> event, if there are any listeners.</summary>
        /// <param name="deletedDirectories">List of deleted directories.</param>
        private void OnDirectoriesDeleted(List<FileSystemEventData> deletedDirectories)
        {
            List<DeletedObject> deleted = [];
            foreach (FileSystemEventData e in deletedDirectories)
            {
                deleted.Add(new DeletedObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    TimeStamp = e.Timestamp
                });
            }

            try { DirectoriesDeleted?.Invoke(deleted); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }

        /// <summary>Fires the <see cref="FilesDeleted"/> event, if there are any listeners.</summary>
        /// <param name="deletedFiles">List of deleted files.</param>
        private void OnFilesDeleted(List<FileSystemEventData> deletedFiles)
        {
            List<DeletedObject> deleted = [];
            foreach (FileSystemEventData e in deletedFiles)
            {
                deleted.Add(new DeletedObject
                {
                    FullPath = ReportPath.Invoke(e.FullPath),
                    Name = e.Name,
                    TimeStamp = e.Timestamp
                });
            }

            try { FilesDeleted?.Invoke(deleted); }
            catch
            {
                // A failing subscriber must not take the watcher callback down with it
            }
        }
        #endregion Invokation of events
        #endregion Events
    }
}
