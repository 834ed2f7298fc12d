using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using belmetro.avalonia.common.Columns;
using belmetro.avalonia.common.Dialogs;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>
///     The browser's state, its answers from the file service (channel 1) and its navigation:
///     a local view reads this machine's folders, a remote one the session's shares.
/// </summary>
public partial class FileBrowserView
{
    #region Named controls and state

    // The named controls BuildLayout makes, taken from its name scope.
    internal readonly ListBox FileList;
    internal readonly ListBox DirectoryTree;
    internal readonly TextBlock lblCount;
    private readonly CheckBox chkSelectAll;
    private readonly TextBlock lblBusy;
    private readonly TextBox tbPath;
    private readonly Button btnBack;
    private readonly Button btnForward;
    private readonly Button btnToggleTree;
    private readonly Grid PaneGrid;
    private readonly Border DisconnectedOverlay;
    private readonly TextBlock lblDisconnected;
    private readonly MenuItem menuTerminal;
    private readonly MenuItem menuLoginTerminal;
    private readonly Avalonia.Controls.Shapes.Rectangle SelectionBox;

    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

    private FileItem[] _items = [];
    private bool _isLocal;
    private bool _syncingTicks;
    private bool _selectingInTree;
    private int _tickAnchor = -1;
    private string _typed = string.Empty;
    private DateTime _lastTypedAt;

    private readonly DirectoryTreeRows _treeRows = new();
    private int _treeSyncGeneration;
    private bool _treeVisible = true;

    // One counter numbers both the expansions and the listings, so an answer's reference (or a
    // refusal's) names exactly one request.
    private int _nextExpansion;
    private readonly Dictionary<int, PendingExpansion> _pendingExpansions = new();
    private readonly Dictionary<int, PendingListing> _pendingListings = new();
    private int _wantedListing;
    private FileBrowserView? _dropDestination;
    private string? _dropFolder;

    private string _remoteSharePath = "\\";
    private IReadOnlyList<(string Id, string Name)> _shares = Array.Empty<(string, string)>();
    private (string Share, string Path, string Intent)? _returnTo;
    private RemotePath? _watched;
    private bool _refreshQueued;
    private string? _notice;
    private CancellationTokenSource? _scan;

    private readonly Stack<HistoryEntry> _back = new();
    private readonly Stack<HistoryEntry> _forward = new();
    private HistoryEntry? _current;
    private bool _historyStep;
    private string _sortKey = "Name";
    private bool _sortDescending;

    public FileBrowserView()
    {
        BuildLayout();
        INameScope names = NameScope.GetNameScope(this)!;
        FileList = names.Find<ListBox>("FileList")!;
        DirectoryTree = names.Find<ListBox>("DirectoryTree")!;
        chkSelectAll = names.Find<CheckBox>("chkSelectAll")!;
        lblCount = names.Find<TextBlock>("lblCount")!;
        lblBusy = names.Find<TextBlock>("lblBusy")!;
        tbPath = names.Find<TextBox>("tbPath")!;
        btnBack = names.Find<Button>("btnBack")!;
        btnForward = names.Find<Button>("btnForward")!;
        btnToggleTree = names.Find<Button>("btnToggleTree")!;
        PaneGrid = names.Find<Grid>("PaneGrid")!;
        DisconnectedOverlay = names.Find<Border>("DisconnectedOverlay")!;
        lblDisconnected = names.Find<TextBlock>("lblDisconnected")!;
        menuTerminal = names.Find<MenuItem>("menuTerminal")!;
        menuLoginTerminal = names.Find<MenuItem>("menuLoginTerminal")!;
        SelectionBox = names.Find<Avalonia.Controls.Shapes.Rectangle>("SelectionBox")!;

        DirectoryTree.ItemsSource = _treeRows;
        // The keys are taken on the way down, before the lists use them for their own selection.
        FileList.AddHandler(KeyDownEvent, FileList_KeyDown, RoutingStrategies.Tunnel);
        FileList.AddHandler(TextInputEvent, FileList_TextInput, RoutingStrategies.Tunnel);
        DirectoryTree.AddHandler(KeyDownEvent, DirectoryTree_KeyDown, RoutingStrategies.Tunnel);
        FileList.AddHandler(PointerPressedEvent, FileList_PointerPressed, RoutingStrategies.Tunnel);
        FileList.AddHandler(PointerReleasedEvent, FileList_PointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerPressedEvent, AbandonTreeSyncOnPointerPressed, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, AbandonTreeSyncOnKeyDown, RoutingStrategies.Tunnel);
    }

