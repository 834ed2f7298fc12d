/*
 * Builds, in code, the visual tree for one job row: a 40-pixel bordered strip holding a two-row
 * grid. An expander button spans both rows on the left; the top row carries the title, a trimmed
 * description, a pair of overlaid progress bars and four fixed-width numeric cells, and the bottom
 * row carries the detail texts. Every value comes from bindings resolved against the row's data
 * context, so the row keeps no state of its own. The one outside dependency is the hosting
 * MainWindow, which supplies the expander's click handler.
 */
namespace belmetro.avalonia.client;

using global::System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;

partial class MainWindow
{
    private partial class JobRowTemplate
    {
        /// <summary>
        /// Returns the Border as the template's root object; the caller is expected to attach it
        /// and give it the job item as data context so the relative binding paths resolve.
        /// </summary>
        public static object BuildJobRow(System.IServiceProvider serviceProvider)
        {
            // Gets the window from the root-object service the template is built with. A missing
            // service gives a NullReferenceException despite the null-forgiving operator, and a
            // root that is not a MainWindow fails the cast.
            MainWindow window = (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            Border border = new Border();
            // The fixed height drives the row split below: 40 minus the 1-pixel bottom border
            // leaves 39, so each of the two star rows gets 19.5 pixels.
            border.Height = 40;
            border.Background = new ImmutableSolidColorBrush(0x14808080u);
            border.BorderBrush = new ImmutableSolidColorBrush(0x30808080u);
            border.BorderThickness = new Thickness(0, 0, 0, 1);
            {
                Grid rowGrid = new Grid();
                border.Child = rowGrid;
                // The 24-pixel column is reserved for the expander; the star column takes the rest
                // of the width left after the 2-pixel left and 18-pixel right margins.
                rowGrid.ColumnDefinitions = new ColumnDefinitions()
                {
                    new ColumnDefinition(24, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                };
                rowGrid.RowDefinitions = new RowDefinitions()
                {
                    new RowDefinition(1, GridUnitType.Star),
                    new RowDefinition(1, GridUnitType.Star)
                };
                rowGrid.Margin = new Thickness(2, 0, 18, 0);
                {
                    Button expanderButton = new Button();
                    rowGrid.Children.Add(expanderButton);
                    Grid.SetColumn(expanderButton, 0);
                    // Spanning both rows centres the expander against the whole row rather than
                    // only the header line.
                    Grid.SetRowSpan(expanderButton, 2);
                    expanderButton.Classes.Add("expander");
                    // Clicks are routed to the window's handler, which is why the window had to be
                    // resolved first; the button itself only shows the bound Expanded value as its
                    // content.
                    expanderButton.AddHandler(Button.ClickEvent, window.JobExpander_Click);
                    expanderButton.Bind(ContentControl.ContentProperty, new Binding("Expanded"));
                    // A comma-separated family list lets the second font stand in when the first
                    // is not installed.
                    expanderButton.FontFamily = new FontFamily("Segoe MDL2 Assets,Segoe UI Symbol");
                    expanderButton.FontSize = 10;
                }
                {
                    Grid headerGrid = new Grid();
                    rowGrid.Children.Add(headerGrid);
                    Grid.SetColumn(headerGrid, 1);
                    Grid.SetRow(headerGrid, 0);
                    // Only the star column flexes: with fixed widths of 110, 40, 70, 105 and 105,
                    // the five right-hand cells always claim 430 pixels, and the title's auto
                    // column is measured before the star column gets what remains.
                    headerGrid.ColumnDefinitions = new ColumnDefinitions()
                    {
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(110, GridUnitType.Pixel),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto)
                    };
                    {
                        TextBlock titleText = new TextBlock();
                        headerGrid.Children.Add(titleText);
                        Grid.SetColumn(titleText, 0);
                        titleText.Classes.Add("jobtitle");
                        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                    }
                    {
                        TextBlock dimText = new TextBlock();
                        headerGrid.Children.Add(dimText);
                        Grid.SetColumn(dimText, 1);
                        dimText.Classes.Add("jobdim");
                        dimText.Bind(TextBlock.TextProperty, new Binding("Dim"));
                        // Ellipsis trimming works here because the star column gives the text a
                        // bounded width; the description gives way when space is short, while the
                        // title keeps its full width.
                        dimText.TextTrimming = TextTrimming.CharacterEllipsis;
                        dimText.Margin = new Thickness(8, 0, 8, 0);
                    }
                    {
                        // Both bars go into one cell so they overlap; the later child is drawn on
                        // top, so the down bar covers the up bar wherever their values overlap.
                        Grid progressGrid = new Grid();
                        headerGrid.Children.Add(progressGrid);
                        Grid.SetColumn(progressGrid, 2);
                        // The 6-pixel right margin leaves the bars 104 of the column's 110 pixels,
                        // and clipping keeps them inside that box.
                        progressGrid.Margin = new Thickness(0, 0, 6, 0);
                        progressGrid.ClipToBounds = true;
                        progressGrid.VerticalAlignment = VerticalAlignment.Center;
                        // The tooltip is set on the container rather than each bar, so hovering
                        // over either bar shows the same bound text.
                        progressGrid.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
                        {
                            ProgressBar progressUp = new ProgressBar();
                            progressGrid.Children.Add(progressUp);
                            // Values are read on a 0 to 100 scale, so the bound ProgressUp should
                            // already be a percentage; for example, 37 fills 37 percent of the
                            // bar.
                            progressUp.Maximum = 100;
                            progressUp.Height = 10;
                            // A zero minimum width lets the bar shrink to whatever the fixed
                            // column and margin leave instead of asking for its default minimum.
                            progressUp.MinWidth = 0;
                            progressUp.Bind(RangeBase.ValueProperty, new Binding("ProgressUp"));
                            progressUp.Foreground = new ImmutableSolidColorBrush(0xFFFF0000u);
                            progressUp.Background = new ImmutableSolidColorBrush(0xFFD3D3D3u);
                        }
                        {
                            ProgressBar progressDown = new ProgressBar();
                            progressGrid.Children.Add(progressDown);
                            // Same 0 to 100 scale, height and sizing as the up bar, so the two
                            // line up exactly when overlaid.
                            progressDown.Maximum = 100;
                            progressDown.Height = 10;
                            progressDown.MinWidth = 0;
                            progressDown.Bind(RangeBase.ValueProperty, new Binding("ProgressDown"));
                            progressDown.Foreground = new ImmutableSolidColorBrush(0xFF32CD32u);
                            progressDown.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                        }
                    }
                    {
                        TextBlock speedUpText = new TextBlock();
                        headerGrid.Children.Add(speedUpText);
                        Grid.SetColumn(speedUpText, 3);
                        speedUpText.Classes.Add("jobnum");
                        // The fixed widths inside auto columns keep the numeric cells aligned from
                        // row to row, no matter how long the bound text is.
                        speedUpText.Width = 40;
                        speedUpText.Bind(TextBlock.TextProperty, new Binding("SpeedUp"));
                    }
                    {
                        TextBlock bytesUpText = new TextBlock();
                        headerGrid.Children.Add(bytesUpText);
                        Grid.SetColumn(bytesUpText, 4);
                        bytesUpText.Classes.Add("jobnum");
                        bytesUpText.Width = 70;
                        bytesUpText.Bind(TextBlock.TextProperty, new Binding("BytesUp"));
                    }
                    {
                        TextBlock speedCurUpText = new TextBlock();
                        headerGrid.Children.Add(speedCurUpText);
                        Grid.SetColumn(speedCurUpText, 5);
                        speedCurUpText.Classes.Add("jobnum");
                        speedCurUpText.Width = 105;
                        speedCurUpText.Bind(TextBlock.TextProperty, new Binding("SpeedCurUp"));
                        // These two cells carry static tooltips because their bound texts alone do
                        // not say which speed is which.
                        ToolTip.SetTip(speedCurUpText, "Current speed");
                    }
                    {
                        TextBlock speedAvgUpText = new TextBlock();
                        headerGrid.Children.Add(speedAvgUpText);
                        Grid.SetColumn(speedAvgUpText, 6);
                        speedAvgUpText.Classes.Add("jobnum");
                        speedAvgUpText.Width = 105;
                        speedAvgUpText.Bind(TextBlock.TextProperty, new Binding("SpeedAvgUp"));
                        ToolTip.SetTip(speedAvgUpText, "Average speed");
                    }
                }
                {
                    Grid detailGrid = new Grid();
                    rowGrid.Children.Add(detailGrid);
                    Grid.SetColumn(detailGrid, 1);
                    Grid.SetRow(detailGrid, 1);
                    // Column 5 is a star column that gets no child; it soaks up spare width so
                    // Dim4 in column 6 sits flush against the right edge.
                    detailGrid.ColumnDefinitions = new ColumnDefinitions()
                    {
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(0, GridUnitType.Auto),
                        new ColumnDefinition(1, GridUnitType.Star),
                        new ColumnDefinition(0, GridUnitType.Auto)
                    };
                    {
                        TextBlock dim0Text = new TextBlock();
                        detailGrid.Children.Add(dim0Text);
                        Grid.SetColumn(dim0Text, 0);
                        dim0Text.Classes.Add("jobdim");
                        dim0Text.Bind(TextBlock.TextProperty, new Binding("Dim0"));
                    }
                    {
                        TextBlock dim1Text = new TextBlock();
                        detailGrid.Children.Add(dim1Text);
                        Grid.SetColumn(dim1Text, 1);
                        dim1Text.Classes.Add("jobdim");
                        // The left margins of 8, 4, 4 and 10 pixels on the later cells space the
                        // auto-sized texts apart, since auto columns add no gaps of their own.
                        dim1Text.Margin = new Thickness(8, 0, 0, 0);
                        dim1Text.Bind(TextBlock.TextProperty, new Binding("Dim1"));
                    }
                    {
                        TextBlock dim2Text = new TextBlock();
                        detailGrid.Children.Add(dim2Text);
                        Grid.SetColumn(dim2Text, 2);
                        dim2Text.Margin = new Thickness(4, 0, 0, 0);
                        dim2Text.Classes.Add("jobdim");
                        // The "failed" class is added while IsDim2Warn evaluates to true and
                        // removed when it turns false, so only this cell's look reacts to the
                        // flag.
                        global::Avalonia.StyledElementExtensions.BindClass(dim2Text, "failed", new Binding("IsDim2Warn"), null);
                        dim2Text.Bind(TextBlock.TextProperty, new Binding("Dim2"));
                    }
                    {
                        TextBlock dim3Text = new TextBlock();
                        detailGrid.Children.Add(dim3Text);
                        Grid.SetColumn(dim3Text, 3);
                        dim3Text.Classes.Add("jobdim");
                        dim3Text.Margin = new Thickness(4, 0, 0, 0);
                        dim3Text.Bind(TextBlock.TextProperty, new Binding("Dim3"));
                    }
                    {
                        TextBlock tooltipText = new TextBlock();
                        detailGrid.Children.Add(tooltipText);
                        Grid.SetColumn(tooltipText, 4);
                        tooltipText.Classes.Add("jobdim");
                        tooltipText.Margin = new Thickness(10, 0, 0, 0);
                        // Shows the same Tooltip text that appears when hovering over the progress
                        // bars, so it is readable without hovering.
                        tooltipText.Bind(TextBlock.TextProperty, new Binding("Tooltip"));
                    }
                    {
                        TextBlock dim4Text = new TextBlock();
                        detailGrid.Children.Add(dim4Text);
                        // Column 6 is placed after the empty star column, which right-aligns this
                        // text within the detail line.
                        Grid.SetColumn(dim4Text, 6);
                        dim4Text.Classes.Add("jobdim");
                        dim4Text.Bind(TextBlock.TextProperty, new Binding("Dim4"));
                    }
                }
            }
            // The returned object is the whole row tree; the nested grids and controls reach the
            // caller only through this border's Child.
            return border;
        }
    }
}
