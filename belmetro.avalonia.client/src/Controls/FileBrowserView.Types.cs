using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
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

public partial class FileBrowserView : UserControl, IMessageReceiver, IColumnScope, IDisposable
{
    /// <summary>Builds the small right-pointing chevron on a transparent
    /// background.</summary>
    private static Border BuildChevron()
    {
        // The points 5,3 to 10,8 to 5,13 draw an open chevron centred vertically in the 16×16 box.
        // The 0.5,0.5 origin makes any render transform, such as a rotation, pivot about 8,8
        // instead of the top-left corner.
        var chevron = new Avalonia.Controls.Shapes.Path
        {
            Name = "Chevron",
            Data = Geometry.Parse("M 5,3 L 10,8 L 5,13"),
            StrokeThickness = 1.2,
            Width = 16d,
            Height = 16d,
            RenderTransformOrigin = new RelativePoint(0.5d, 0.5d, RelativeUnit.Relative)
        };
        // The stroke is bound to the resource rather than read once, so it follows theme or
        // resource changes.
        chevron.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty,
            chevron.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));

        // A transparent background, unlike a null one, makes the whole 16×16 area respond to the
        // pointer, not only the thin stroke.
        return new Border
        {
            Background = Brushes.Transparent,
            Child = chevron
        };
    }

    /// <summary>Items panel that lays the rows out in a virtualizing stack.</summary>
    private static readonly FuncTemplate<Panel?> RowsItemsPanel = new(() => new VirtualizingStackPanel());

    private sealed class HistoryEntry
    {
        public bool IsRemote;
        public string Path;
        public string? ShareId;
        public string? ShareName;
    }

    private sealed class PendingListing
    {
        public required string ShareId;
        // The share's display name, carried so the drill-down breadcrumb is
        // labelled by name rather than the opaque id.
        public string? ShareName;
        public required string SharePath;
        public bool IsNavigate;
        public DirectoryNode? Node;
    }

    /// <summary>
    /// Payload of a row drag-and-drop: the dragged rows plus the browser that
    /// owns them, so a drop in another container can tell a cross-machine drag
    /// (which must be copied) from an internal move (which may be moved).
    /// </summary>
    public sealed class DraggedRows
    {
        /// <summary>
        /// Both members are required and init-only, so every payload names its source browser and
        /// its rows when it is created.
        /// </summary>
        public required FileBrowserView From { get; init; }
        public required List<FileItem> Rows { get; init; }
    }
}