    #endregion

    #region What the window sees

    /// <summary>Where the remote browser logs the commands it sends.</summary>
    public ActivityLog? Activity { get; set; }

    /// <summary>
    ///     Set by the layout: true browses this machine (its drives, starting at the home
    ///     folder), false the session's shares once it is subscribed on the file service.
    /// </summary>
    public bool IsLocal
    {
        get => _isLocal;
        set
        {
            _isLocal = value;
            // Terminals are opened on the server, in a folder of a share.
            menuTerminal.IsVisible = menuLoginTerminal.IsVisible = !value;

            if (value)
            {
                SetTreeRoots(DirectoryNode.CreateRoots());
                _ = NavigateAsync(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            }
        }
    }

    /// <summary>The share shown (remote only).</summary>
    public string? ShareId { get; private set; }

    public string? ShareName { get; private set; }

    /// <summary>The folder whose listing is shown: a local path, or a path on the share.</summary>
    public string CurrentPath { get; private set; } = string.Empty;

    /// <summary>The folder the pane works in: for a remote one, the folder last asked for, even before it is listed.</summary>
    private string WorkingFolder => _isLocal ? CurrentPath : _remoteSharePath;

    /// <summary>Name, Type, Size and Date modified; the last column takes the rest.</summary>
    public ColumnWidths Columns { get; } = new(200, 50, 120, 125);

    /// <summary>
    ///     Where the remote browser is, by the share's name (a new session gives the shares new
    ///     ids): the folder shown, and the folder it was heading for.
    /// </summary>
    public (string Share, string Path, string Intent)? RemoteLocation =>
        _isLocal || ShareName is null ? null : (ShareName, CurrentPath, _remoteSharePath);

    /// <summary>The session's shares, as last listed.</summary>
    public IReadOnlyList<(string Id, string Name)> Shares => _shares;

    public event Action<FileBrowserView, FileItem>? EditRequested;
    public event Action<FileBrowserView, string, string, string>? TerminalRequested;
    public event Action<FileBrowserView, string, string, string>? LoginTerminalRequested;
    public event Action<TransferRequest>? FilesToTransfer;

    /// <summary>Rows of a browser were dropped here: on a folder (its path), or on the folder shown (null).</summary>
    public event Action<FileBrowserView, DraggedRows, string?>? RowsDropped;

    /// <summary>The session's shares were listed: each share's id and name.</summary>
    public event Action<IReadOnlyList<(string Id, string Name)>>? SharesListed;

    /// <summary>Greys the remote pane out with a reason while there is no session.</summary>
    public void SetConnected(bool connected, string? message = null)
    {
        DisconnectedOverlay.IsVisible = !connected;
        lblDisconnected.Text = message ?? "Not connected";
    }

    /// <summary>Goes back to a location of an earlier session once the new session's shares are listed.</summary>
    public void ReturnTo((string Share, string Path, string Intent)? location)
    {
        _returnTo = location;
    }

    /// <summary>A name joined to a folder of this browser's side: a local path, or a share path with "\" between its parts.</summary>
    public string Combine(string folder, string name)
    {
        return _isLocal ? Path.Combine(folder, name) : folder.TrimEnd(ShareSeparator) + ShareSeparator + name;
    }

    /// <summary>The share path of the folder holding <paramref name="path" />: "\a" for "\a\b", "\" for "\a", null for the share's root.</summary>
    public static string? RemoteParentOf(string? path)
    {
        string trimmed = (path ?? string.Empty).TrimEnd(ShareSeparator);

        if (trimmed.Length == 0)
        {
            return null;
        }

        int cut = trimmed.LastIndexOf(ShareSeparator);
        return cut <= 0 ? ShareSeparator.ToString() : trimmed[..cut];
    }

    #endregion

    #region File service answers

    public uint RoundtripId { get; set; }

    public IMessageSender Communicator { get; set; }

    /// <summary>Subscribed on a new session's file service: asks for its shares.</summary>
    public void Initialize()
    {
        // The server forgot the last session's folder watcher.
        _watched = null;
        Send(Commands.GetDriveList, Array.Empty<byte>());
    }

    /// <summary>Answers come on the connection's thread; each is decoded there and taken on the UI thread.</summary>
    public void ReceiveMessage(Message msg)
    {
        switch ((Commands)msg.CommandId)
        {
            case Commands.GetDriveList:
                var shares = Read<List<ShareRootItem>>(msg);
                Dispatcher.UIThread.Post(() => SharesArrived(shares));
                break;

            case Commands.GetFolderItemList:
                var listing = Read<FolderItems>(msg);
                Dispatcher.UIThread.Post(() => ListingArrived(listing));
                break;

            case Commands.GetRemotePaths:
                var found = Read<FileDirectoriesToTransfer>(msg);
                Dispatcher.UIThread.Post(() => ExpansionArrived(found));
                break;

            case Commands.BadPath:
            case Commands.NotAllowedShareIsReadOnly:
                var refusal = Read<RequestRefusal>(msg);
                Dispatcher.UIThread.Post(() => Refused(refusal));
                break;

            // The watched folder changed on the server.
            case >= Commands.FileSystemEventDirectoriesRenamed and <= Commands.FileSystemEventFilesChanged:
                Dispatcher.UIThread.Post(QueueRefresh);
                break;
        }
    }

    public void SendStreamStopped(uint sendId, uint messageId, uint commandId)
    {
    }

    public void Dispose()
    {
        _scan?.Cancel();

        if (_watched is { } watched)
        {
            Send(Commands.RemoveFileSystemEventMonitor, Wire.Encode(watched));
        }

        _watched = null;
    }

    /// <summary>An answer without data (an empty list) reads as an empty object.</summary>
    private static T Read<T>(Message msg) where T : new()
    {
        return msg.Data is null ? new T() : msg.Decode<T>();
    }

    private void Send(Commands command, byte[] data)
    {
        Communicator?.Send(data, (uint)command, RoundtripId);
    }

    private void SharesArrived(List<ShareRootItem> list)
    {
        _shares = list.Select(s => (s.Id, s.Name)).ToList();
        // Share ids hold for one session: the history and tree of earlier ones go.
        _back.Clear();
        _forward.Clear();
        _current = null;
        SetTreeRoots(list.Select(s => new DirectoryNode(s.Id, ShareSeparator.ToString(), s.Name, RequestTreeChildren) { Kind = DirectoryNodeKind.Drive }).ToList());
        SharesListed?.Invoke(_shares);

        var back = _returnTo;
        _returnTo = null;
        ShareRootItem? share = list.FirstOrDefault(s => s.Name == back?.Share)
                               ?? list.FirstOrDefault(s => s.IsDefault) ?? list.FirstOrDefault();

        if (share is null)
        {
            ShareId = ShareName = null;
            Show(new HistoryEntry { IsRemote = true, Path = string.Empty }, []);
            ShowNotice("This account has no shares");
            return;
        }

        NavigateRemote(share.Id, share.Name == back?.Share ? back.Value.Intent : ShareSeparator.ToString(), share.Name);
    }

    private void ListingArrived(FolderItems answer)
    {
        if (!_pendingListings.Remove(answer.RoundtripReference, out PendingListing? asked))
        {
            return;
        }

        var folders = answer.Directories ?? [];
        asked.Node?.SetChildren(folders.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(d => new DirectoryNode(asked.ShareId, d.FullName, d.Name, RequestTreeChildren)).ToArray());

        // An older navigation that a newer one overtook is not shown.
        if (!asked.IsNavigate || answer.RoundtripReference != _wantedListing)
        {
            return;
        }

        lblBusy.Text = string.Empty;
        var rows = folders.Select(d => FileItem.Remote(d.FullName, d.Name, 0, d.LastWriteTime, true))
            .Concat((answer.Files ?? []).Select(f => FileItem.Remote(f.FullName, f.Name, f.Length, f.LastWriteTime, false)));
        string? parent = RemoteParentOf(asked.SharePath);

        ShareId = asked.ShareId;
        ShareName = asked.ShareName;
        Watch(asked.ShareId, asked.SharePath);
        Show(new HistoryEntry { IsRemote = true, Path = asked.SharePath, ShareId = asked.ShareId, ShareName = asked.ShareName },
            parent is null ? rows : rows.Prepend(FileItem.Up(parent)));

        if (asked.Node is null)
        {
            _ = SyncTreeToPathAsync(asked.SharePath, true, asked.ShareId);
        }
    }

    /// <summary>The files inside folders picked for download, listed by the server: handed over for transfer.</summary>
    private void ExpansionArrived(FileDirectoriesToTransfer answer)
    {
        if (TakeExpansion(answer.RoundtripReference) is not { } pending)
        {
            return;
        }

        lblBusy.Text = string.Empty;
        // Only files travel; a folder with none in it is not made at the destination.
        var rows = answer.Files.Select(f => FileItem.Inside(f.FileName, f.Size)).ToList();

        if (rows.Count > 0)
        {
            Deliver(new TransferRequest(rows, pending.BasePath ?? ShareSeparator.ToString())
            {
                TargetFolder = pending.DropDestination is null ? pending.TargetFolder : pending.DropFolder,
                ShareId = pending.ShareId,
                ShareName = pending.ShareName
            });
        }
    }

    /// <summary>
    ///     A refused request: a listing of a folder that is gone, or a change the server would not
    ///     make (a read-only share, a name in use). The reason is shown and logged.
    /// </summary>
    private void Refused(RequestRefusal refusal)
    {
        if (refusal.Reference is > 0 and <= int.MaxValue && _pendingListings.Remove((int)refusal.Reference, out PendingListing? asked))
        {
            asked.Node?.SetChildren(null);

            // A tree branch that cannot be read just stays empty.
            if (!asked.IsNavigate || refusal.Reference != _wantedListing)
            {
                return;
            }

            _historyStep = false;
            lblBusy.Text = string.Empty;
        }
        else if (TakeExpansion(refusal.Reference) is not null)
        {
            lblBusy.Text = string.Empty;
        }

        Activity?.Error(refusal.Reason);
        ShowNotice(refusal.Reason);
    }

    /// <summary>Asks the server to tell this browser about changes in the folder it shows, and no longer in the last one.</summary>
    private void Watch(string shareId, string path)
    {
        if (_watched is { } was)
        {
            if (was.ShareId == shareId && was.Path == path)
            {
                return;
            }

            Send(Commands.RemoveFileSystemEventMonitor, Wire.Encode(was));
        }

        _watched = new RemotePath { ShareId = shareId, Path = path };
        Send(Commands.AddFileSystemEventMonitor, Wire.Encode(_watched));
    }

    /// <summary>A burst of changes reads the folder again once, a moment after the first.</summary>
    private void QueueRefresh()
    {
        if (_refreshQueued)
        {
            return;
        }

        _refreshQueued = true;
        DispatcherTimer.RunOnce(() =>
        {
            _refreshQueued = false;

            // A folder the user is on the way to is not overtaken by a refresh of the old one.
            if (!_pendingListings.ContainsKey(_wantedListing))
            {
                RefreshListing();
            }
        }, TimeSpan.FromMilliseconds(300));
    }

    #endregion

    #region Navigation

    /// <summary>
    ///     Lists a local folder; unless the tree asked for it, the tree then opens down to it.
    ///     A newer navigation makes an older one still reading give up.
    /// </summary>
    public async Task NavigateAsync(string path, bool fromTree = false)
    {
        _scan?.Cancel();
        var scan = _scan = new CancellationTokenSource();
        lblBusy.Text = "Reading...";
        FileItem[]? rows;

        try
        {
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            rows = await Task.Run(() => DirectoryScanner.Scan(path, scan.Token));
        }
        catch (Exception ex)
        {
            if (scan == _scan)
            {
                _historyStep = false;
                lblBusy.Text = string.Empty;
                ShowNotice("Cannot open " + path + ": " + ex.Message);
            }

            return;
        }

        if (rows is null || scan != _scan)
        {
            return;
        }

        lblBusy.Text = string.Empty;
        string? parent = Path.GetDirectoryName(path);
        Show(new HistoryEntry { Path = path }, parent is null ? rows : rows.Prepend(FileItem.Up(parent)));

        if (!fromTree)
        {
            await SyncTreeToPathAsync(path, false, null);
        }
    }

    /// <summary>Asks the server for a folder of a share; the listing is shown when it comes. A tree node asking passes itself, to learn its children too.</summary>
    public void NavigateRemote(string? shareId, string path, string? shareName, DirectoryNode? node = null)
    {
        if (string.IsNullOrEmpty(shareId) || Communicator is null)
        {
            _historyStep = false;
            return;
        }

        path = string.IsNullOrEmpty(path) ? ShareSeparator.ToString() : path;
        // A tree node passes its own name; the share's is known by its id.
        shareName = _shares.FirstOrDefault(s => s.Id == shareId).Name ?? shareName;
        int reference = Interlocked.Increment(ref _nextExpansion);
        _pendingListings[reference] = new PendingListing { ShareId = shareId, ShareName = shareName, SharePath = path, IsNavigate = true, Node = node };
        _wantedListing = reference;
        _remoteSharePath = path;
        lblBusy.Text = "Reading...";
        Send(Commands.GetFolderItemList, Wire.Encode(new RemotePath { ShareId = shareId, Path = path, RoundtripReference = reference }));
    }

    /// <summary>A remote tree node's children are the folders of its listing.</summary>
    private void RequestTreeChildren(DirectoryNode node)
    {
        if (Communicator is null)
        {
            node.SetChildren(null);
            return;
        }

        int reference = Interlocked.Increment(ref _nextExpansion);
        _pendingListings[reference] = new PendingListing { ShareId = node.ShareId!, SharePath = node.SharePath!, Node = node };
        Send(Commands.GetFolderItemList, Wire.Encode(new RemotePath { ShareId = node.ShareId, Path = node.SharePath, RoundtripReference = reference }));
    }

    /// <summary>Reads the folder shown again, keeping the rows' ticks.</summary>
    private void RefreshListing()
    {
        if (_isLocal)
        {
            _ = NavigateAsync(CurrentPath, true);
        }
        else
        {
            NavigateRemote(ShareId, CurrentPath, ShareName);
        }
    }

    /// <summary>Shows a folder's rows, sorted, and makes it the history's present.</summary>
    private void Show(HistoryEntry where, IEnumerable<FileItem> rows)
    {
        bool same = _current is { } now && now.IsRemote == where.IsRemote && now.ShareId == where.ShareId
                    && string.Equals(now.Path, where.Path, StringComparison.OrdinalIgnoreCase);

        if (_current is not null && !same && !_historyStep)
        {
            _back.Push(_current);
            _forward.Clear();
        }

        _historyStep = false;
        _current = where;

        // A folder read again keeps its ticks and its notice; another folder starts clear.
        var ticked = same ? _items.Where(i => i.Selected).Select(i => i.FullPath).ToHashSet() : [];
        if (!same)
        {
            _notice = null;
        }

        CurrentPath = where.Path;
        tbPath.Text = where.IsRemote ? OnServer(where.ShareName, where.Path) : where.Path;
        _items = Sorted(rows);
        ShowRows();

        foreach (FileItem row in _items)
        {
            row.Selected = ticked.Contains(row.FullPath);
        }

        btnBack.IsEnabled = _back.Count > 0;
        btnForward.IsEnabled = _forward.Count > 0;
        UpdateCount();
        SyncSelectAllBox();
        ReconcileTreeWithListing();

        // The keyboard stays in the list when the folder it opened comes up, once its rows exist.
        if (IsFocusInside(FileList))
        {
            Dispatcher.UIThread.Post(FocusFileList, DispatcherPriority.Loaded);
        }
    }

    /// <summary>Hands the rows to the list without its emptied selection clearing the ticks.</summary>
    private void ShowRows()
    {
        _syncingTicks = true;

        try
        {
            FileList.ItemsSource = _items;
        }
        finally
        {
            _syncingTicks = false;
        }
    }

    /// <summary>The ".." row first, folders before files, each in the chosen column's order (then by name).</summary>
    private FileItem[] Sorted(IEnumerable<FileItem> rows)
    {
        Comparison<FileItem> byKey = _sortKey switch
        {
            "Type" => (a, b) => string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase),
            "Size" => (a, b) => a.Size.CompareTo(b.Size),
            "Modified" => (a, b) => a.Modified.CompareTo(b.Modified),
            _ => (_, _) => 0
        };
        var order = Comparer<FileItem>.Create((a, b) =>
        {
            int c = byKey(a, b);
            c = c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return _sortDescending ? -c : c;
        });

        return rows.OrderBy(r => r.IsSelectable).ThenBy(r => !r.IsDirectory).ThenBy(r => r, order).ToArray();
    }

