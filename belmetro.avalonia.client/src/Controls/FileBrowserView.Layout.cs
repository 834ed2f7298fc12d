/*
 * Builds this control's entire visual tree in code rather than markup. BuildLayout first registers
 * the resource and styles, then fills a three-row root grid: a toolbar, a pane area and a status
 * bar. The pane area holds a directory list, a splitter and a file list with a sortable, resizable
 * column header. It also wires click, selection, pointer and drag-and-drop events to the class's
 * handlers. Elements passed through the local Named helper are collected in one NameScope, which
 * is attached to the control and completed only as the last step, so name lookups work after
 * BuildLayout returns.
 */
#pragma warning disable 1591, 169, 219
#nullable disable
namespace belmetro.avalonia.client.Controls
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Controls.Templates;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Media.Transformation;
    using Avalonia.Styling;
    using belmetro.avalonia.common.Columns;


    /// <summary>
    /// FileBrowserView
    /// </summary>
    public partial class FileBrowserView : Avalonia.Controls.UserControl, belmetro.core.Common.IMessageReceiver, belmetro.avalonia.common.Columns.IColumnScope, System.IDisposable
    {
        /// <summary>
        /// Meant to run once per control. A second call would add the resource key and the styles
        /// again and replace Content.
        /// </summary>
        private void BuildLayout()
        {
            // Holds every element registered through Named. It is attached to the control only at
            // the end of the method.
            var nameScope = new NameScope();

            // Sets the element's Name and registers it under that same name, then returns it so
            // construction can stay inline. Each name must be unique within this scope.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // Takes a packed ARGB value whose top byte is alpha. For example, 0x00FFFFFF is fully
            // transparent, and 0x40808080 is gray at alpha 64/255, about 25% opacity.
            static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

            // Builds a vector icon from path-markup data. Stretch.Uniform scales the geometry into
            // width by height without distorting its aspect ratio.
            static Path Icon(uint fill, double width, double height, string data) => new Path
            {
                Fill = Brush(fill),
                Stretch = Stretch.Uniform,
                Width = width,
                Height = height,
                Data = Geometry.Parse(data)
            };

            // Must be added before the list item style. FindResource below reads the value once,
            // when that setter is created, so changing this resource later does not change row
            // height.
            Resources.Add("RowHeight", 22d);

            // Gives ToggleButtons with the "expander" class a fixed 16 by 16 size and replaces
            // their template with the one built by BuildExpanderTemplate.
            var expanderStyle = new Style(x => x.OfType<ToggleButton>().Class("expander"));
            expanderStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 16d));
            expanderStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 16d));
            expanderStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(BuildExpanderTemplate)));
            Styles.Add(expanderStyle);

            // Reaches inside the expander template. It rotates the Path named "Chevron" by 90
            // degrees while the toggle is checked, so it only takes effect if the template names
            // its path exactly "Chevron".
            var chevronStyle = new Style(x => x.OfType<ToggleButton>().Class("expander").Class(":checked").Template().OfType<Path>().Name("Chevron"));
            chevronStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("rotate(90deg)")));
            Styles.Add(chevronStyle);

            // Makes list rows compact. Setting MinHeight to 0 is needed so the fixed 22 height can
            // go below any larger minimum from the theme.
            var listItemStyle = new Style(x => x.OfType<ListBoxItem>());
            listItemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 0, 2, 0)));
            listItemStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            listItemStyle.Setters.Add(new Setter(Layoutable.HeightProperty, this.FindResource("RowHeight")));
            listItemStyle.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            Styles.Add(listItemStyle);

            // Flat toolbar buttons with a fixed 24 by 26 size. The background and border brushes
            // are fully transparent, so only the icon shows.
            var toolStyle = new Style(x => x.OfType<Button>().Class("tool"));
            toolStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush(0x00FFFFFFu)));
            toolStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            toolStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brush(0x00FFFFFFu)));
            toolStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));
            toolStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 24d));
            toolStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 26d));
            toolStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 26d));
            toolStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            toolStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            toolStyle.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            Styles.Add(toolStyle);

            // Tints the ContentPresenter inside a tool button's template with translucent gray
            // while the pointer is over it. This is the only hover feedback the flat tool buttons
            // get.
            var toolHoverStyle = new Style(x => x.OfType<Button>().Class("tool").Class(":pointerover").Template().OfType<ContentPresenter>());
            toolHoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brush(0x20808080u)));
            Styles.Add(toolHoverStyle);

            // Row heights are 42 for the toolbar, the remaining space for the panes, and 24 for
            // the status bar.
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("42,*,24") };
            Content = rootGrid;

            // Toolbar
            var toolbarGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,30"),
                Margin = new Thickness(4, 7, 4, 7)
            };
            Grid.SetRow(toolbarGrid, 0);
            Grid.SetColumnSpan(toolbarGrid, 2);
            rootGrid.Children.Add(toolbarGrid);

            // Sits in the Auto column, so the path box in the star column takes whatever width
            // these buttons leave.
            var navPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
            Grid.SetColumn(navPanel, 0);
            toolbarGrid.Children.Add(navPanel);

            var btnToggleTree = Named(new Button(), "btnToggleTree");
            btnToggleTree.Classes.Add("tool");
            ToolTip.SetTip(btnToggleTree, "Hide folder view");
            btnToggleTree.Click += BtnToggleTree_Click;
            btnToggleTree.Content = Icon(0xFF808080u, 11, 13, "M0,0 L2,0 L2,13 L0,13 Z M4,1 L11,1 L11,3 L4,3 Z M4,6 L11,6 L11,8 L4,8 Z M4,11 L11,11 L11,13 L4,13 Z");
            navPanel.Children.Add(btnToggleTree);

            var btnBack = Named(new Button(), "btnBack");
            btnBack.Classes.Add("tool");
            ToolTip.SetTip(btnBack, "Back");
            // Back and Forward start disabled, and nothing in this method enables them.
            btnBack.IsEnabled = false;
            btnBack.Click += BtnBack_Click;
            btnBack.Content = Icon(0xFF606060u, 9, 10, "M9,0 L9,10 L0,5 Z");
            navPanel.Children.Add(btnBack);

            var btnForward = Named(new Button(), "btnForward");
            btnForward.Classes.Add("tool");
            ToolTip.SetTip(btnForward, "Forward");
            btnForward.IsEnabled = false;
            btnForward.Click += BtnForward_Click;
            btnForward.Content = Icon(0xFF606060u, 9, 10, "M0,0 L0,10 L9,5 Z");
            navPanel.Children.Add(btnForward);

            // Read-only, so it only displays the current path. Its 26 height matches the tool
            // buttons beside it.
            var tbPath = Named(new TextBox(), "tbPath");
            Grid.SetColumn(tbPath, 1);
            tbPath.Margin = new Thickness(4, 0, 0, 0);
            tbPath.Height = 26;
            tbPath.MinHeight = 26;
            tbPath.FontSize = 12;
            tbPath.Padding = new Thickness(6, 0, 6, 0);
            tbPath.VerticalAlignment = VerticalAlignment.Center;
            tbPath.VerticalContentAlignment = VerticalAlignment.Center;
            tbPath.IsReadOnly = true;
            tbPath.Text = "";
            toolbarGrid.Children.Add(tbPath);

            var btnRefresh = Named(new Button(), "btnRefresh");
            Grid.SetColumn(btnRefresh, 2);
            btnRefresh.Classes.Add("tool");
            ToolTip.SetTip(btnRefresh, "Refresh");
            btnRefresh.Margin = new Thickness(3, 0, 0, 0);
            btnRefresh.Click += BtnRefresh_Click;
            btnRefresh.Content = Icon(0xFF606060u, 13, 13, "M8,1 A7,7 0 1 1 1,8 L3,8 A5,5 0 1 0 8,3 Z M8,0 L12,3 L8,6 Z");
            toolbarGrid.Children.Add(btnRefresh);

            // Panes
            var paneGrid = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("180,4,*") }, "PaneGrid");
            Grid.SetRow(paneGrid, 1);
            rootGrid.Children.Add(paneGrid);

            // A single-selection ListBox of DirectoryNode items. Its panel and item visuals come
            // from BuildDirectoryTreePanel and BuildDirectoryItem. It shares the drag-over and
            // drop handlers with the file list.
            var directoryTree = Named(new ListBox(), "DirectoryTree");
            Grid.SetColumn(directoryTree, 0);
            directoryTree.Classes.Add("tree");
            directoryTree.SelectionMode = SelectionMode.Single;
            directoryTree.BorderThickness = new Thickness(1, 1, 1, 1);
            directoryTree.BorderBrush = Brush(0x40808080u);
            ScrollViewer.SetHorizontalScrollBarVisibility(directoryTree, ScrollBarVisibility.Auto);
            DragDrop.SetAllowDrop(directoryTree, true);
            directoryTree.AddHandler(DragDrop.DragOverEvent, Drop_Over);
            directoryTree.AddHandler(DragDrop.DropEvent, Drop_Dropped);
            directoryTree.SelectionChanged += DirectoryTree_SelectionChanged;
            directoryTree.ItemsPanel = new FuncTemplate<Panel>(BuildDirectoryTreePanel);
            directoryTree.ItemTemplate = new FuncDataTemplate<DirectoryNode>(BuildDirectoryItem);
            paneGrid.Children.Add(directoryTree);

            // Resizes the columns on either side of column 1. The transparent brush keeps the
            // 4-wide strip hit-testable even though nothing is drawn.
            var splitter = new GridSplitter
            {
                ResizeDirection = GridResizeDirection.Columns,
                Background = Brush(0x00FFFFFFu)
            };
            Grid.SetColumn(splitter, 1);
            paneGrid.Children.Add(splitter);

            var fileBorder = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                BorderBrush = Brush(0x40808080u)
            };
            Grid.SetColumn(fileBorder, 2);
            paneGrid.Children.Add(fileBorder);

            // The Auto row holds the column header and the star row holds the file list.
            var fileGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            fileBorder.Child = fileGrid;

            var headerBorder = new Border
            {
                Background = Brush(0x18808080u),
                BorderBrush = Brush(0x40808080u),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(headerBorder, 0);
            fileGrid.Children.Add(headerBorder);

            // Defines five header columns: 200 for name, 50 for type, 120 for size, 125 for
            // modified, and the remainder. The right margin of 16 leaves room opposite the file
            // list's always-visible vertical scrollbar.
            var headerRow = new ColumnRow
            {
                Margin = new Thickness(0, 0, 16, 0),
                Height = 24,
                ColumnDefinitions = new ColumnDefinitions("200,50,120,125,*")
            };
            headerBorder.Child = headerRow;

            var namePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(4, 0, 0, 0)
            };
            Grid.SetColumn(namePanel, 0);
            headerRow.Children.Add(namePanel);

            // Three-state so it can show a mixed state. It reacts on Click, not on IsChecked
            // changes.
            var chkSelectAll = Named(new CheckBox(), "chkSelectAll");
            chkSelectAll.MinWidth = 0;
            chkSelectAll.Padding = new Thickness(0, 0, 0, 0);
            chkSelectAll.Margin = new Thickness(0, 0, 4, 0);
            chkSelectAll.VerticalAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(chkSelectAll, "Select all");
            chkSelectAll.IsThreeState = true;
            chkSelectAll.Click += SelectAll_Click;
            namePanel.Children.Add(chkSelectAll);

            // Creates a flat header button that calls Header_Click. Tag carries the key that
            // handler receives, which may differ from the label: "Date modified" carries
            // "Modified".
            Button Header(string name, string content, string tag, Thickness padding, HorizontalAlignment contentAlignment)
            {
                var header = Named(new Button(), name);
                header.Content = content;
                header.Background = Brush(0x00FFFFFFu);
                header.BorderThickness = new Thickness(0, 0, 0, 0);
                header.Padding = padding;
                header.HorizontalContentAlignment = contentAlignment;
                header.Click += Header_Click;
                header.Tag = tag;
                return header;
            }

            // Placed in namePanel next to the select-all checkbox, so both share column 0. The
            // other headers go directly into headerRow.
            var hdrName = Header("hdrName", "Name", "Name", new Thickness(0, 0, 0, 0), HorizontalAlignment.Left);
            namePanel.Children.Add(hdrName);

            var hdrType = Header("hdrType", "Type", "Type", new Thickness(2, 0, 0, 0), HorizontalAlignment.Left);
            Grid.SetColumn(hdrType, 1);
            hdrType.HorizontalAlignment = HorizontalAlignment.Stretch;
            headerRow.Children.Add(hdrType);

            // The right padding of 6 and right alignment suit a right-aligned size column.
            var hdrSize = Header("hdrSize", "Size", "Size", new Thickness(0, 0, 6, 0), HorizontalAlignment.Right);
            Grid.SetColumn(hdrSize, 2);
            hdrSize.HorizontalAlignment = HorizontalAlignment.Stretch;
            headerRow.Children.Add(hdrSize);

            var hdrModified = Header("hdrModified", "Date modified", "Modified", new Thickness(4, 0, 0, 0), HorizontalAlignment.Left);
            Grid.SetColumn(hdrModified, 3);
            hdrModified.HorizontalAlignment = HorizontalAlignment.Stretch;
            headerRow.Children.Add(hdrModified);

            // Adds grips for columns 0 through 3 only. Index tells each grip which column it
            // resizes, and the final star column gets no grip.
            for (int index = 0; index < 4; index++)
            {
                var grip = new ColumnGrip { Index = index };
                Grid.SetColumn(grip, index);
                headerRow.Children.Add(grip);
            }

            // Allows multiple selection. Double-tap, pointer movement, selection and drop events
            // go to the class's handlers.
            var fileList = Named(new ListBox(), "FileList");
            Grid.SetRow(fileList, 1);
            fileList.SelectionMode = SelectionMode.Multiple;
            fileList.BorderThickness = new Thickness(0, 0, 0, 0);
            fileList.DoubleTapped += FileList_DoubleTapped;
            fileList.PointerMoved += FileList_PointerMoved;
            DragDrop.SetAllowDrop(fileList, true);
            fileList.AddHandler(DragDrop.DragOverEvent, Drop_Over);
            fileList.AddHandler(DragDrop.DropEvent, Drop_Dropped);
            fileList.SelectionChanged += FileList_SelectionChanged;
            // Disabling horizontal scrolling forces rows to fit the width. The vertical bar is
            // always shown, so the available width does not jump when content starts to overflow.
            ScrollViewer.SetHorizontalScrollBarVisibility(fileList, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(fileList, ScrollBarVisibility.Visible);

            // MenuEntry appends each item to this flyout in call order, so the order of the calls
            // below is the menu order.
            var menu = new MenuFlyout();

            MenuItem MenuEntry(string header, EventHandler<RoutedEventArgs> handler)
            {
                var item = new MenuItem { Header = header };
                item.Click += handler;
                menu.Items.Add(item);
                return item;
            }

            MenuEntry("Transfer selected", MenuTransferSelected_Click);
            MenuEntry("Delete selected (Del)", MenuDeleteSelected_Click);
            MenuEntry("Rename (F2)", MenuRename_Click);
            // Registered by name so it can be found later. The two terminal entries that follow
            // start hidden.
            Named(MenuEntry("Edit (F4)", MenuEdit_Click), "menuEdit");
            var menuTerminal = Named(MenuEntry("Open terminal here", MenuTerminal_Click), "menuTerminal");
            menuTerminal.IsVisible = false;
            var menuLoginTerminal = Named(MenuEntry("Open login terminal here...", MenuLoginTerminal_Click), "menuLoginTerminal");
            menuLoginTerminal.IsVisible = false;
            MenuEntry("Create directory (Alt+D)", MenuCreateDirectory_Click);
            // Divides the file actions above from the selection commands below.
            menu.Items.Add(new Separator());
            MenuEntry("Select All (Ctrl+A)", MenuSelectAll_Click);
            MenuEntry("Deselect All (Ctrl+Shift+A)", MenuDeselectAll_Click);
            MenuEntry("Invert Selection (Ctrl+I)", MenuInvertSelection_Click);

            fileList.ContextFlyout = menu;
            fileList.ItemsPanel = new FuncTemplate<Panel>(BuildFileListPanel);
            fileList.ItemTemplate = new FuncDataTemplate<FileItem>(BuildFileRow);
            fileGrid.Children.Add(fileList);

            // Shares the file list's row and is added after it, so it draws on top.
            // IsHitTestVisible false lets pointer input pass through to the list, and ClipToBounds
            // keeps the rectangle inside the row.
            var selectionCanvas = new Canvas
            {
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            Grid.SetRow(selectionCanvas, 1);
            fileGrid.Children.Add(selectionCanvas);

            // Starts hidden. The fill uses alpha 0x33 for a translucent box with an opaque outline
            // of the same color.
            var selectionBox = Named(new Rectangle(), "SelectionBox");
            selectionBox.IsVisible = false;
            selectionBox.Fill = Brush(0x330078D7u);
            selectionBox.Stroke = Brush(0xFF0078D7u);
            selectionBox.StrokeThickness = 1;
            selectionCanvas.Children.Add(selectionBox);

            // Spans all three pane columns and is added last to paneGrid, so when visible it
            // covers both panes. Its non-null background also makes it catch pointer input over
            // them.
            var disconnectedOverlay = Named(new Border(), "DisconnectedOverlay");
            Grid.SetColumn(disconnectedOverlay, 0);
            Grid.SetColumnSpan(disconnectedOverlay, 3);
            disconnectedOverlay.Background = Brush(0x20000000u);
            disconnectedOverlay.IsVisible = false;
            paneGrid.Children.Add(disconnectedOverlay);

            var lblDisconnected = Named(new TextBlock(), "lblDisconnected");
            lblDisconnected.Text = "Not connected";
            lblDisconnected.HorizontalAlignment = HorizontalAlignment.Center;
            lblDisconnected.VerticalAlignment = VerticalAlignment.Center;
            lblDisconnected.FontSize = 14;
            lblDisconnected.Foreground = Brush(0xFF808080u);
            disconnectedOverlay.Child = lblDisconnected;

            // Status bar
            var statusGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(10, 0, 6, 0)
            };
            Grid.SetRow(statusGrid, 2);
            rootGrid.Children.Add(statusGrid);

            var lblCount = Named(new TextBlock(), "lblCount");
            Grid.SetColumn(lblCount, 0);
            lblCount.Text = "";
            lblCount.VerticalAlignment = VerticalAlignment.Center;
            statusGrid.Children.Add(lblCount);

            // Starts empty with a gray foreground. The 8 right margin separates it from the
            // Transfer button.
            var lblBusy = Named(new TextBlock(), "lblBusy");
            Grid.SetColumn(lblBusy, 1);
            lblBusy.Text = "";
            lblBusy.VerticalAlignment = VerticalAlignment.Center;
            lblBusy.Margin = new Thickness(0, 0, 8, 0);
            lblBusy.Foreground = Brush(0xFF808080u);
            statusGrid.Children.Add(lblBusy);

            var btnTransfer = Named(new Button(), "btnTransfer");
            Grid.SetColumn(btnTransfer, 2);
            btnTransfer.Content = "Transfer";
            btnTransfer.Height = 20;
            btnTransfer.MinHeight = 20;
            btnTransfer.Padding = new Thickness(8, 0, 8, 0);
            btnTransfer.VerticalAlignment = VerticalAlignment.Center;
            btnTransfer.VerticalContentAlignment = VerticalAlignment.Center;
            btnTransfer.Click += BtnTransfer_Click;
            statusGrid.Children.Add(btnTransfer);

            // Attaches the scope to the control and then completes it. After Complete, no further
            // names can be registered, so every Named call must come before this point.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
