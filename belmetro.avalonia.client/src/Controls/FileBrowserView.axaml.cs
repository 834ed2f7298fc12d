using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Newtonsoft.Json;
using ProtoBuf;
using belmetro.core.Common;
using belmetro.avalonia.common.Columns;
using belmetro.avalonia.common.Dialogs;
using belmetro.client;
using belmetro.client.Transfers;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.FileServer.Controllers;
using SearchOption = System.IO.SearchOption;

namespace belmetro.avalonia.client.Controls;

/// <summary>
///     File browser and transfer panel.
///     Shows drives and folders in a tree beside the list of the chosen
///     folder's files.
///     Every row has a check box: 'All' selects or clears them all at once, and
///     individual rows can be ticked or cleared with the keyboard (Space
///     toggles the current row, Ctrl+A ticks them all, Ctrl+Shift+A clears
///     them and Ctrl+I inverts them).
/// </summary>
public partial class FileBrowserView : UserControl, IMessageReceiver, IColumnScope
{
    #region Keyboard

    private void FileList_KeyDown(object? sender, KeyEventArgs e)
    {
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            case Key.Enter when OpenSelectedRow():
                e.Handled = true;
                break;

            case Key.Space:
                if (FileList!.SelectedItem is FileItem row && row.IsSelectable)
                {
                    // Raises the guard so the tick toggled from the keyboard is not overwritten by
                    // FileList_SelectionChanged, which otherwise copies the list's selection onto
                    // the ticks.
                    _syncingTicks = true;

                    try
                    {
                        row.Selected = !row.Selected;
                    }
                    finally
                    {
                        _syncingTicks = false;
                    }
                }

                e.Handled = true;
                break;

            case Key.Delete:
                DeletePickedAsync();
                e.Handled = true;
                break;

            // Alt+D starts a new folder.
            case Key.D when e.KeyModifiers.HasFlag(KeyModifiers.Alt):
                CreateDirectoryAsync();
                e.Handled = true;
                break;

            // F4 edits the selection when there is something to edit.
            case Key.F4 when EditSelected():
                e.Handled = true;
                break;

            // Alt+R and F2 rename.
            case Key.R when e.KeyModifiers.HasFlag(KeyModifiers.Alt):
            case Key.F2:
                RenameSelectedAsync();
                e.Handled = true;
                break;

            // Backspace acts like the Back button.
            case Key.Back:
                BtnBack_Click(sender, null);
                e.Handled = true;
                break;

            // Ctrl+A ticks every row and Ctrl+Shift+A clears them; Ctrl+I
            // inverts the ticks.
            case Key.A when ctrl:
                SetAllTicked(!shift);
                e.Handled = true;
                break;

            case Key.I when ctrl:
                foreach (var item in _items)
                {
                    if (item.IsSelectable)
                    {
                        item.Selected = !item.Selected;
                    }
                }

                SyncSelectAllBox();
                e.Handled = true;
                break;

            // Pressing Shift marks where a range starts; Shift+Up/Down then
            // tick every row from there to the current one, Ctrl keeping the
            // rows that are already ticked.
            case Key.LeftShift or Key.RightShift:
                if (!shift)
                {
                    // The anchor is taken only on the first Shift press; auto-repeat reports Shift
                    // already held, so holding the key keeps the original anchor.
                    _tickAnchor = FileList!.SelectedIndex;
                }

                break;

            case Key.Down or Key.Up when shift:
                // Posted at Input priority so the range is computed after the list has moved its
                // selection for this Up/Down press; running now would read the index from before
                // the move.
                Dispatcher.UIThread.Post(() => TickRangeToSelection(ctrl), DispatcherPriority.Input);
                break;
        }
    }

    /// <summary>
    ///     Keeps a press on a row's check box from also changing the list's
    ///     selection.
    /// </summary>
    private void RowCheckBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private void FileList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingTicks)
        {
            return;
        }

        var selected = FileList.SelectedItems?.OfType<FileItem>() ?? Enumerable.Empty<FileItem>();
        var picked = new HashSet<FileItem>(selected);

        // The guard stops the SelectAll/UnselectAll and tick changes below from re-entering this
        // handler and rebuilding the ticks again.
        _syncingTicks = true;

        try
        {
            foreach (FileItem row in _items)
            {
                if (row.IsSelectable)
                {
                    row.Selected = picked.Contains(row);
                }
            }
        }
        finally
        {
            _syncingTicks = false;
        }

        SyncSelectAllBox();
    }

    private void SetAllTicked(bool ticked)
    {
        _syncingTicks = true;

        try
        {
            foreach (FileItem row in _items)
            {
                // Clearing also resets rows that cannot be selected, so no stray tick survives;
                // ticking touches only selectable rows.
                if (row.IsSelectable || !ticked)
                {
                    row.Selected = ticked;
                }
            }

            if (ticked)
            {
                FileList.SelectAll();
            }
            else
            {
                FileList.UnselectAll();
            }
        }
        finally
        {
            _syncingTicks = false;
        }

        SyncSelectAllBox();
    }

    /// <summary>
    ///     Ticks every row between the anchor and the current one; rows outside
    ///     that range are cleared unless <paramref name="keepExisting" /> is set.
    /// </summary>
    private void TickRangeToSelection(bool keepExisting)
    {
        int current = FileList!.SelectedIndex;

        if (current < 0 || _tickAnchor < 0)
        {
            return;
        }

        int from = Math.Min(_tickAnchor, current);
        int to = Math.Max(_tickAnchor, current);

        for (int i = 0; i < _items.Length; i++)
        {
            FileItem row = _items[i];

            if (!row.IsSelectable)
            {
                continue;
            }

            if (i >= from && i <= to)
            {
                row.Selected = true;
            }
            else if (!keepExisting)
            {
                row.Selected = false;
            }
        }

        SyncSelectAllBox();
    }

    private void SyncSelectAllBox()
    {
        int totalSelectable = 0;
        int ticked = 0;

        foreach (FileItem row in _items)
        {
            if (row.IsSelectable)
            {
                totalSelectable++;

                if (row.Selected)
                {
                    ticked++;
                }
            }
        }

        // Three-state box: false with no ticks, true when every selectable row is ticked, null
        // (indeterminate) in between. With no selectable rows, ticked is 0 and the box reads
        // false.
        chkSelectAll.IsChecked = ticked switch
        {
            0 => false,
            _ when ticked == totalSelectable => true,
            _ => null
        };
    }

    /// <summary>
    ///     Finds a row by typing its first letters, a repeated letter stepping
    ///     to the next row starting with it.
    /// </summary>
    private void FileList_TextInput(object? sender, TextInputEventArgs e)
    {
        string character = e.Text?.ToLowerInvariant() ?? string.Empty;

        // Control characters and characters no name can hold are not a search.
        if (string.IsNullOrEmpty(character) || char.IsControl(character[0]) || InvalidNameChars.Contains(character[0]))
        {
            return;
        }

        e.Handled = true;

        // Typing resets after a pause of more than one second, so a fresh word starts a new
        // search.
        if ((DateTime.UtcNow - _lastTypedAt).TotalSeconds > 1)
        {
            _typed = string.Empty;
        }

        _lastTypedAt = DateTime.UtcNow;

        // The buffer is capped at 20 characters; further keys within the pause are ignored for
        // matching.
        if (_typed.Length < 20)
        {
            _typed += character;
        }

        if (_items.Length == 0)
        {
            return;
        }

        // A run of one repeated letter, such as "aaa", steps to the next row starting with that
        // letter; any other run, such as "ab", searches for the whole prefix from the top.
        bool move = _typed.All(c => c == _typed[0]);
        int match = move
            ? FindFrom(FileList!.SelectedIndex < 0 ? 0 : FileList.SelectedIndex, _typed[..1])
            : FindFrom(-1, _typed);

        if (match < 0)
        {
            return;
        }

        FileList!.SelectedIndex = match;
        FileList.ScrollIntoView(match);

        // Focus once the row's container has been realised.
        Dispatcher.UIThread.Post(() =>
        {
            Control? container = FileList.ContainerFromIndex(match);
            container?.Focus();
        }, DispatcherPriority.Loaded);
    }

    private int FindFrom(int after, string prefix)
    {
        for (int i = 0; i < _items.Length; i++)
        {
            // With after = -1 the scan starts at row 0; otherwise it starts just after the given
            // row and wraps. With 5 rows and after = 3 it visits 4, 0, 1, 2, 3, so the current row
            // is tried last.
            int index = after < 0 ? i : (i + 1 + after) % _items.Length;

            if (_items[index].Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    ///     Opens the highlighted row if it is a folder, locally or on the host;
    ///     <c>false</c> when there is no such row.
    /// </summary>
    private bool OpenSelectedRow()
    {
        if (FileList!.SelectedItem is not FileItem row || !row.IsDirectory)
        {
            return false;
        }

        if (_isLocal)
        {
            NavigateAsync(row.FullPath, false);
        }
        else
        {
            NavigateRemote(ShareId, row.FullPath, ShareName, null);
        }

        return true;
    }

    #endregion

    #region Transfers

    /// <summary>
    ///     Ticked rows if there are any, otherwise the highlighted ones; only
    ///     rows that can be selected.
    /// </summary>
    private List<FileItem> PickedRows()
    {
        // Ticks take precedence over the highlight; the highlighted rows are used only when
        // nothing is ticked.
        var ticked = CheckedItems.Where(f => f.IsSelectable).ToList();

        if (ticked.Count == 0)
        {
            ticked = FileList.SelectedItems.OfType<FileItem>().Where(f => f.IsSelectable).ToList();
        }

        return ticked;
    }

    private void BtnTransfer_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var picked = PickedRows();
        if (picked.Count == 0)
        {
            return;
        }

        if (_isLocal)
        {
            TransferLocal(picked);
        }
        else
        {
            TransferRemote(picked);
        }
    }

    /// <summary>
    ///     Hands the picked rows over for transfer, measured from the current
    ///     folder.
    /// </summary>
    private void TransferLocal(List<FileItem> picked)
    {
        TransferLocal(picked, CurrentPath);
    }

    private void TransferLocal(List<FileItem> picked, string basePath)
    {
        var rows = new List<FileItem>();

        foreach (FileItem row in picked)
        {
            if (!row.IsDirectory)
            {
                rows.Add(row);
                continue;
            }

            try
            {
                // Folders are flattened into the files they hold, capped at 2,000,000 entries per
                // folder, so the request carries only files.
                foreach (FileToDownload file in FileManager.GetFileDirectoryLists(string.Empty, row.FullPath, FileManager.MaxListedEntries).Files)
                {
                    rows.Add(FileItem.Inside(file.FileName, file.Size));
                }
            }
            catch (Exception)
            {
                // An unreadable folder adds nothing.
            }
        }

        if (rows.Count > 0)
        {
            Deliver(new TransferRequest(rows, basePath));
        }
    }

    /// <summary>Supplies the folder a transfer goes to when it was not started by a drop.</summary>
    public Func<string?>? TransferTarget { get; set; }

    /// <summary>
    ///     Hands plain files over for transfer directly; when folders are
    ///     picked, first asks the host what they hold and parks the request
    ///     until its answer comes back.
    /// </summary>
    private void TransferRemote(List<FileItem> picked, string? shareId = null, string? shareName = null)
    {
        shareId ??= ShareId;
        shareName ??= ShareName;

        if (!picked.Any(f => f.IsDirectory))
        {
            // A row is sent only when its name is a single plain segment and its full path equals
            // the current folder plus that name, compared case-insensitively with separators made
            // uniform.
            var rows = picked.Where(f => IsPlainRowOf(f, CurrentPath)).ToList();

            if (rows.Count > 0)
            {
                Deliver(new TransferRequest(rows, CurrentPath) { ShareId = shareId, ShareName = shareName });
            }

            return;
        }

        if (Communicator is not { } communicator)
        {
            return;
        }

        // The reference ties the host's answer back to this request; Interlocked keeps it unique
        // even if requests are numbered from more than one thread.
        int reference = Interlocked.Increment(ref _nextExpansion);
        var requested = picked.Select(row => new RemoteObject
        {
            IsDirectory = row.IsDirectory,
            ShareId = shareId,
            BasePath = RemoteParentOf(row.FullPath) ?? @"\",
            ObjectName = row.Name,
            RoundtripReference = reference
        }).ToList();

        lock (_pendingExpansions)
        {
            // The drop target is copied into the parked request and then cleared below, so a later
            // transfer cannot reuse this drop's destination. TransferTarget is consulted only when
            // there was no drop.
            _pendingExpansions[reference] = new PendingExpansion
            {
                DropDestination = _dropDestination,
                DropFolder = _dropFolder,
                TargetFolder = _dropDestination is null ? TransferTarget?.Invoke() : null,
                ShareId = shareId,
                ShareName = shareName,
                Requested = requested,
                BasePath = requested[0].BasePath
            };
        }

        _dropDestination = null;
        _dropFolder = null;

        var stream = new MemoryStream();
        Serializer.Serialize(stream, requested);
        Activity?.Command("List what is inside the folders chosen for download");
        lblBusy.Text = "Reading...";

        communicator.Send(stream, (uint)Commands.GetRemotePaths, RoundtripId);
    }

    private static bool IsPlainRowOf(FileItem row, string folder)
    {
        string name = row.Name ?? string.Empty;

        if (name.IndexOfAny(['\\', '/']) >= 0 || !LocalPathGuard.IsPlainRelative(name))
        {
            return false;
        }

        // With folder "docs\" and name "a.txt", expected is "docs\a.txt"; a leading separator on
        // either side is ignored in the comparison.
        string expected = (folder ?? string.Empty).TrimEnd('\\', '/') + '\\' + name;
        string actual = (row.FullPath ?? string.Empty).Replace('/', '\\').TrimStart('\\');

        return string.Equals(actual, expected.TrimStart('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Takes the parked request an answer refers to out of the table, so only one answer uses it.</summary>
    private PendingExpansion? TakeExpansion(long reference)
    {
        lock (_pendingExpansions)
        {
            // References are issued as positive ints, so any other value cannot match a parked
            // request and yields null. Remove also makes a repeated answer find nothing.
            return reference > 0
                && reference <= int.MaxValue
                && _pendingExpansions.Remove((int)reference, out PendingExpansion? pending)
                ? pending
                : null;
        }
    }

    #endregion

    #region Directory tree

    private IReadOnlyList<DirectoryNode> TreeRoots => _treeRows.Roots;

    private void SetTreeRoots(IReadOnlyList<DirectoryNode> roots)
    {
        _treeRows.SetRoots(roots);
    }

    /// <summary>
    ///     Keyboard navigation of the tree.
    ///     <list type="bullet">
    ///         <item>
    ///             <description>PageDown / PageUp move the selected folder a page of rows.</description>
    ///         </item>
    ///         <item>
    ///             <description>Right opens a collapsed folder, Left closes an open one; otherwise they move to the first child or the parent.</description>
    ///         </item>
    ///     </list>
    /// </summary>
    private void DirectoryTree_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DirectoryTree.SelectedItem is not DirectoryNode node)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.PageDown or Key.PageUp:
            {
                e.Handled = true;

                double rowHeight = DirectoryTree.ContainerFromItem(node)?.Bounds.Height ?? 0;
                var viewport = DirectoryTree.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
                int pageRows = rowHeight > 0 && viewport is not null
                    ? Math.Max(1, (int)(viewport.Viewport.Height / rowHeight) - 1) : 10;
                // Clamped so paging past either end stops at the first or the last row.
                int index = Math.Clamp(_treeRows.IndexOf(node) + (e.Key == Key.PageDown ? pageRows : -pageRows), 0, _treeRows.Count - 1);
                DirectoryNode target = _treeRows[index];
                SelectAndShow(target);

                // Keep the keyboard on the row that is now selected.
                DirectoryTree.ContainerFromItem(_treeRows[index])?.Focus();
                break;
            }

            case Key.Right or Key.Left:
                e.Handled = true;

                if (e.Key == Key.Right)
                {
                    if (!node.IsExpanded && node.CanExpand)
                    {
                        node.IsExpanded = true;
                    }
                    else if (node.IsExpanded && node.HasRealChildren)
                    {
                        SelectAndShow(node.Children[0]);
                    }
                }
                else if (node.IsExpanded && node.CanExpand)
                {
                    node.IsExpanded = false;
                }
                else if (node.Parent is not null)
                {
                    SelectAndShow(node.Parent);
                }

                break;
        }
    }

    private void SelectAndShow(DirectoryNode node)
    {
        DirectoryTree.SelectedItem = node;
        DirectoryTree.ScrollIntoView(node);
        FocusTreeRow(node);
    }

    /// <summary>
    ///     Moves keyboard focus to the row of <paramref name="node" />, waiting
    ///     for its container when it has not been created yet and falling back
    ///     to the tree itself.
    /// </summary>
    private void FocusTreeRow(DirectoryNode node)
    {
        if (DirectoryTree.ContainerFromItem(node) is { } row
            && row.Focus())
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Focus is skipped if the selection changed before the container was realised, so the
            // keyboard never moves to a stale row.
            if (!ReferenceEquals(DirectoryTree.SelectedItem, node))
            {
                return;
            }

            if (DirectoryTree.ContainerFromItem(node) is not { } container
                || !container.Focus())
            {
                DirectoryTree.Focus();
            }

        }, DispatcherPriority.Loaded);
    }

    private void TreeRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control control && control.DataContext is DirectoryNode node && node.CanExpand)
        {
            node.IsExpanded = !node.IsExpanded;
            e.Handled = true;
        }
    }

    /// <summary>
    ///     Selects a folder found by the tree-to-path sync without navigating to
    ///     it, unless a newer sync has started or the folder is no longer shown.
    /// </summary>
    private void RevealAndSelectTreeNode(DirectoryNode node, int generation)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Drops the result if a newer sync has started or the node is no longer among the
            // shown rows.
            if (generation != _treeSyncGeneration || _treeRows.IndexOf(node) < 0)
            {
                return;
            }

            bool treeHadFocus = IsFocusInside(DirectoryTree);
            SelectInTreeWithoutNavigating(node);
            DirectoryTree.ScrollIntoView(node);

            // Only take focus if the tree already held it.
            if (treeHadFocus)
            {
                FocusTreeRow(node);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    ///     Expands the tree from a root down to the node for <paramref name="path" />,
    ///     selects it and brings it into view. <paramref name="path" /> is a
    ///     local folder or, when <paramref name="isRemote" /> is set, a path on
    ///     the share <paramref name="shareId" />. A newer sync makes this one
    ///     give up.
    /// </summary>
    private async Task SyncTreeToPathAsync(string path, bool isRemote, string? shareId)
    {
        // Nothing to sync while the tree is hidden.
        if (string.IsNullOrEmpty(path) || !_treeVisible)
        {
            return;
        }

        IReadOnlyList<DirectoryNode> roots = TreeRoots;
        // Each sync takes a new generation; every await below checks it so an older sync stops
        // once a newer one begins.
        int generation = ++_treeSyncGeneration;
        DirectoryNode? node = FindTreeRoot(roots, path, isRemote, shareId);

        if (node is null)
        {
            return;
        }

        foreach (string step in TreePathChain(node, path, isRemote))
        {
            node.IsExpanded = true;

            // Each level must load its children within the timeout, or the sync stops at that
            // level.
            if (!await node.WaitForChildrenAsync(TreeSyncLevelTimeout)
                || generation != _treeSyncGeneration)
            {
                return;
            }

            DirectoryNode? child = FindTreeChild(node, step, isRemote);

            if (child is null)
            {
                return;
            }

            node = child;
        }

        if (generation != _treeSyncGeneration)
        {
            return;
        }

        node.IsExpanded = true;
        RevealAndSelectTreeNode(node, generation);
        ReconcileTreeWithListing();
    }

    private static DirectoryNode? FindTreeRoot(IEnumerable<DirectoryNode> roots, string path, bool isRemote, string? shareId)
    {
        foreach (DirectoryNode root in roots)
        {
            if (isRemote)
            {
                if (!root.IsRemote || root.ShareId != shareId)
                {
                    continue;
                }

                return root;
            }

            // A local path is matched to a root by case-insensitive prefix; the first root that
            // matches wins.
            if (root.FullPath is not null && path.StartsWith(root.FullPath, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }
        }

        return null;
    }

    private static IEnumerable<string> TreePathChain(DirectoryNode root, string path, bool isRemote)
    {
        if (isRemote)
        {
            // For a remote path such as \a\b the chain is \a, then \a\b, each step matched against
            // a child's share path.
            string[] parts = path.Split(ShareSeparator, StringSplitOptions.RemoveEmptyEntries);
            var chain = new List<string>(parts.Length);
            string partial = string.Empty;

            foreach (var part in parts)
            {
                partial = partial + ShareSeparator + part;
                chain.Add(partial);
            }

            return chain;
        }

        var deepest = new List<string>();

        // Walks up from the path to the root, then reverses it, giving each folder from just below
        // the root down to the path itself.
        for (string? step = path;
             step is not null && !string.Equals(step, root.FullPath, StringComparison.OrdinalIgnoreCase);
             step = Path.GetDirectoryName(step))
        {
            deepest.Add(step);
        }

        deepest.Reverse();
        return deepest;
    }

    private static DirectoryNode? FindTreeChild(DirectoryNode parent, string childPath, bool isRemote)
    {
        foreach (DirectoryNode child in parent.Children)
        {
            if (string.Equals(isRemote ? child.SharePath : child.FullPath, childPath, StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    ///     Makes <paramref name="node" /> the tree's selected folder without
    ///     navigating the file list to it; scrolling the tree and taking focus
    ///     are the caller's business.
    /// </summary>
    private void SelectInTreeWithoutNavigating(DirectoryNode node)
    {
        if (!ReferenceEquals(DirectoryTree.SelectedItem, node))
        {
            // Raises the guard so DirectoryTree_SelectionChanged does not navigate the file list
            // to this node.
            _selectingInTree = true;

            try
            {
                DirectoryTree.SelectedItem = node;
            }
            finally
            {
                _selectingInTree = false;
            }
        }
    }

    /// <summary>
    ///     Makes a tree-to-path synchronisation still in flight give up.
    /// </summary>
    private void AbandonTreeSync()
    {
        _treeSyncGeneration++;
    }

    /// <summary>
    ///     When the selected folder disappears from the tree, selects the
    ///     nearest ancestor that is still shown, keeping the keyboard in the
    ///     tree if it was there.
    /// </summary>
    private void SelectNearestShown(SelectionChangedEventArgs e)
    {
        // Acts only when exactly one node left the selection; other changes leave the selection as
        // it is.
        if (e.RemovedItems.Count != 1 || e.RemovedItems[0] is not DirectoryNode dropped)
        {
            return;
        }

        bool hadFocus = IsFocusInside(DirectoryTree);

        Dispatcher.UIThread.Post(() =>
        {
            // Posted so the tree finishes updating its rows first; if something got selected in
            // the meantime, nothing is done.
            if (DirectoryTree.SelectedItem is not null)
            {
                return;
            }

            for (DirectoryNode? ancestor = dropped.Parent; ancestor is not null; ancestor = ancestor.Parent)
            {
                if (_treeRows.IndexOf(ancestor) >= 0)
                {
                    SelectInTreeWithoutNavigating(ancestor);

                    if (hadFocus && DirectoryTree.ContainerFromItem(ancestor) is { } row)
                    {
                        row.Focus();
                    }

                    return;
                }
            }
        });
    }

    private void DirectoryTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_selectingInTree)
        {
            return;
        }

        if (DirectoryTree.SelectedItem is not DirectoryNode node)
        {
            SelectNearestShown(e);
            return;
        }

        // A choice the user makes in the tree overrides any sync still walking toward an older
        // path.
        AbandonTreeSync();

        if (node.IsRemote)
        {
            NavigateRemote(node.ShareId, node.SharePath!, node.Name, node);
        }
        else if (node.FullPath is not null)
        {
            NavigateAsync(node.FullPath, true);
        }
    }

    #endregion

    #region Right-click actions and drag destinations

    private static DirectoryNode? MenuNode(object? sender)
    {
        return (sender as Control)?.DataContext as DirectoryNode;
    }

    /// <summary>
    ///     Path of a node as the side it lives on reads it: a local folder path
    ///     or, for a node belonging to a remote share, the share-relative path.
    /// </summary>
    private static string? NodePath(DirectoryNode node)
    {
        return node.IsRemote ? node.SharePath : node.FullPath;
    }

    private void TreeTransfer_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuNode(sender) is not { } node || node.IsPlaceholder)
        {
            return;
        }

        string? path = NodePath(node);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var picked = new List<FileItem> { FileItem.Remote(path, node.Name, 0, default, true) };
        string? parent = _isLocal ? Path.GetDirectoryName(path) : RemoteParentOf(path);

        if (_isLocal)
        {
            // Paths are measured from the folder's parent.
            TransferLocal(picked, parent ?? path);
        }
        else
        {
            DirectoryNode root = node;

            // The share name comes from the topmost ancestor of the node.
            while (root.Parent is not null)
            {
                root = root.Parent;
            }

            TransferRemote(picked, node.ShareId, root.Name);
        }
    }

    private async void TreeCreate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuNode(sender) is not { } node || node.IsPlaceholder)
        {
            return;
        }

        string? path = NodePath(node);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        string? name = await PromptDialog.AskAsync(this, "Create directory", "Name of the new folder in '" + node.Name + "'", "New folder");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        if (!await ApplyFolderChange(
                () => Directory.CreateDirectory(Combine(path, name.Trim())),
                () => SendCreateDir(node.ShareId, Combine(path, name.Trim())),
                "create the folder"))
        {
            return;
        }

        await RefreshBranch(node);
    }

    private async void TreeRename_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuNode(sender) is not { } node || node.IsPlaceholder || node.Parent is not { } parentNode)
        {
            return;
        }

        string? path = NodePath(node);
        string? parent = _isLocal ? Path.GetDirectoryName(path) : RemoteParentOf(path);

        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(parent))
        {
            return;
        }

        string? name = await PromptDialog.AskAsync(this, "Rename folder", "New name", node.Name);
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == node.Name)
        {
            return;
        }

        string target = Combine(parent, name.Trim());

        if (!await ApplyFolderChange(
                () => Directory.Move(path, target),
                () => SendRename(node.ShareId, path, target, isDirectory: true),
                "rename the folder"))
        {
            return;
        }

        // After a rename the parent branch is read again, since the old node no longer matches a
        // folder.
        await RefreshBranch(parentNode);
    }

    private async void TreeDelete_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (MenuNode(sender) is not { } node || node.IsPlaceholder || node.Parent is not { } parentNode)
        {
            return;
        }

        string? path = NodePath(node);

        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        if (!await ConfirmDialog.AskAsync(this, "Delete",
                "Are you sure you want to permanently delete the folder '" + node.Name + "'?", "Delete", 420))
        {
            return;
        }

        if (!await ApplyFolderChange(
                () => Directory.Delete(path, recursive: true),
                () => SendDelete(node.ShareId, path),
                "delete the folder"))
        {
            return;
        }

        await RefreshBranch(parentNode);
    }

    /// <summary>
    ///     Runs a folder change on the local machine or on the host, reporting a
    ///     failure in the status row. A remote change is followed by a short
    ///     pause before the caller reads the branch again.
    /// </summary>
    private async Task<bool> ApplyFolderChange(Action local, Action remote, string what)
    {
        try
        {
            if (_isLocal)
            {
                local();
            }
            else
            {
                remote();
            }
        }
        catch (Exception ex)
        {
            // Any exception from the change is shown in the status row, and false tells the caller
            // to skip the refresh.
            lblCount.Text = "Could not " + what + ": " + ex.Message;

            return false;
        }

        if (!_isLocal)
        {
            // Remote changes are sent without waiting for a reply, so a short pause is left before
            // the branch is read again.
            await Task.Delay(150);
        }

        return true;
    }

    private void SendCreateDir(string? shareId, string? path)
    {
        // Without a connection or a share the request is silently dropped.
        if (Communicator is null || string.IsNullOrEmpty(shareId))
        {
            return;
        }

        var stream = new MemoryStream();
        Serializer.Serialize(stream, new RemotePath { Path = path!, ShareId = shareId });
        Activity?.Command("Create directory " + OnServer(null, path));
        Communicator.Send(stream, (uint)Commands.CmdCreateDir, RoundtripId);
    }
    #endregion
}