    private void UpdateCount()
    {
        int folders = _items.Count(i => i.IsDirectory && i.IsSelectable);
        int files = _items.Count(i => !i.IsDirectory);
        lblCount.Text = $"{folders} folders, {files} files" + (_notice is null ? string.Empty : " - " + _notice);
    }

    /// <summary>Keeps a reason in the status row until another folder is shown.</summary>
    private void ShowNotice(string text)
    {
        _notice = text;
        UpdateCount();
    }

    private void Go(HistoryEntry entry)
    {
        _historyStep = true;

        if (entry.IsRemote)
        {
            NavigateRemote(entry.ShareId, entry.Path, entry.ShareName);
        }
        else
        {
            _ = NavigateAsync(entry.Path);
        }
    }

    private void BtnBack_Click(object? sender, RoutedEventArgs? e)
    {
        if (_back.Count == 0 || _current is null)
        {
            return;
        }

        _forward.Push(_current);
        Go(_back.Pop());
    }

    private void BtnForward_Click(object? sender, RoutedEventArgs e)
    {
        if (_forward.Count == 0 || _current is null)
        {
            return;
        }

        _back.Push(_current);
        Go(_forward.Pop());
    }

    /// <summary>Reads the folder again; a remote pane with no share shown asks for the shares again.</summary>
    private void BtnRefresh_Click(object? sender, RoutedEventArgs e)
    {
        if (!_isLocal && ShareId is null)
        {
            Send(Commands.GetDriveList, Array.Empty<byte>());
            return;
        }

        RefreshListing();
    }

