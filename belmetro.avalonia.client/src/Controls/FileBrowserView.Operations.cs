/*
 * Drives the explorer-style actions of a file browser pane that works on either local or remote
 * folders. Rename and delete requests become protobuf-serialized objects sent through the pane's
 * Communicator, with each command also logged to the optional Activity log. After a folder
 * changes, RefreshBranch reloads its tree node and then re-navigates the pane only when that node
 * is the folder on screen. Pointer and key handlers abandon any pending tree sync, and
 * FocusFileList moves keyboard focus into the list.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ProtoBuf;
using belmetro.avalonia.common;
using belmetro.avalonia.common.Columns;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;
using Color = Avalonia.Media.Color;
using View = Avalonia.Controls.Control;

namespace belmetro.avalonia.client.Controls
{
    /// <summary>
    /// A file browser pane. One view drives either the local file system or a remote share.
    /// </summary>
    public partial class FileBrowserView : UserControl, IMessageReceiver, IColumnScope, IDisposable
    {
        private static readonly char ShareSeparator = '\\'; 

        private static readonly TimeSpan TreeSyncLevelTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// In-process data format for DraggedRows, so dragged rows can be read only within this
        /// application process.
        /// </summary>
        public static readonly Avalonia.Input.DataFormat<DraggedRows> RowsFormat = Avalonia.Input.DataFormat.CreateInProcessFormat<DraggedRows>("belmetro/rows");

        private void AbandonTreeSyncOnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Any pointer press abandons a pending tree sync, and the key-down handler below does
            // the same for keyboard input.
            AbandonTreeSync();
        }

        private void AbandonTreeSyncOnKeyDown(object sender, KeyEventArgs e)
        {
            AbandonTreeSync();
        }

        /// <summary>
        /// Moves keyboard focus into the file list, selecting the first row when nothing is selected.
        /// </summary>
        private void FocusFileList()
        {
            // With no rows there is nothing to select, so focus goes to the list control itself.
            if (FileList.ItemCount == 0)
            {
                FileList.Focus();
                return;
            }

            // Selecting row 0 gives a row to focus: a list of 5 rows with no selection ends with
            // the first row focused.
            if (FileList.SelectedIndex < 0)
                FileList.SelectedIndex = 0;

            // When no container exists for the selected row, focus falls back to the list below.
            Control container = FileList.ContainerFromIndex(FileList.SelectedIndex);
            if (container != null)
            {
                container.Focus();
                return;
            }

            FileList.Focus();
        }

        #region Explorer-style operations

        /// <summary>
        /// Asks the server to rename a file or folder.
        /// </summary>
        private void SendRename(string shareId, string from, string to, bool isDirectory)
        {
            // Without a connection or a share id, the request is dropped silently and nothing is
            // logged.
            if (Communicator == null || string.IsNullOrEmpty(shareId))
                return;

            MemoryStream stream = new MemoryStream();
            // The rename object carries both names, and the command id chosen below tells the
            // server whether it is a folder or a file.
            Serializer.Serialize(stream, new RenameObject { ShareId = shareId, FromName = from, ToName = to });

            Activity?.Command("Rename " + OnServer(null, from) + " to " + OnServer(null, to));
            Communicator.Send(stream,
                isDirectory ? (uint)Commands.CmdRenameDir : (uint)Commands.CmdRenameFile,
                RoundtripId, null, false, false, false, true, false, null);
        }

        /// <summary>
        /// Asks the server to delete a directory (and its contents).
        /// </summary>
        private void SendDelete(string shareId, string path)
        {
            if (Communicator == null || string.IsNullOrEmpty(shareId))
                return;

            MemoryStream stream = new MemoryStream();
            // Only the directory list is filled, while the file list stays empty but non-null, so
            // each call deletes exactly one folder.
            Serializer.Serialize(stream, new DeleteObject
            {
                ShareId = shareId,
                FilesToDelete = new List<string>(),
                DirsToDelete = new List<string> { path }
            });

            Activity?.Command("Delete folder " + OnServer(null, path));
            Communicator.Send(stream, (uint)Commands.CmdDelete, RoundtripId,
                null, false, false, false, true, false, null);
        }
        
        /// <summary>
        /// Reloads a directory's subtree, then refreshes this pane when the reloaded
        /// node is the folder it is showing, so creates/renames/deletes are reflected.
        /// </summary>
        private async Task RefreshBranch(DirectoryNode node)
        {
            // The reload finishes before the path check, so any navigation that follows sees the
            // new contents.
            await node.ReloadAsync();

            string shown = WorkingFolder;
            string changed = NodePath(node);
            // Paths are compared case-insensitively, so "C:\Data" matches "c:\data". An empty path
            // on either side skips the refresh.
            if (string.IsNullOrEmpty(shown) || string.IsNullOrEmpty(changed) ||
                !shown.Equals(changed, StringComparison.OrdinalIgnoreCase))
                return;

            // A local pane reloads CurrentPath. A remote pane asks again for the share listing,
            // using its stored share path and name.
            if (_isLocal)
                await NavigateAsync(CurrentPath, false);
            else
                NavigateRemote(ShareId, _remoteSharePath, ShareName, null);
        }
        #endregion
    }
}
