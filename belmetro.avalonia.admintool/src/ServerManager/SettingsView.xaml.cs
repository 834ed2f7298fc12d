/*
 * Edits the tunnel list in the stored core configuration and builds the row visuals for the
 * settings lists. Each tunnel edit reads the current configuration from the owner's store, changes
 * its Tunnels list in memory, and saves the whole object back, always in that order. The template
 * builders create controls whose bindings resolve against each row's data context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using belmetro.server.Settings.Models;

namespace belmetro.avalonia.admintool.ServerManager
{
    public partial class SettingsView : UserControl
    {
        /// <summary>Saves a new tunnel, refusing a name that is already taken.</summary>
        private sealed class AddTunnelState
        {
            /// <summary>
            /// Must be set before any call, since the add reads the store, the RDP checkbox and the
            /// description box through it.
            /// </summary>
            public SettingsView owner = null!;
            public string name = "";
            public string host = "";
            public int port;
            /// <summary>
            /// Built on first use by the ??= below and cached; the lambda reads the name field at
            /// each call, so it follows later changes to name.
            /// </summary>
            public Func<TunnelDefinition, bool>? tunnelNameMatch;

            internal async Task AddTunnelAsync()
            {
                // Loads a fresh copy each time, so the new tunnel is added to the latest stored
                // state.
                FileServerCoreConfiguration conf = await owner._store.GetCoreConfigurationAsync();
                // Names are compared ignoring case, so "Office" collides with "office"; the throw
                // happens before saving, leaving the store unchanged.
                if (conf.Tunnels.Any(tunnelNameMatch ??= t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("There is already a tunnel called " + name + ".");
                // A checked box gives Rdp, while unchecked or indeterminate gives Http; a blank
                // description becomes null, otherwise it is trimmed, so "  lab  " is stored as
                // "lab".
                conf.Tunnels.Add(new TunnelDefinition
                {
                    Name = name,
                    Host = host,
                    Port = port,
                    Kind = owner.cbTunnelRdp.IsChecked == true ? TunnelKind.Rdp : TunnelKind.Http,
                    Description = string.IsNullOrWhiteSpace(owner.tbTunnelDescription.Text)
                        ? null
                        : owner.tbTunnelDescription.Text.Trim(),
                });
                // Writes the whole configuration, not just the new entry.
                await owner._store.SaveCoreConfigurationAsync(conf);
            }
        }

        /// <summary>Removes every tunnel with the given name.</summary>
        private sealed class RemoveTunnelState
        {
            public SettingsView owner = null!;
            public string name = "";
            public Predicate<TunnelDefinition>? tunnelNameMatch;

            internal async Task RemoveTunnelAsync()
            {
                FileServerCoreConfiguration conf = await owner._store.GetCoreConfigurationAsync();
                // Removes every case-insensitive match; if none match, the list is unchanged but
                // the save still runs.
                conf.Tunnels.RemoveAll(tunnelNameMatch ??= t =>
                    string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                await owner._store.SaveCoreConfigurationAsync(conf);
            }
        }

        private partial class TemplateBuilders
        {
            /// <summary>
            /// Builds one row: a grey kind label 76 units wide, then the username, cut with an
            /// ellipsis when it is too long.
            /// </summary>
            public static object BuildStackPanelRoot(IServiceProvider serviceProvider)
            {
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Width = 76, Foreground = new ImmutableSolidColorBrush(0xFF909090), [!TextBlock.TextProperty] = new Binding("Kind") },
                        new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("UserUsername") },
                    },
                };
            }

            /// <summary>
            /// Four columns: 28 for order, 160 for the share name, the rest for the path, and 90
            /// for the type; the fully transparent background makes the whole row hit-testable, so
            /// the tooltip also shows over gaps.
            /// </summary>
            public static object BuildGridRoot(IServiceProvider serviceProvider)
            {
                return new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("28,160,*,90"),
                    Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                    [!ToolTip.TipProperty] = new Binding("Tooltip"),
                    Children =
                    {
                        new TextBlock
                        {
                            // Sets the attached Grid column through the indexer; the type cell
                            // also binds its colour to TypeBrush.
                            [Grid.ColumnProperty] = 0,
                            Foreground = new ImmutableSolidColorBrush(0xFF909090),
                            [!TextBlock.TextProperty] = new Binding("DisplayOrder"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Binding("ShareName"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Foreground = new ImmutableSolidColorBrush(0xFF707070),
                            [!TextBlock.TextProperty] = new Binding("Path"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 3,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Binding("ShareType"),
                            [!TextBlock.ForegroundProperty] = new Binding("TypeBrush"),
                        },
                    },
                };
            }

            /// <summary>
            /// Shows only the group name, cut with an ellipsis when it overflows.
            /// </summary>
            public static object BuildTextBlockRoot(IServiceProvider serviceProvider)
            {
                return new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("GroupName"),
                };
            }
        }
    }
}