    private void BtnToggleTree_Click(object? sender, RoutedEventArgs e)
    {
        _treeVisible = !_treeVisible;
        DirectoryTree.IsVisible = _treeVisible;
        PaneGrid.ColumnDefinitions[0].Width = new GridLength(_treeVisible ? 180 : 0);
        PaneGrid.ColumnDefinitions[1].Width = new GridLength(_treeVisible ? 4 : 0);
        ToolTip.SetTip(btnToggleTree, _treeVisible ? "Hide folder view" : "Show folder view");

        if (_treeVisible)
        {
            _ = SyncTreeToPathAsync(CurrentPath, !_isLocal, ShareId);
        }
    }

    /// <summary>Sorts by the header's column; the same header again turns the order round.</summary>
    private void Header_Click(object? sender, RoutedEventArgs e)
    {
        string key = (sender as Control)?.Tag as string ?? "Name";
        _sortDescending = key == _sortKey && !_sortDescending;
        _sortKey = key;
        _items = Sorted(_items);
        ShowRows();
    }

    #endregion

    #region Directory tree

    /// <summary>
    ///     Makes the tree's folder for the path shown hold the folders of the listing, which is
    ///     fresher than what the tree read when it opened.
    /// </summary>
    private void ReconcileTreeWithListing()
    {
        if (DirectoryTree.SelectedItem is not DirectoryNode node || !node.ChildrenKnown
            || !string.Equals(NodePath(node), CurrentPath, StringComparison.OrdinalIgnoreCase)
            || (node.IsRemote && node.ShareId != ShareId))
        {
            return;
        }

        var listed = _items.Where(i => i.IsDirectory && i.IsSelectable).ToList();

        foreach (DirectoryNode child in node.Children.ToList())
        {
            if (!listed.Any(i => string.Equals(i.Name, child.Name, StringComparison.OrdinalIgnoreCase)))
            {
                node.RemoveChild(child.Name);
            }
        }

        foreach (FileItem folder in listed)
        {
            node.AddChild(node.IsRemote
                ? new DirectoryNode(node.ShareId!, folder.FullPath, folder.Name, RequestTreeChildren)
                : new DirectoryNode(folder.FullPath));
        }
    }

