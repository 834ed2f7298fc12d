/*
 * Builds the window's whole control tree in code: the title and size, shared styles, an account
 * toolbar, local and remote file browsers side by side, a resizable bottom area with Transfers,
 * Speed, Log and Tunnels tabs plus a status bar, and a hidden account-editing overlay. Small local
 * helpers create the repeated controls. The helpers that take a name register the control in one
 * name scope and wire its Click or change event straight to a handler method on the window. Item
 * and panel templates are not built here; they are handed to deferred factories. The scope is
 * attached to the window and completed only at the very end, so every control must be named before
 * the last two statements.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using belmetro.avalonia.common.Columns;
#nullable disable
#pragma warning disable 1591

namespace belmetro.avalonia.client
{
    public partial class MainWindow
    {
        /// <summary>
        /// Takes the window to fill and the service provider used to build the markup context, adds
        /// entries to root.Styles and replaces root.Content. It is declared unsafe because the
        /// Deferred helper takes a function pointer.
        /// </summary>
        private static unsafe void PopulateLayout(IServiceProvider serviceProvider, MainWindow root)
        {
            // The context ties the window to its avares resource address. It supplies the name
            // scope and base URI used below, and it is captured by every deferred template
            // factory.
            var context = new CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow>(serviceProvider, new object[] { CompiledAvaloniaXaml.kj.km.Singleton }, "avares://belmetro.avalonia.client/MainWindow.axaml");
            // Both roots point at the window itself, so anything resolved through the context
            // later, such as deferred template content, sees the window as its root.
            context.RootObject = root;
            context.IntermediateRoot = root;
            INameScope nameScope = context.AvaloniaNameScope;
            // The base URI comes from the context; the FontFamily created in BinButton resolves
            // against it.
            Uri baseUri = ((IUriContext)context).BaseUri;

            // Sets Name and registers the element under the same string, then returns it so it can
            // be used inline inside object initializers. Register throws if the name is already
            // taken by another element, and it refuses new names once the scope is completed, so
            // each name here must be unique and registered before the final Complete call.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // Wraps a pointer to a static build method in a deferred factory bound to this
            // context. The controls it describes are created each time the template is applied,
            // not now. It is used for the account and default-action item templates, the transfer
            // list's items panel and both transfer item templates.
            object Deferred(delegate*<IServiceProvider, object> build)
                => XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)build, context);

            // Creates a named toolbar button, 22 pixels high with text content, and attaches the
            // given Click handler after naming it.
            Button ToolbarButton(string name, string text, EventHandler<RoutedEventArgs> handler)
            {
                var button = Named(new Button { Content = text, Height = 22, Padding = new Thickness(6, 1, 6, 1) }, name);
                button.Click += handler;
                return button;
            }

            // Creates a named, icon-only button with the "bin" class, which is what lets the two
            // bin styles scoped to the filter bar reach it. The comma-separated font list is a
            // fallback list, so the first installed family draws the glyph. The tooltip is the
            // only readable label the button has.
            Button BinButton(string name, string tip, EventHandler<RoutedEventArgs> handler)
            {
                var button = Named(new Button
                {
                    Classes = { "bin" },
                    Content = "\uE74D",
                    FontFamily = new FontFamily(baseUri, "Segoe MDL2 Assets,Segoe UI Symbol"),
                }, name);
                ToolTip.SetTip(button, tip);
                button.Click += handler;
                return button;
            }

            // The initial IsChecked value is set in the initializer before TransferFilter_Changed
            // is attached, so building the box raises no event; only later changes do. Every
            // filter check box shares this one handler.
            CheckBox FilterCheckBox(string name, string text, bool isChecked)
            {
                var checkBox = Named(new CheckBox { Content = text, IsChecked = isChecked, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center }, name);
                checkBox.IsCheckedChanged += root.TransferFilter_Changed;
                return checkBox;
            }

            // Creates a named label that starts at "(0)"; because it is registered, it can be
            // found by name and its text rewritten.
            TextBlock CountLabel(string name)
                => Named(new TextBlock { Text = "(0)", VerticalAlignment = VerticalAlignment.Center }, name);

            // Builds a horizontal group with 2-pixel spacing whose children keep the order given,
            // so each filter reads bin button, check box, count.
            StackPanel FilterGroup(params Control[] children)
            {
                var group = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                group.Children.AddRange(children);
                return group;
            }

            // Menu items are not registered in the name scope, so nothing can look them up by
            // name. A shared handler sees only the sender, which is why the speed-limit entries
            // below also carry a Tag.
            MenuItem MenuEntry(string header, EventHandler<RoutedEventArgs> handler)
            {
                var item = new MenuItem { Header = header };
                item.Click += handler;
                return item;
            }

            // Creates a named popup button at least 80 pixels wide with centered content, so
            // Cancel, Save and Connect line up at an equal minimum width.
            Button DialogButton(string name, string text, EventHandler<RoutedEventArgs> handler)
            {
                var button = Named(new Button { Content = text, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center }, name);
                button.Click += handler;
                return button;
            }

            // This is the starting size. With a height of 650, the fixed main rows below leave 650
            // - 30 - 6 - 226 = 388 pixels for the file browsers.
            root.Title = "BelmeTro Client";
            root.Height = 650;
            root.Width = 900;

            // The hdr style is used by the header text blocks built below. The cell style has
            // identical setters, so text in either class is centered vertically, gets 2-pixel side
            // margins and is cut with an ellipsis when too narrow.
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hdr"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0)),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                },
            });
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cell"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0)),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                },
            });
            // Fixes list items with the transfer class at 22 pixels high with no padding.
            // MinHeight is reset to 0 because a larger minimum would win over the 22-pixel Height
            // in layout.
            root.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("transfer"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(Layoutable.HeightProperty, 22d),
                },
            });
            // The jobtitle, jobdim and jobnum classes share centering and ellipsis trimming.
            // jobtitle adds semi-bold weight, and jobdim adds an 11-point size at 0.75 opacity.
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("jobtitle"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                },
            });
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("jobdim"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(Visual.OpacityProperty, 0.75),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                },
            });
            // Matches only text blocks that carry both jobdim and failed. It is added after the
            // plain jobdim style, so for such blocks its opacity of 1 replaces 0.75, and a fixed
            // foreground brush is added.
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("jobdim").Class("failed"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(4294901760u)),
                    new Setter(Visual.OpacityProperty, 1d),
                },
            });
            // Right-aligns the text and leaves a 6-pixel gap on the right.
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("jobnum"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                },
            });
            // Fixes expander buttons at 20 by 20 pixels. The minimum sizes are zeroed so a theme
            // minimum cannot enlarge them, padding and border are removed, and the content is
            // centered in both directions.
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("expander"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 20d),
                    new Setter(Layoutable.HeightProperty, 20d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
            // Matches only TabItems that are children of the TabControl whose Name is BottomTabs,
            // so it depends on the name given to bottomTabs below; renaming that control silently
            // drops this style. Setting MinHeight and Height both to 26 keeps the tab headers at
            // exactly 26 pixels.
            root.Styles.Add(new Style(x => x.OfType<TabControl>().Name("BottomTabs").Child().OfType<TabItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(Layoutable.MinHeightProperty, 26d),
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });

            // Account toolbar
            var btnEditAccounts = ToolbarButton("btnEditAccounts", "Edit Accounts", root.BtnEditAccounts_Click);
            // The account picker is between 140 and 280 pixels wide. Its deferred item template
            // declares ClientProfile as its data type, so it is meant for items of that type.
            var cbAccounts = Named(new ComboBox
            {
                MinWidth = 140,
                MaxWidth = 280,
                Height = 22,
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(global::belmetro.server.FileServer.ClientProfileManager.ClientProfile),
                    Content = Deferred(&XamlClosure_2.Build_1),
                },
            }, "cbAccounts");
            // This button's text starts as "Connect"; the shared Click handler is the same
            // whatever the text shows.
            var btnConnectDisconnect = ToolbarButton("btnConnectDisconnect", "Connect", root.BtnConnectDisconnect_Click);
            var btnChangePassword = ToolbarButton("btnChangePassword", "Change Password", root.BtnChangePassword_Click);
            // Change Password starts disabled, and nothing in this method enables it.
            btnChangePassword.IsEnabled = false;
            var btnVnc = ToolbarButton("btnVnc", "Server Desktop", root.BtnVnc_Click);
            var btnRdp = ToolbarButton("btnRdp", "Remote Desktop (RDP)...", root.BtnRdp_Click);

            // This toolbar sits in the 30-pixel row 0 of the main grid with a 4-pixel top and left
            // margin; its children appear left to right in the order listed.
            var accountBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(4, 4, 0, 0),
                Children = { btnEditAccounts, cbAccounts, btnConnectDisconnect, btnChangePassword, btnVnc, btnRdp },
            };
            Grid.SetRow(accountBar, 0);

            // Local and remote file browsers
            var localFilebrowser = Named(new global::belmetro.avalonia.client.Controls.FileBrowserView { IsLocal = true }, "LocalFilebrowser");
            // The local browser takes the left star column, the splitter the 4-pixel middle column
            // and the remote browser the right star column. Both stars weigh 1, so at a width of
            // 900 each browser starts at (900 - 4) / 2 = 448 pixels.
            Grid.SetColumn(localFilebrowser, 0);
            var browserSplitter = new GridSplitter
            {
                ResizeDirection = GridResizeDirection.Columns,
                Background = new ImmutableSolidColorBrush(16777215u),
            };
            Grid.SetColumn(browserSplitter, 1);
            var remoteFileBrowser = Named(new global::belmetro.avalonia.client.Controls.FileBrowserView { IsLocal = false }, "RemoteFileBrowser");
            Grid.SetColumn(remoteFileBrowser, 2);

            var browserGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(4, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star),
                },
                Children = { localFilebrowser, browserSplitter, remoteFileBrowser },
            };
            // The browsers go in the main grid's star row, which has a MinHeight of 150.
            Grid.SetRow(browserGrid, 1);

            // This splitter sits in the 6-pixel row 2. PreviousAndNext makes a drag resize rows 1
            // and 3 together. Dragging it down 50 pixels, for example, takes row 3 from 226 to 176
            // and gives those 50 pixels to row 1. The drag stops at row 3's MinHeight of 136 or
            // row 1's MinHeight of 150.
            var rowSplitter = new GridSplitter
            {
                ResizeDirection = GridResizeDirection.Rows,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(1619034240u),
            };
            Grid.SetRow(rowSplitter, 2);
            ToolTip.SetTip(rowSplitter, "Drag to resize the folder views and the transfer list");

            // Transfer settings
            var tbParallelTransfers = Named(new TextBox
            {
                Width = 36,
                Height = 22,
                MinHeight = 22,
                Margin = new Thickness(5, 0, 0, 0),
                MaxLength = 3,
                Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = "5",
            }, "tbParallelTransfers");
            // The initial text "5" is set before ParallelTransfers_Changed is attached, so the
            // handler sees only later edits. MaxLength limits typed input to three characters.
            tbParallelTransfers.TextChanged += root.ParallelTransfers_Changed;

            // The default-action combo gets its entries elsewhere. Its deferred template declares
            // FileExistIntentItem as its data type.
            var cbDefaultAction = Named(new ComboBox
            {
                Width = 118,
                Height = 22,
                MinHeight = 22,
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                ItemTemplate = new DataTemplate
                {
                    DataType = typeof(global::belmetro.avalonia.client.ViewModels.FileExistIntentItem),
                    Content = Deferred(&XamlClosure_2.Build_2),
                },
            }, "cbDefaultAction");

            // Pause is created disabled, with a fixed width of 100 pixels and no padding so its
            // text fits the 22-pixel height.
            var btnPause = Named(new Button
            {
                Content = "Pause",
                Width = 100,
                Height = 22,
                MinHeight = 22,
                Margin = new Thickness(15, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsEnabled = false,
            }, "btnPause");

            // These labels and inputs form row 0, 24 pixels high, of the Transfers tab content.
            var settingsBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Children =
                {
                    new TextBlock { Text = "Parallel Transfers", VerticalAlignment = VerticalAlignment.Center },
                    tbParallelTransfers,
                    new TextBlock { Text = "Default Action", Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                    cbDefaultAction,
                    btnPause,
                },
            };
            Grid.SetRow(settingsBar, 0);

            // Transfer filters
            var filterBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 16,
                Margin = new Thickness(5, 0, 0, 0),
                Styles =
                {
                    new Style(x => x.OfType<Button>().Class("bin"))
                    {
                        // Both bin styles live in the filter bar's own Styles, so only bin buttons
                        // inside this bar pick them up. This one makes them 18 by 18 pixels with
                        // zeroed minimums, no padding or border, and a fixed foreground. The next
                        // style reaches into the button template's ContentPresenter while the
                        // pointer is over the button, replacing the theme's hover background and
                        // foreground.
                        Setters =
                        {
                            new Setter(Layoutable.WidthProperty, 18d),
                            new Setter(Layoutable.HeightProperty, 18d),
                            new Setter(Layoutable.MinWidthProperty, 0d),
                            new Setter(Layoutable.MinHeightProperty, 0d),
                            new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                            new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)),
                            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                            new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4285098345u)),
                            new Setter(TemplatedControl.FontSizeProperty, 12d),
                            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                        },
                    },
                    new Style(x => x.OfType<Button>().Class("bin").Class(":pointerover").Template().OfType<ContentPresenter>())
                    {
                        Setters =
                        {
                            new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)),
                            new Setter(TextElement.ForegroundProperty, new ImmutableSolidColorBrush(4293398819u)),
                        },
                    },
                },
            };
            // There are five groups in a fixed order. Active has no bin button, and Completed
            // starts unchecked while the rest start checked. Each check box and count label has
            // its own name, and each bin button has its own handler.
            filterBar.Children.Add(FilterGroup(
                FilterCheckBox("chkActive", "Active transfers", true),
                CountLabel("lblCountActive")));
            filterBar.Children.Add(FilterGroup(
                BinButton("binPending", "Remove Pending Transfers", root.BinPending_Click),
                FilterCheckBox("chkPending", "Pending transfers", true),
                CountLabel("lblCountPending")));
            filterBar.Children.Add(FilterGroup(
                BinButton("binStopped", "Remove Stopped Transfers", root.BinStopped_Click),
                FilterCheckBox("chkStopped", "Stopped transfers", true),
                CountLabel("lblCountStopped")));
            filterBar.Children.Add(FilterGroup(
                BinButton("binCompleted", "Remove Completed Transfers", root.BinCompleted_Click),
                FilterCheckBox("chkCompleted", "Completed", false),
                CountLabel("lblCountCompleted")));
            filterBar.Children.Add(FilterGroup(
                BinButton("binFailed", "Remove Failed Transfers", root.BinFailed_Click),
                FilterCheckBox("chkFailed", "Failed transfers", true),
                CountLabel("lblCountFailed")));
            // The filter bar takes the 22-pixel row 1 of the Transfers content.
            Grid.SetRow(filterBar, 1);

            // Transfer list header
            var headerRow = new ColumnRow
            {
                Margin = new Thickness(0, 0, 16, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition(40, GridUnitType.Pixel),
                    new ColumnDefinition(100, GridUnitType.Pixel),
                    new ColumnDefinition(120, GridUnitType.Pixel),
                    new ColumnDefinition(60, GridUnitType.Pixel),
                    new ColumnDefinition(70, GridUnitType.Pixel),
                    new ColumnDefinition(70, GridUnitType.Pixel),
                    new ColumnDefinition(80, GridUnitType.Pixel),
                    new ColumnDefinition(80, GridUnitType.Pixel),
                    new ColumnDefinition(70, GridUnitType.Pixel),
                    new ColumnDefinition(60, GridUnitType.Pixel),
                    new ColumnDefinition(100, GridUnitType.Pixel),
                    new ColumnDefinition(100, GridUnitType.Pixel),
                    new ColumnDefinition(100, GridUnitType.Pixel),
                },
            };
            // headers[i] goes to column i, so the 13 names line up with the 13 column definitions.
            // A header added without a matching definition would land in the last column, because
            // Grid clamps out-of-range column indexes. The widths sum to 1050 pixels, more than
            // the starting window width of 900.
            string[] headers = { "#", "Status", "Size", "Progress", "Duration", "ETA", "Cur. Speed", "Avg. Speed", "Speed Limit", "Direction", "File Name", "Src. Dir", "Dest. Dir" };
            for (int column = 0; column < headers.Length; column++)
            {
                var header = new TextBlock { Classes = { "hdr" }, Text = headers[column] };
                Grid.SetColumn(header, column);
                headerRow.Children.Add(header);
            }
            // Grips are placed only in columns 0 through 11, each with an Index equal to its
            // column, so the thirteenth column, Dest. Dir, has none. They are added after the
            // headers, so each grip draws above the header text in its cell.
            for (int column = 0; column < 12; column++)
            {
                var grip = new ColumnGrip { Index = column };
                Grid.SetColumn(grip, column);
                headerRow.Children.Add(grip);
            }

            // The header strip fills the 22-pixel row 0 of the transfer area, with 1-pixel lines
            // above and below.
            var headerBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(411074688u),
                BorderBrush = new ImmutableSolidColorBrush(1082163328u),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Child = headerRow,
            };
            Grid.SetRow(headerBorder, 0);

            // Transfer list
            var transferGrid = Named(new ListBox
            {
                BorderThickness = new Thickness(0, 0, 0, 0),
                SelectionMode = SelectionMode.Multiple,
            }, "transferGrid");
            // The list fills the star row under the header. Multiple selection mode means each
            // click toggles an item instead of replacing the selection.
            Grid.SetRow(transferGrid, 1);
            transferGrid.PointerPressed += root.TransferGrid_PointerPressed;
            ScrollViewer.SetHorizontalScrollBarVisibility(transferGrid, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(transferGrid, ScrollBarVisibility.Auto);

            // Every entry shares SpeedLimit_Click, so the Tag string is the only value that
            // differs between them. The Mbit entries carry their number, and Unlimited carries
            // "0".
            var speedLimitMenu = new MenuItem { Header = "Speed Limit" };
            (string Header, string Tag)[] speedLimits =
            {
                ("1Mbit", "1"), ("5Mbit", "5"), ("10Mbit", "10"), ("25Mbit", "25"), ("50Mbit", "50"),
                ("100Mbit", "100"), ("200Mbit", "200"), ("500Mbit", "500"), ("Unlimited", "0"),
            };
            foreach (var (header, tag) in speedLimits)
            {
                var item = MenuEntry(header, root.SpeedLimit_Click);
                item.Tag = tag;
                speedLimitMenu.Items.Add(item);
            }

            // The context flyout, attached to the whole list, runs in this order: Stop, Resume,
            // the Speed Limit submenu, a separator, then Delete.
            var transferMenu = new MenuFlyout();
            transferMenu.Items.Add(MenuEntry("Stop transfer", root.StopTransfer_Click));
            transferMenu.Items.Add(MenuEntry("Resume transfer", root.ResumeTransfer_Click));
            transferMenu.Items.Add(speedLimitMenu);
            transferMenu.Items.Add(new Separator());
            transferMenu.Items.Add(MenuEntry("Delete", root.DeleteTransfer_Click));
            transferGrid.ContextFlyout = transferMenu;

            // The panel that lays out the list rows also comes from a deferred template.
            transferGrid.ItemsPanel = new ItemsPanelTemplate { Content = Deferred(&XamlClosure_2.Build_3) };
            transferGrid.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                },
            });
            // Two data templates are registered, and each item is shown by the one whose DataType
            // matches its runtime type. This lets the same list hold both TransferJob and
            // TransferItem objects.
            transferGrid.DataTemplates.Add(new DataTemplate
            {
                DataType = typeof(global::belmetro.avalonia.client.ViewModels.TransferJob),
                Content = Deferred(&XamlClosure_2.Build_4),
            });
            transferGrid.DataTemplates.Add(new DataTemplate
            {
                DataType = typeof(global::belmetro.client.Transfers.TransferItem),
                Content = Deferred(&XamlClosure_2.Build_5),
            });

            // The transfer area is a 22-pixel header row above a star row for the list; it goes in
            // row 2 of the Transfers content.
            var transferArea = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(22, GridUnitType.Pixel),
                    new RowDefinition(1, GridUnitType.Star),
                },
                Children = { headerBorder, transferGrid },
            };
            Grid.SetRow(transferArea, 2);

            // The Transfers tab stacks the 24-pixel settings row, the 22-pixel filter row and the
            // star-sized transfer area.
            var transfersContent = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(24, GridUnitType.Pixel),
                    new RowDefinition(22, GridUnitType.Pixel),
                    new RowDefinition(1, GridUnitType.Star),
                },
                Children = { settingsBar, filterBar, transferArea },
            };

            // Bottom tabs
            var bottomTabs = Named(new TabControl
            {
                Padding = new Thickness(0, 0, 0, 0),
                Items =
                {
                    Named(new TabItem { Header = "Transfers", Content = transfersContent }, "TransfersTab"),
                    Named(new TabItem { Header = "Speed", Content = Named(new global::belmetro.avalonia.client.Controls.SpeedView(), "speedView") }, "SpeedTab"),
                    Named(new TabItem { Header = "Log", Content = Named(new global::belmetro.avalonia.client.Controls.LogView(), "logView") }, "LogTab"),
                    Named(new TabItem { Header = "Tunnels", Content = Named(new global::belmetro.avalonia.client.Controls.TunnelsView(), "tunnelsView") }, "TunnelsTab"),
                },
            }, "BottomTabs");
            // The tabs take the star row of the bottom area. Each tab and each tab's view is
            // registered under its own name.
            Grid.SetRow(bottomTabs, 0);

            // Status bar
            var lblTransferStatus = Named(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Text = "Transferred 0 of 0 files (transferred 0,0kB of 0,0kB )",
            }, "lblTransferStatus");
            // The status text sits in the star column, which gets whatever the Auto column on its
            // right leaves after sizing to the speed text.
            Grid.SetColumn(lblTransferStatus, 0);
            var lblUploadDownload = Named(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Text = "U: 0.00Kbps D: 0.0Kbps",
            }, "lblUploadDownload");
            Grid.SetColumn(lblUploadDownload, 1);

            var statusBar = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(0, GridUnitType.Auto),
                },
                Background = new ImmutableSolidColorBrush(411074688u),
                Children = { lblTransferStatus, lblUploadDownload },
            };
            // The status bar takes the fixed 22-pixel row under the tabs. With the bottom area at
            // 226 pixels, the tabs start at 226 - 22 = 204.
            Grid.SetRow(statusBar, 1);

            var bottomArea = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(22, GridUnitType.Pixel),
                },
                Children = { bottomTabs, statusBar },
            };
            // The bottom area goes into main row 3, which starts at 226 pixels and cannot shrink
            // below 136.
            Grid.SetRow(bottomArea, 3);

            // The main grid's rows are the 30-pixel toolbar, the star browsers row (minimum 150),
            // the 6-pixel splitter row and the 226-pixel bottom area (minimum 136). Its children
            // are placed by the Grid.SetRow calls made earlier.
            var mainGrid = Named(new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(30, GridUnitType.Pixel),
                    new RowDefinition(1, GridUnitType.Star) { MinHeight = 150 },
                    new RowDefinition(6, GridUnitType.Pixel),
                    new RowDefinition(226, GridUnitType.Pixel) { MinHeight = 136 },
                },
                Children = { accountBar, browserGrid, rowSplitter, bottomArea },
            }, "MainGrid");

            // Account editing popup
            var xbtnBrowse = Named(new Button
            {
                Content = "✕",
                Width = 26,
                Height = 20,
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
                Background = new ImmutableSolidColorBrush(16777215u),
                BorderThickness = new Thickness(0, 0, 0, 0),
            }, "XbtnBrowse");
            // This is the right-aligned button in the popup's title bar, wired to
            // XbtnBrowse_Click.
            xbtnBrowse.Click += root.XbtnBrowse_Click;

            // The title text and the button share the title bar's single cell; the text's left
            // alignment margin and the button's right alignment keep them at opposite ends.
            var popupTitleBar = new Grid
            {
                Background = new ImmutableSolidColorBrush(4292072403u),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Manage Accounts",
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10, 0, 0, 0),
                    },
                    xbtnBrowse,
                },
            };
            Grid.SetRow(popupTitleBar, 0);

            // The accounts view fills the popup's star row between the title bar and the buttons.
            var userAccountsView = Named(new global::belmetro.avalonia.client.UserAccounts.UserAccountsView(), "UserAccountsView");
            Grid.SetRow(userAccountsView, 1);

            // The buttons are right-aligned in the 44-pixel bottom row, in the order Cancel, Save,
            // Connect.
            var popupButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Children =
                {
                    DialogButton("BtnCancel", "Cancel", root.BtnCancel_Click),
                    DialogButton("BtnSave", "Save", root.BtnSave_Click),
                    DialogButton("BtnConnect", "Connect", root.BtnConnect_Click),
                },
            };
            Grid.SetRow(popupButtons, 2);

            // The panel stretches inside a 24-pixel margin, then is clamped. In a 900 by 650
            // window it has 852 by 602 available and is capped at 820 by 580. It never shrinks
            // below 600 by 440.
            var popupPanel = new Border
            {
                Background = new ImmutableSolidColorBrush(uint.MaxValue),
                CornerRadius = new CornerRadius(3, 3, 3, 3),
                Margin = new Thickness(24, 24, 24, 24),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                MaxWidth = 820,
                MaxHeight = 580,
                MinWidth = 600,
                MinHeight = 440,
                Child = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition(30, GridUnitType.Pixel),
                        new RowDefinition(1, GridUnitType.Star),
                        new RowDefinition(44, GridUnitType.Pixel),
                    },
                    Children = { popupTitleBar, userAccountsView, popupButtons },
                },
            };

            // The overlay starts hidden. The Rectangle fills the whole grid behind the panel, and
            // the panel is drawn over it because it is added later.
            var editAccountsPopup = Named(new Grid
            {
                IsVisible = false,
                Children =
                {
                    new Rectangle { Fill = new ImmutableSolidColorBrush(2936012800u) },
                    popupPanel,
                },
            }, "EditAccountsPopup");

            // Both grids share one cell, so when the overlay becomes visible it covers the main
            // grid, being the later child.
            root.Content = new Grid { Children = { mainGrid, editAccountsPopup } };

            // The scope is attached to the window so lookups made from it find every registered
            // control. Complete comes last because no name can be registered after it.
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }
    }
}
