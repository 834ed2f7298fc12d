/*
 * Builds the visual for one entry of the shares list in code, binding each cell to ShareRow
 * properties by name. Four text cells fill a grid with fixed widths for order, name and type, and
 * a star column that gives the folder path the remaining width.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media.Immutable;

namespace belmetro.avalonia.admintool.ServerManager;

public partial class SettingsView : UserControl
{
    // One row of the shares list: order, name, folder and type. The type is coloured, and
    // the whole row carries a tooltip when its folder is not served.
    private static Control BuildShareRow()
    {
        // A fully transparent background (alpha byte zero) makes the empty parts of the row
        // hit-testable, so the tooltip appears wherever the pointer rests on the row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,160,*,90"),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };
        // ShareRow.Tooltip is null for a served folder, so only refused folders show a tooltip.
        grid.Bind(ToolTip.TipProperty, new Binding(nameof(ShareRow.Tooltip)));

        var order = new TextBlock();
        grid.Children.Add(order);
        Grid.SetColumn(order, 0);
        order.Bind(TextBlock.TextProperty, new Binding(nameof(ShareRow.DisplayOrder)));
        order.Foreground = new ImmutableSolidColorBrush(0xFF909090u);

        var name = new TextBlock();
        grid.Children.Add(name);
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ShareRow.Name)));
        name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

        var path = new TextBlock();
        grid.Children.Add(path);
        Grid.SetColumn(path, 2);
        path.Bind(TextBlock.TextProperty, new Binding(nameof(ShareRow.Path)));
        path.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        path.Foreground = new ImmutableSolidColorBrush(0xFF707070u);

        var type = new TextBlock();
        grid.Children.Add(type);
        Grid.SetColumn(type, 3);
        type.Bind(TextBlock.TextProperty, new Binding(nameof(ShareRow.ShareType)));
        type.Bind(TextBlock.ForegroundProperty, new Binding(nameof(ShareRow.TypeBrush)));
        type.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

        return grid;
    }
}