    private bool IsFocusInside(Control control)
    {
        return TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual focused
               && (focused == control || control.IsVisualAncestorOf(focused));
    }

    #endregion

    #region Changes and transfers

    private IEnumerable<FileItem> CheckedItems => _items.Where(i => i.Selected);

    /// <summary>Hands a transfer to the window; with no folder of its own it goes to the folder dropped on, else the other browser's folder.</summary>
    private void Deliver(TransferRequest request)
    {
        FilesToTransfer?.Invoke(request.TargetFolder is not null
            ? request
            : new TransferRequest(request.Files, request.BasePath)
            {
                TargetFolder = _dropFolder ?? TransferTarget?.Invoke(),
                ShareId = request.ShareId,
                ShareName = request.ShareName
            });
    }

    /// <summary>Rows of this browser dropped on <paramref name="target"/>'s <paramref name="folder"/>: transferred there.</summary>
    internal void TransferDropped(FileBrowserView target, List<FileItem> rows, string folder)
    {
        _dropDestination = target;
        _dropFolder = folder;
        if (_isLocal) TransferLocal(rows); else TransferRemote(rows);
        _dropDestination = null;
        _dropFolder = null;
    }

    /// <summary>A path as the activity log shows it: the share's name, a colon and the path.</summary>
    internal string OnServer(string? shareName, string? path)
    {
        return (shareName ?? ShareName) + ":" + path;
    }

