using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using belmetro.avalonia.common;
using belmetro.avalonia.common.Columns;

namespace belmetro.avalonia.client.Controls;

/// <summary>
///     What BuildLayout builds the rows with, the list's menu, and dragging: rows out to the
///     other browser, a box over the empty part of the list to tick rows.
/// </summary>
public partial class FileBrowserView
{
    #region Builders

    private Control BuildExpanderTemplate(ToggleButton button, INameScope scope)
    {
        return BuildChevron();
    }

    private Panel BuildDirectoryTreePanel()
    {
        return RowsItemsPanel.Build()!;
    }

    private Panel BuildFileListPanel()
    {
        return RowsItemsPanel.Build()!;
    }

    /// <summary>A tree row: indented by depth, the expander, the icon and the name, with the folder's menu.</summary>
    private Control BuildDirectoryItem(DirectoryNode? node, INameScope scope)
    {
        // A container the list recycles is given no item for a moment.
        if (node is null)
        {
            return new Panel();
        }

        var expander = new ToggleButton
        {
            Focusable = false,
            [!ToggleButton.IsCheckedProperty] = new Binding(nameof(DirectoryNode.IsExpanded)) { Mode = BindingMode.TwoWay },
            [!IsVisibleProperty] = new Binding(nameof(DirectoryNode.CanExpand))
        };
        expander.Classes.Add("expander");

        var icon = RowIcon(node.Kind == DirectoryNodeKind.Drive ? DriveIcon : FolderIcon);
        Grid.SetColumn(icon, 1);
        var name = new TextBlock { Text = node.DisplayName, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 2);

        MenuItem Entry(string header, EventHandler<RoutedEventArgs> handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            return item;
        }

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("16,Auto,*"),
            Margin = new Thickness(node.Depth * 12, 0, 0, 0),
            Background = Brushes.Transparent,
            Children = { expander, icon, name },
            // The menu's entries find their folder in their DataContext.
            ContextMenu = new ContextMenu
            {
                DataContext = node,
                Items =
                {
                    Entry("Transfer", TreeTransfer_Click),
                    Entry("Create directory...", TreeCreate_Click),
                    Entry("Rename...", TreeRename_Click),
                    Entry("Delete", TreeDelete_Click)
                }
            }
        };
        row.DoubleTapped += TreeRow_DoubleTapped;
        return row;
    }

    /// <summary>A list row in the columns of the header: tick, icon and name, type, size, date modified.</summary>
    private Control BuildFileRow(FileItem? item, INameScope scope)
    {
        if (item is null)
        {
            return new Panel();
        }

        var tick = new CheckBox
        {
            MinWidth = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            // The ".." row keeps the tick's room without one.
            Opacity = item.IsSelectable ? 1 : 0,
            IsHitTestVisible = item.IsSelectable,
            [!ToggleButton.IsCheckedProperty] = new Binding(nameof(FileItem.Selected)) { Mode = BindingMode.TwoWay }
        };
        tick.PointerPressed += RowCheckBox_PointerPressed;
        tick.IsCheckedChanged += (_, _) =>
        {
            if (!_syncingTicks)
            {
                SyncSelectAllBox();
            }
        };

        TextBlock Cell(string text, int column, HorizontalAlignment alignment = HorizontalAlignment.Left)
        {
            var cell = new TextBlock
            {
                Text = text,
                Margin = new Thickness(4, 0, 6, 0),
                HorizontalAlignment = alignment,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(cell, column);
            return cell;
        }

        // The name fills what the tick and the icon leave of the first column.
        var name = new DockPanel { Children = { tick, RowIcon(item.IsDirectory ? FolderIcon : FileIcon), Cell(DisplayText.Clean(item.Name), 0) } };

        return new ColumnRow
        {
            ColumnDefinitions = new ColumnDefinitions("200,50,120,125,*"),
            Background = Brushes.Transparent,
            Children =
            {
                name,
                Cell(item.IsSelectable ? item.Type : string.Empty, 1),
                Cell(item.IsDirectory ? string.Empty : SizeText(item.Size), 2, HorizontalAlignment.Right),
                Cell(item.Modified == default ? string.Empty : item.Modified.ToString("yyyy-MM-dd HH:mm"), 3)
            }
        };
    }

    private const string FolderIcon = "M0,1 L5,1 L6.5,2.5 L14,2.5 L14,12 L0,12 Z";
    private const string FileIcon = "M1,0 L8,0 L12,4 L12,14 L1,14 Z";
    private const string DriveIcon = "M0,3 L14,3 L14,10 L0,10 Z M10,6 L12,6 L12,7.5 L10,7.5 Z";

    private static Control RowIcon(string data)
    {
        return new Avalonia.Controls.Shapes.Path
        {
            Width = 14,
            Height = 12,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new ImmutableSolidColorBrush(data == FolderIcon ? 0xFFE0B040u : data == DriveIcon ? 0xFF808080u : 0xFF9AA5B1u),
            Data = Geometry.Parse(data)
        };
    }

    private static string SizeText(long size)
    {
        return size < 1024 ? size + " B" : $"{(size + 1023) / 1024:N0} KB";
    }

    #endregion

    #region Menu and list handlers

    private void MenuTransferSelected_Click(object? sender, RoutedEventArgs e) => BtnTransfer_Click(sender, e);

    private void MenuDeleteSelected_Click(object? sender, RoutedEventArgs e) => _ = DeletePickedAsync();

    private void MenuRename_Click(object? sender, RoutedEventArgs e) => _ = RenameSelectedAsync();

    private void MenuEdit_Click(object? sender, RoutedEventArgs e) => EditSelected();

    private void MenuCreateDirectory_Click(object? sender, RoutedEventArgs e) => _ = CreateDirectoryAsync();

    private void MenuSelectAll_Click(object? sender, RoutedEventArgs e) => SetAllTicked(true);

    private void MenuDeselectAll_Click(object? sender, RoutedEventArgs e) => SetAllTicked(false);

    private void MenuInvertSelection_Click(object? sender, RoutedEventArgs e)
    {
        foreach (FileItem item in _items.Where(i => i.IsSelectable))
        {
            item.Selected = !item.Selected;
        }

        SyncSelectAllBox();
    }

    private void MenuTerminal_Click(object? sender, RoutedEventArgs e)
    {
        if (ShareId is not null)
        {
            TerminalRequested?.Invoke(this, ShareId, ShareName ?? ShareId, TerminalFolder());
        }
    }

    private void MenuLoginTerminal_Click(object? sender, RoutedEventArgs e)
    {
        if (ShareId is not null)
        {
            LoginTerminalRequested?.Invoke(this, ShareId, ShareName ?? ShareId, TerminalFolder());
        }
    }

    /// <summary>The header's box ticks every row unless all are ticked, then clears them.</summary>
    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        SetAllTicked(_items.Any(i => i.IsSelectable && !i.Selected));
    }

    /// <summary>A double click opens a folder row and edits a file row.</summary>
    private void FileList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not FileItem row)
        {
            return;
        }

        FileList.SelectedItem = row;

        if (!OpenSelectedRow())
        {
            EditSelected();
        }
    }

    #endregion

    #region Dragging

    private PointerPressedEventArgs? _press;
    private Point _pressAt;
    private bool _rubberBand;

    private void FileList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on the scroll bar is scrolling, not the start of a drag.
        bool onRows = (e.Source as Visual)?.FindAncestorOfType<ScrollBar>(true) is null;
        _press = onRows && e.GetCurrentPoint(FileList).Properties.IsLeftButtonPressed ? e : null;
        _pressAt = e.GetPosition(FileList);
    }

    /// <summary>
    ///     A drag that starts on a row carries the picked rows (or that row alone) to wherever they
    ///     are dropped; one that starts below the rows draws a box that ticks the rows it touches.
    /// </summary>
    private async void FileList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_press is not { } press || !e.GetCurrentPoint(FileList).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Point now = e.GetPosition(FileList);

        if (!_rubberBand && Math.Abs(now.X - _pressAt.X) + Math.Abs(now.Y - _pressAt.Y) < 6)
        {
            return;
        }

        if (!_rubberBand && (press.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is FileItem row)
        {
            _press = null;
            var rows = PickedRows();

            if (!rows.Contains(row))
            {
                rows = row.IsSelectable ? [row] : [];
            }

            if (rows.Count > 0)
            {
                var transfer = new DataTransfer();
                transfer.Add(DataTransferItem.Create(RowsFormat, new DraggedRows { From = this, Rows = rows }));
                await DragDrop.DoDragDropAsync(press, transfer, DragDropEffects.Copy);
            }

            return;
        }

        if (!_rubberBand)
        {
            _rubberBand = true;
            e.Pointer.Capture(FileList);
        }

        var box = new Rect(_pressAt, now).Normalize();
        Canvas.SetLeft(SelectionBox, box.X);
        Canvas.SetTop(SelectionBox, box.Y);
        SelectionBox.Width = box.Width;
        SelectionBox.Height = box.Height;
        SelectionBox.IsVisible = true;

        foreach (Control container in FileList.GetRealizedContainers())
        {
            if (container.DataContext is FileItem { IsSelectable: true } item && container.TranslatePoint(default, FileList) is { } at)
            {
                item.Selected = box.Intersects(new Rect(at, container.Bounds.Size));
            }
        }

        SyncSelectAllBox();
    }

    private void FileList_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _press = null;

        if (_rubberBand)
        {
            _rubberBand = false;
            SelectionBox.IsVisible = false;
            e.Pointer.Capture(null);
        }
    }

    private void Drop_Over(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(RowsFormat) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Rows dropped on a folder row or a tree folder go into it; dropped elsewhere, into the folder shown.</summary>
    private void Drop_Dropped(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer.TryGetValue(RowsFormat) is not { } dragged)
        {
            return;
        }

        e.Handled = true;
        string? folder = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext switch
        {
            DirectoryNode { IsPlaceholder: false } node => NodePath(node),
            FileItem { IsDirectory: true } row => row.FullPath,
            _ => null
        };
        RowsDropped?.Invoke(this, dragged, folder);
    }

    #endregion
}
