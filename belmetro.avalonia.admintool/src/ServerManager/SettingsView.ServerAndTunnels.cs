/*
 * Lets an administrator edit the server's core settings, manage tunnels, and list and show users,
 * all through the shared _store. Each action is wrapped in TryAsync, which reports a failure with
 * the given message and returns false. After a successful change the page is refilled from the
 * store with LoadServerSettingsAsync or LoadUsersAsync, so the controls show what was actually
 * saved. Tunnels can be added or removed only when _store is a LocalSettingsStore, but they can be
 * given to users either way. ShowUserAsync sets _loading while it fills the user controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using belmetro.avalonia.common.Dialogs;
using belmetro.core.Common;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.UserModels;

namespace belmetro.avalonia.admintool.ServerManager;

public partial class SettingsView : UserControl
{
    #region SERVER

    // "Save" takes everything on the page over in one go. A number box that does not
    // read as a number keeps what is there, except the default speed limits.
    private async void BtnSaveServerSettings_Click(object? sender, RoutedEventArgs e)
    {
        // Reads the stored configuration fresh, overwrites the fields this page shows, and writes
        // the whole object back. Fields that are not on this page keep their stored values.
        if (!await TryAsync(
                async () =>
                {
                    var config = await _store.GetCoreConfigurationAsync();
                    // The fallback is the stored value, so a port box holding "abc" leaves the
                    // stored port unchanged.
                    config.FileServerPort = ParseInt(tbFileServerPort.Text, config.FileServerPort);
                    config.ServerAdminPort = ParseInt(tbServerAdminPort.Text, config.ServerAdminPort);
                    config.MaxSessionsPerUser = ParseInt(tbMaxSessionsPerUser.Text, config.MaxSessionsPerUser);
                    // The parsed value is clamped after the fallback, so typing -5 stores 0 and
                    // anything above Globals.MaxConnectionsPerSession stores that limit.
                    config.MaxConnectionsPerSession = Math.Clamp(ParseInt(tbMaxConnectionsPerSession.Text, config.MaxConnectionsPerSession), 0, Globals.MaxConnectionsPerSession);
                    config.LogFolderLimitMb = ParseInt(tbLogFolderLimitMb.Text, config.LogFolderLimitMb);
                    config.TerminalsEnabled = cbTerminalsEnabled.IsChecked == true;
                    config.LoginTerminalsEnabled = cbLoginTerminalsEnabled.IsChecked == true;
                    config.RdpEnabled = cbRdpEnabled.IsChecked == true;
                    config.VncEnabled = cbVncEnabled.IsChecked == true;
                    // A blank or whitespace-only box stores null rather than an empty string; any
                    // other text is trimmed.
                    config.DesktopUser = string.IsNullOrWhiteSpace(tbDesktopUser.Text) ? null : tbDesktopUser.Text.Trim();
                    config.MaxTerminalsPerUser = ParseInt(tbMaxTerminalsPerUser.Text, config.MaxTerminalsPerUser);
                    config.MaxTerminals = ParseInt(tbMaxTerminals.Text, config.MaxTerminals);
                    config.TerminalMaxProcesses = ParseInt(tbTerminalMaxProcesses.Text, config.TerminalMaxProcesses);
                    config.TerminalMaxMemoryMb = ParseInt(tbTerminalMaxMemoryMb.Text, config.TerminalMaxMemoryMb);
                    // Mail fields are stored as typed, without trimming; only a null text becomes
                    // an empty string.
                    config.MailServerHostname = tbMailServerHostname.Text ?? string.Empty;
                    config.MailServerPort = ParseInt(tbMailServerPort.Text, config.MailServerPort);
                    config.MailServerUsername = tbMailServerUsername.Text ?? string.Empty;
                    config.MailServerPassword = tbMailServerPassword.Text ?? string.Empty;
                    config.HasPrivateShareByDefault = cbHasPrivateShareByDefault.IsChecked == true;
                    config.HasDefaultPrivateQuotaSize = cbHasDefaultPrivateQuota.IsChecked == true;
                    config.DefaultPrivateQuotaSize = ParseDouble(tbDefaultPrivateQuotaSize.Text, config.DefaultPrivateQuotaSize);
                    config.DefaultPrivateSharePath = tbPrivateShareDefaultPath.Text ?? string.Empty;
                    config.UserCannotChangePassword = cbServerUserCannotChangePassword.IsChecked == true;
                    config.PasswordNeverExpire = cbServerPasswordNeverExpire.IsChecked == true;
                    config.PasswordValidPeriod = ParseInt(tbPasswordValidPeriod.Text, config.PasswordValidPeriod);
                    config.NotifyBeforePasswordExpiry = ParseInt(tbNotifyBeforePasswordExpiry.Text, config.NotifyBeforePasswordExpiry);
                    config.HasDefaultDlSpeedLimit = cbHasDefaultDlSpeedLimit.IsChecked == true;
                    // The fallback here is 0, not the stored value, so an unreadable speed limit
                    // box saves a limit of 0.
                    config.DefaultDlSpeedLimit = ParseDouble(tbDefaultDlSpeedLimit.Text, 0);
                    config.HasDefaultUlSpeedLimit = cbHasDefaultUlSpeedLimit.IsChecked == true;
                    config.DefaultUlSpeedLimit = ParseDouble(tbDefaultUlSpeedLimit.Text, 0);
                    await _store.SaveCoreConfigurationAsync(config);
                },
                "Could not save the server settings"))
            return;

        // Runs only after a successful save, so the boxes now show the clamped and fallback values
        // that were actually stored.
        await LoadServerSettingsAsync();
    }

    private async void BtnBrowsePrivateShareRoot_Click(object? sender, RoutedEventArgs e)
    {
        // A null result means the picker was cancelled, and the box keeps its text.
        var path = await PickFolderAsync("Select the user share root path");
        if (path is not null) tbPrivateShareDefaultPath.Text = path;
    }

    private async Task<string?> PickFolderAsync(string title)
    {
        // When the store does not browse this machine, the folder is chosen through
        // ServerFolderDialog with the store instead of the local picker.
        if (!_store.BrowsesThisMachine)
            return await ServerFolderDialog.PickAsync(this, _store, title);

        // With no top level, for example when the control is not attached, the method returns null
        // and the caller treats it like a cancel.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null) return null;

        var folders = await provider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // TryGetLocalPath can give null for a folder without a local path, which is also handed
        // back as no choice.
        return folders.Count is 0 ? null : folders[0].TryGetLocalPath();
    }

    #endregion

    #region TUNNELS

    /// <summary>True when the tunnels are read out of the settings file of this machine.
    /// They are never EDITED over the admin port: a tunnel is made by whoever administers
    /// the server MACHINE. Over the port a leaked administrator password would open a way
    /// in to what the server can reach.</summary>
    private bool TunnelsEditable => _store is LocalSettingsStore;

    private void ShowTunnels(FileServerCoreConfiguration config)
    {
        // Read once, so the note, the add panel and the remove buttons all follow the same answer.
        var editable = TunnelsEditable;

        tbTunnelsNote.Text = editable
            ? "Services on this machine, or ones it can reach, that users may be given: each user's page has a box for every tunnel. " +
              "Users connect to them from the client's Tunnels tab. Only give a tunnel to people who may use that service."
            : "Tunnels are made on the server machine itself - this tool running there, or belmetro-server tunnel add NAME HOST:PORT - not over the " +
              "admin port: a stolen administrator password must not be enough to open a way in to what the server can reach. They can be given " +
              "to users from here, on each user's page.";
        pnlAddTunnel.IsVisible = editable;

        // ShowTunnels runs on every reload, so the presets are added only while the box is empty
        // to avoid duplicates. CustomTunnel takes index 0, so preset i sits at index i + 1.
        if (cbTunnelPreset.ItemCount == 0)
        {
            cbTunnelPreset.Items.Add(CustomTunnel);
            foreach (var preset in TunnelPresets.All)
                cbTunnelPreset.Items.Add($"{preset.Title} - port {preset.Port}");
            cbTunnelPreset.SelectedIndex = 0;
        }

        // The rows are rebuilt from the configuration on every call; old rows and their buttons
        // are dropped.
        pnlTunnels.Children.Clear();

        if (config.Tunnels.Count is 0)
        {
            pnlTunnels.Children.Add(new TextBlock { Text = "No tunnels.", Opacity = 0.8, FontSize = 12 });
            return;
        }

        foreach (var tunnel in config.Tunnels)
        {
            // The first three columns have fixed widths, the description takes the rest, and the
            // remove button sizes to fit.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("140,200,110,*,Auto") };
            row.Children.Add(Cell(tunnel.Name ?? string.Empty, 0, Avalonia.Media.FontWeight.SemiBold));
            row.Children.Add(Cell($"{tunnel.Host}:{tunnel.Port}", 1));
            row.Children.Add(Cell(tunnel.Kind == TunnelKind.Rdp ? "Remote desktop (RDP)" : "TCP", 2));
            row.Children.Add(Cell(tunnel.Description ?? string.Empty, 3));

            if (editable)
            {
                // The tunnel name is kept in Tag, and BtnRemoveTunnel_Click reads it back from the
                // clicked button.
                var remove = new Button { Content = "Remove", Padding = new Thickness(10, 2), Tag = tunnel.Name };
                remove.Click += BtnRemoveTunnel_Click;
                Grid.SetColumn(remove, 4);
                row.Children.Add(remove);
            }

            pnlTunnels.Children.Add(row);
        }
    }

    private static TextBlock Cell(string text, int column, Avalonia.Media.FontWeight weight = Avalonia.Media.FontWeight.Normal)
    {
        // Text is cut with an ellipsis, so a long host or description stays inside its fixed-width
        // column.
        var cell = new TextBlock { Text = text, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(cell, column);
        return cell;
    }

    // A preset fills in the name, host, port, kind and description together. The name is
    // only put over an empty box or another preset's name, never over what has been typed.
    private void CbTunnelPreset_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // One is subtracted for the CustomTunnel entry, so choosing it (index 0 gives -1) or
        // clearing the selection (-1 gives -2) returns and leaves the fields as they are.
        var index = cbTunnelPreset.SelectedIndex - 1;
        if (index < 0 || index >= TunnelPresets.All.Count) return;

        var preset = TunnelPresets.All[index];
        // The name is replaced only when the box is blank or Find matches its text, so switching
        // from one preset to another swaps the name, but a typed name such as "mydb" stays.
        if (string.IsNullOrWhiteSpace(tbTunnelName.Text) || TunnelPresets.Find(tbTunnelName.Text) is { })
            tbTunnelName.Text = preset.Name;
        // The host is always reset to localhost, replacing any host that was typed.
        tbTunnelHost.Text = "localhost";
        tbTunnelPort.Text = preset.Port.ToString();
        cbTunnelRdp.IsChecked = preset.Kind is TunnelKind.Rdp;
        tbTunnelDescription.Text = preset.Description;
    }

    private async void BtnAddTunnel_Click(object? sender, RoutedEventArgs e)
    {
        // Checked again in the handler, not only by hiding the panel, so an add runs only against
        // a LocalSettingsStore.
        if (!TunnelsEditable) return;

        var name = (tbTunnelName.Text ?? string.Empty).Trim();
        var host = (tbTunnelHost.Text ?? string.Empty).Trim();
        // Name, host and port are checked in that order; the first failure is reported and nothing
        // is sent.
        if (!FileServerCoreConfigurationController.IsTunnelName(name))
        { Report($"'{name}' cannot be a tunnel's name: letters, digits, - and _, up to 40."); return; }
        if (host.Length is 0)
        { Report("A tunnel needs a host: localhost for a service on the server machine."); return; }
        // "8080" passes, while "0", "70000" and "80a" are rejected.
        if (!int.TryParse(tbTunnelPort.Text, out var port) || port is < 1 or > 65535)
        { Report($"'{tbTunnelPort.Text}' is not a port: 1 to 65535."); return; }

        // Kind comes from the RDP box. Description is trimmed, or null when the box text is null.
        if (!await TryAsync(() => _store.AddTunnelAsync(new TunnelDefinition
        {
            Name = name,
            Host = host,
            Port = port,
            Kind = cbTunnelRdp.IsChecked is true ? TunnelKind.Rdp : TunnelKind.Tcp,
            Description = tbTunnelDescription.Text?.Trim()
        }), "Could not add the tunnel"))
            return;

        Report($"Tunnel {name} added, to {host}:{port}. Nobody can use it yet: tick it on a user's page.");
        // The form is cleared only after a successful add. The host box keeps its value for the
        // next tunnel.
        tbTunnelName.Text = string.Empty;
        tbTunnelPort.Text = string.Empty;
        tbTunnelDescription.Text = string.Empty;
        cbTunnelRdp.IsChecked = false;
        // Index 0 is the custom entry, which the selection handler ignores, so the cleared fields
        // stay clear.
        cbTunnelPreset.SelectedIndex = 0;
        await LoadServerSettingsAsync();
    }

    private async void BtnRemoveTunnel_Click(object? sender, RoutedEventArgs e)
    {
        // The name comes from the Tag set in ShowTunnels; any other sender is ignored.
        if (!TunnelsEditable || sender is not Button { Tag: string name }) return;

        if (!await ConfirmDialog.AskAsync(this, "Remove tunnel",
                $"Remove the tunnel {name}? Users given it lose it, and connections through it end within 15 seconds.", "Remove", 420))
            return;

        // The list is reloaded only when the removal succeeded.
        if (!await TryAsync(() => _store.RemoveTunnelAsync(name), "Could not remove the tunnel")) return;
        await LoadServerSettingsAsync();
    }

    #endregion

    #region USERS

    /// <summary>
    /// Null when no row is selected.
    /// </summary>
    private FileServerUser? SelectedUser => (listUsers.SelectedItem as UserRow)?.User;

    /// <summary>
    /// keep names the user to select after loading; without it, the user selected now is kept.
    /// </summary>
    private async Task LoadUsersAsync(Guid? keep = null)
    {
        List<FileServerUser> users;
        try { users = await _store.GetUsersAsync(); }
        catch (Exception ex) { Report($"Could not read the users: {ex.Message}"); return; }

        // Read before ItemsSource is replaced, so the current choice is still known.
        var wanted = keep ?? SelectedUser?.UserId;
        // Sorted without regard to case, so "alice" comes before "Bob".
        var rows = users.OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).Select(u => new UserRow(u)).ToList();
        listUsers.ItemsSource = rows;
        // Rows are new objects, so the match is by UserId. A user who no longer exists leaves the
        // selection empty, and the first row is then chosen below.
        listUsers.SelectedItem = wanted is null ? null : rows.FirstOrDefault(r => r.User.UserId == wanted);
        // Setting SelectedIndex or SelectedItem raises SelectionChanged, which already shows the
        // user. Calling ShowUserAsync only for an empty list avoids showing the same user twice,
        // and there it clears the page.
        if (listUsers.SelectedItem is null && rows.Count > 0)
            listUsers.SelectedIndex = 0;
        else if (rows.Count is 0)
            await ShowUserAsync();
    }

    private async Task ShowUserTunnelsAsync(FileServerUser user)
    {
        // Cleared first, so after a failure the panel shows only the error text.
        pnlUserTunnels.Children.Clear();

        List<TunnelDefinition> tunnels;
        // Tunnels are read fresh from the configuration each time a user is shown.
        try { tunnels = (await _store.GetCoreConfigurationAsync()).Tunnels; }
        catch (Exception ex)
        {
            pnlUserTunnels.Children.Add(new TextBlock { Text = $"Could not read the tunnels: {ex.Message}", FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            return;
        }

        if (tunnels.Count is 0)
        {
            pnlUserTunnels.Children.Add(new TextBlock
            {
                Text = "No tunnels are defined. They are made on the server machine: belmetro-server tunnel add NAME HOST:PORT [--rdp].",
                Opacity = 0.8,
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            return;
        }

        foreach (var tunnel in tunnels)
        {
            var what = tunnel.Kind == TunnelKind.Rdp ? "remote desktop (RDP)" : "TCP";
            // Matching ignores case, so an allowed entry "Db" ticks the box for tunnel "db". Tag
            // holds the name that CheckedTunnels reads back.
            pnlUserTunnels.Children.Add(new CheckBox
            {
                Content = $"{tunnel.Name}  ({what} to {tunnel.Host}:{tunnel.Port})" + (string.IsNullOrWhiteSpace(tunnel.Description) ? string.Empty : $" - {tunnel.Description}"),
                Tag = tunnel.Name,
                IsChecked = user.AllowedTunnels.Contains(tunnel.Name, StringComparer.OrdinalIgnoreCase)
            });
        }
    }

    /// <summary>The names of the ticked boxes. A tunnel nobody has configured any more keeps
    /// its place in the list - the panel only offers the ones that still exist, and saving it
    /// must not be what takes the setting off a user.</summary>
    private List<string> CheckedTunnels(FileServerUser user)
    {
        var boxes = pnlUserTunnels.Children.OfType<CheckBox>().ToList();
        // No boxes means no tunnels or a failed read, so the user's list is returned unchanged.
        if (boxes.Count is 0) return user.AllowedTunnels.ToList();

        // Example: the user has [web, old] and the boxes are web (unticked) and ssh (ticked). The
        // result is [ssh, old]: web is dropped because its box is unticked, and old is kept
        // because it has no box.
        var names = boxes.Select(b => (string)b.Tag!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return boxes.Where(b => b.IsChecked is true).Select(b => (string)b.Tag!)
                    .Concat(user.AllowedTunnels.Where(t => !names.Contains(t))).ToList();
    }

    /// <summary>
    /// Also fires when LoadUsersAsync sets SelectedItem or SelectedIndex, which is how the chosen
    /// user gets shown there.
    /// </summary>
    private async void ListUsers_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => await ShowUserAsync();

    private async Task ShowUserAsync()
    {
        var user = SelectedUser;
        // With no user selected, the tabs are disabled as well as cleared.
        userTabs.IsEnabled = user is not null;

        // Stays true while the controls are filled. The finally block resets it, including on the
        // early return for no user and when a step throws.
        _loading = true;
        try
        {
            if (user is null)
            {
                lblUserName.Text = string.Empty;
                listShares.ItemsSource = null;
                listIpFilters.ItemsSource = null;
                listUserGroups.ItemsSource = null;
                shareDetail.IsEnabled = false;
                return;
            }

            lblUserName.Text = user.Username;
            tbEmail.Text = user.Email ?? string.Empty;
            tbFirstName.Text = user.Firstname ?? string.Empty;
            tbLastName.Text = user.Lastname ?? string.Empty;
            tbAccountNotes.Text = user.AccountNotes ?? string.Empty;

            cbIsEnabled.IsChecked = user.IsEnabled;
            cbIsAdmin.IsChecked = user.IsAdmin;
            cbCanOpenTerminal.IsChecked = user.CanOpenTerminal;
            cbCanOpenLoginTerminal.IsChecked = user.CanOpenLoginTerminal;
            cbCanUseRdp.IsChecked = user.CanUseRdp;
            cbCanUseVnc.IsChecked = user.CanUseVnc;

            await ShowUserTunnelsAsync(user);

            cbUserValidDate.IsChecked = user.HasValidToDate;
            // A null ValidToDate leaves the date picker empty.
            dpValidDate.SelectedDate = user.ValidToDate is { } valid ? new DateTimeOffset(valid) : null;

            cbUseDefaultDlSpeedLimit.IsChecked = user.UseDefaultDlSpeedLimit;
            cbHasDlSpeedLimit.IsChecked = user.HasDlSpeedLimit;
            // Formatted in the current culture, so 1.5 shows as "1,5" where the comma is the
            // decimal mark.
            tbDlSpeedLimit.Text = user.DlSpeedLimit.ToString(System.Globalization.CultureInfo.CurrentCulture);
            cbUseDefaultUlSpeedLimit.IsChecked = user.UseDefaultUlSpeedLimit;
            cbHasUlSpeedLimit.IsChecked = user.HasUlSpeedLimit;
            tbUlSpeedLimit.Text = user.UlSpeedLimit.ToString(System.Globalization.CultureInfo.CurrentCulture);

            cbUseDefaultPasswordPolicy.IsChecked = user.UseDefaultPasswordPolicy;
            cbUserCannotChangePassword.IsChecked = user.UserCannotChangePassword;
            cbPasswordNeverExpire.IsChecked = user.PasswordNeverExpire;
            tbPasswordValidLengthInDays.Text = user.PasswordValidLengthInDays.ToString();
            tbPasswordDaysToNotify.Text = user.PasswordDaysToNotifyBeforeExpire.ToString();
            // A locked user with an empty reason shows "Locked".
            lblLockReason.Text = user.IsLocked ? string.IsNullOrEmpty(user.LockReason) ? "Locked" : user.LockReason : "Not locked";
            btnUnlock.IsEnabled = user.IsLocked;

            cbHasPersonalShare.IsChecked = user.HasUserShare;
            cbUseDefaultQuota.IsChecked = user.UseDefaultQuotaSettings;
            cbHasQuota.IsChecked = user.HasUserShareQuota;
            tbQuota.Text = user.QuotaGb.ToString(System.Globalization.CultureInfo.CurrentCulture);

            // The picture loader is passed as a delegate and not awaited here.
            ShowPicture(imgUserPicture, () => _store.GetUserPictureAsync(user.UserId));
            ShowShares(user);
            ShowIpFilters(user);
            await ShowUserGroupsAsync(user);
        }
        finally { _loading = false; }
    }

    private async void BtnAddUser_Click(object? sender, RoutedEventArgs e)
    {
        List<FileServerUser> users;
        try { users = await _store.GetUsersAsync(); }
        catch (Exception ex) { Report($"Could not read the users: {ex.Message}"); return; }

        // If "New user" and "New user 2" are taken, the new user is named "New user 3".
        var name = FreeName("New user", users.Select(u => u.Username));
        FileServerUser? created = null;
        // created is filled inside the lambda. If it stays null, LoadUsersAsync keeps the current
        // selection.
        if (!await TryAsync(async () => created = await _store.CreateUserAsync(name), "Could not create the user"))
            return;

        await LoadUsersAsync(created?.UserId);
    }

    /// <summary>
    /// Numbering starts at 2, and names compare without regard to case, so "new user" also counts
    /// as taken.
    /// </summary>
    private static string FreeName(string wanted, IEnumerable<string> taken)
    {
        var known = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        var name = wanted;
        var number = 2;
        while (known.Contains(name))
            name = $"{wanted} {number++}";
        return name;
    }

    private async void BtnRenameUser_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null) return;

        var name = await PromptDialog.AskAsync(this, "Rename user", "New user name", user.Username);
        // A cancelled or blank answer leaves the name as it is.
        if (string.IsNullOrWhiteSpace(name)) return;

        UserResponse? response = null;
        if (!await TryAsync(async () => response = await _store.RenameUserAsync(user.UserId, name.Trim()), "Could not rename the user"))
            return;
        // TryAsync only catches exceptions; a refusal comes back in the response and is reported
        // separately.
        if (response is not null && response.HasError) { Report(response.Error); return; }

        // Reloads with the same UserId selected, so the renamed user stays chosen even if sorting
        // moves it.
        await LoadUsersAsync(user.UserId);
    }

    #endregion
}