    /// <summary>Asks for a name in the folder shown; a name with a separator, "." or ".." is refused.</summary>
    private async Task<string?> AskNameAsync(string title, string label, string initial)
    {
        string? name = (await PromptDialog.AskAsync(this, title, label, initial))?.Trim();

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (name.IndexOfAny(['\\', '/']) >= 0 || !LocalPathGuard.IsPlainRelative(name))
        {
            ShowNotice("Not a name for a file or folder: " + name);
            return null;
        }

        return name;
    }

    private async Task CreateDirectoryAsync()
    {
        string folder = CurrentPath;
        string? name = folder.Length == 0 ? null : await AskNameAsync("Create directory", "Name of the new folder", "New folder");

        if (name is null)
        {
            return;
        }

        _notice = null;

        if (await ApplyFolderChange(
                () => Directory.CreateDirectory(Combine(folder, name)),
                () => SendCreateDir(ShareId, Combine(folder, name)),
                "create the folder"))
        {
            RefreshListing();
        }
    }

    private async Task RenameSelectedAsync()
    {
        if (FileList.SelectedItem is not FileItem { IsSelectable: true } row)
        {
            return;
        }

        string? name = await AskNameAsync(row.IsDirectory ? "Rename folder" : "Rename file", "New name", row.Name);

        if (name is null || name == row.Name)
        {
            return;
        }

        string target = Combine(CurrentPath, name);
        _notice = null;

        if (await ApplyFolderChange(
                () =>
                {
                    if (row.IsDirectory)
                    {
                        Directory.Move(row.FullPath, target);
                    }
                    else
                    {
                        File.Move(row.FullPath, target);
                    }
                },
                () => SendRename(ShareId!, row.FullPath, target, row.IsDirectory),
                "rename " + row.Name))
        {
            RefreshListing();
        }
    }

