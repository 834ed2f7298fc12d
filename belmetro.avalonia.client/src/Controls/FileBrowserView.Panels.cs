using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using belmetro.core.Common;
using belmetro.avalonia.common;
using belmetro.avalonia.common.Columns;
using belmetro.client;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.avalonia.client.Controls;

namespace belmetro.avalonia.client.Controls;

public partial class FileBrowserView : UserControl, IMessageReceiver, IColumnScope
{
    /// <summary>
    /// A pending transfer expansion: the remote machine scans the dragged folder
    /// and ships the result straight to the waiting caller. The caller already
    /// holds the target folder (the tree's node, or the list panel's current one),
    /// so the result lands there without waiting on the breadcrumb.
    /// </summary>
    private sealed class PendingExpansion
    {
        // Where to run the copy once expansion lands. For a folder dropped onto
        // this browser's own contents, DropDestination is null and the copy goes
        // to FilesToTransfer. For a folder dropped onto another browser's
        // contents, DropDestination is that other browser, and DropFolder is
        // handed on with the dropped rows.
        public FileBrowserView? DropDestination;
        public string? DropFolder;

        /// <summary>
        /// This is the folder the expansion result lands in. The caller already knows it when the
        /// expansion is queued.
        /// </summary>
        public string? TargetFolder;
        public string? ShareId;
        public string? ShareName;
        /// <summary>
        /// This is the only required member, so every expansion carries the remote objects that
        /// were asked for. The other members may stay null.
        /// </summary>
        public required List<RemoteObject> Requested;
        public string? BasePath;
    }
}