    /// <summary>Deletes the ticked (else highlighted) rows once the user confirms; folders with all they hold.</summary>
    private async Task DeletePickedAsync()
    {
        var picked = PickedRows();

        if (picked.Count == 0)
        {
            return;
        }

        string what = picked.Count == 1 ? "'" + picked[0].Name + "'" : picked.Count + " items";

        if (!await ConfirmDialog.AskAsync(this, "Delete", "Are you sure you want to permanently delete " + what + "?", "Delete", 420))
        {
            return;
        }

        _notice = null;

        if (await ApplyFolderChange(
                () =>
                {
                    foreach (FileItem row in picked)
                    {
                        if (row.IsDirectory)
                        {
                            Directory.Delete(row.FullPath, recursive: true);
                        }
                        else
                        {
                            File.Delete(row.FullPath);
                        }
                    }
                },
                () =>
                {
                    Activity?.Command("Delete " + what + " in " + OnServer(null, CurrentPath));
                    Send(Commands.CmdDelete, Wire.Encode(new DeleteObject
                    {
                        ShareId = ShareId,
                        FilesToDelete = picked.Where(r => !r.IsDirectory).Select(r => r.FullPath).ToList(),
                        DirsToDelete = picked.Where(r => r.IsDirectory).Select(r => r.FullPath).ToList()
                    }));
                },
                "delete " + what))
        {
            RefreshListing();
        }
    }

    /// <summary>Asks the window to edit the highlighted file; false when a file is not highlighted.</summary>
    private bool EditSelected()
    {
        if (FileList.SelectedItem is not FileItem { IsDirectory: false, IsSelectable: true } row)
        {
            return false;
        }

        EditRequested?.Invoke(this, row);
        return true;
    }

    /// <summary>The highlighted folder, else the folder shown: where a terminal opens.</summary>
    private string TerminalFolder()
    {
        return FileList.SelectedItem is FileItem { IsDirectory: true, IsSelectable: true } row ? row.FullPath : CurrentPath;
    }

    #endregion
}
