/*
 * Shows and edits the server settings tab: groups and their file shares, pictures for users and
 * shares, and the server's core configuration, all read from and written to `_store`. Every change
 * handler follows the same path: check that something is selected, call the store through
 * `TryAsync`, then read the affected lists again and pass the edited id so the same item is
 * selected afterwards. `LoadAsync` reads users, then groups, then settings, and it also runs
 * whenever `StoreChanged` fires. `_wantedGroupShareId` carries the chosen group share across
 * reloads, and `_pictureRequests` counts picture reads for each image control so that a late reply
 * cannot replace a newer one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common.Threading;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;

namespace belmetro.avalonia.admintool.ServerManager;

/// <summary>
/// The server Settings tab - users and their private
/// shares; the groups, each with its own shares.
///
/// The same screen runs against a belmetro server over RPC and against a running
/// belmetro-file-server's own files, so it talks only to
/// <see cref="SettingsStore"/>, never to the server or to a database.
///
/// Every action here works against the server the operator is looking at right now.
/// So after each change the whole screen is read again, in one place
/// (<see cref="LoadAsync"/>), instead of every handler patching its own list of the
/// same data - that is how one handler would stop showing what the others changed.
/// Selection is remembered by id across the reload, so only the thing just edited
/// keeps showing an edit in hand.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Handlers never let a failure escape; they turn it into text here, which is passed through
    /// `Ui.Post` to whoever listens on `Problem` and is dropped when no one does.
    /// </summary>
    void Report(string message)
    {
        Ui.Post(() => Problem?.Invoke(message));
    }

    /// <summary>
    /// Reads the users, the groups and the current default settings from the
    /// server this tab is showing, and shows them.
    /// </summary>
    public async Task LoadAsync()
    {
        // The three reads run one after another, never side by side; the group and settings reads
        // report their own failures and return, so a failed read there does not stop the next one.
        await LoadUsersAsync();
        await LoadGroupsAsync();
        await LoadServerSettingsAsync();
    }

    /// <summary>
    /// Pushed whenever any belmetro-admintool anywhere on the network changes a
    /// user, a share, a group or a server setting.
    /// </summary>
    void StoreChanged()
    {
        // A change made elsewhere gets the same full reload as a local edit, so the selection kept
        // by each load's id lookup survives it too.
        Ui.Post(async () => await LoadAsync());
    }

    static double ParseDouble(string text, double fallback = 0)
    {
        // Current culture comes first, then invariant with any style; in a culture with a decimal
        // comma, "1,5" gives 1.5 on the first try, while "1.5" fails there and gives 1.5 on the
        // second. Text that fails both, including null or empty, gives `fallback`.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
            || double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
    }

    static int ParseInt(string text, int fallback = 0)
    {
        // Parses with the current culture's integer rules only, so "12.0", "" or null give
        // `fallback`.
        return int.TryParse(text, out int value) ? value : fallback;
    }

    /// <summary>
    /// Runs one store call and reports a failure, returning whether it worked. Any
    /// reply to send back is the caller's, because where the caller reloads from
    /// is not where the action did its work.
    /// </summary>
    async Task<bool> TryAsync(Func<Task> work, string failureText)
    {
        // Exceptions thrown inside `work` land in this one catch block whether they are raised
        // before or after its first await.
        try
        {
            await work();
            return true;
        }
        catch (Exception e)
        {
            // For example, a failed create reads "Could not create the group: " followed by the
            // exception's message; the false result makes the caller stop before any reload.
            Report(failureText + ": " + e.Message);
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // Groups - read each time, never cached, because belmetro-admintool
    // can change them at any moment.
    // ---------------------------------------------------------------------

    ShareGroup SelectedGroup => listGroups.SelectedItem as ShareGroup;

    /// <summary>
    /// `keep` wins over the current selection; when the read fails, the list keeps whatever it
    /// showed before.
    /// </summary>
    async Task LoadGroupsAsync(Guid? keep = null)
    {
        List<ShareGroup> groups;
        try
        {
            groups = await _store.GetGroupsAsync();
        }
        catch (Exception e)
        {
            Report("Could not read the groups: " + e.Message);
            return;
        }

        // Taken before the list gets its new source, while `SelectedGroup` still reads the old
        // selection.
        Guid? wanted = keep ?? SelectedGroup?.GroupId;
        // Case is ignored, so "alpha", "Beta", "gamma" come out in that order.
        groups = [.. groups.OrderBy(g => g.GroupName, StringComparer.OrdinalIgnoreCase)];

        listGroups.ItemsSource = groups;
        // SelectedGroup is the view's own selection (above); this is that
        // selection in the list.
        listGroups.SelectedItem = wanted is null ? null : groups.FirstOrDefault(g => g.GroupId == wanted);
        // When the wanted group is gone (deleted, or none was wanted) the first group is taken; an
        // empty list leaves nothing selected.
        if (listGroups.SelectedItem is null && groups.Count > 0)
        {
            listGroups.SelectedIndex = 0;
        }
    }

    void ListGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var group = SelectedGroup;
        // With no group selected the group tabs are disabled and the share list and detail are
        // emptied, so no share action has a group to act on.
        groupTabs.IsEnabled = group is not null;
        if (group is null)
        {
            listGroupShares.ItemsSource = null;
            groupShareDetail.IsEnabled = false;
            return;
        }

        // No `keep` is passed, so the share last chosen (`_wantedGroupShareId`) is looked for in
        // this group.
        ShowGroupShares(group);
    }

    async void BtnAddGroup_Click(object sender, RoutedEventArgs e)
    {
        List<ShareGroup> groups;
        try
        {
            // The names are read again from the store, not taken from the list, so the free name
            // is chosen against the groups as they are now.
            groups = await _store.GetGroupsAsync();
        }
        catch (Exception ex)
        {
            Report("Could not read the groups: " + ex.Message);
            return;
        }

        string name = FreeName("New group", groups.Select(g => g.GroupName));

        // `created` stays null if the call throws, and `TryAsync` then returns false before it is
        // used.
        ShareGroup created = null;
        if (!await TryAsync(async () => created = await _store.CreateGroupAsync(name), "Could not create the group"))
        {
            return;
        }

        // If the store returned no group, `keep` is null and the reload keeps the previous
        // selection instead.
        await LoadGroupsAsync(created?.GroupId);
    }

    async void BtnRenameGroup_Click(object sender, RoutedEventArgs e)
    {
        var group = SelectedGroup;
        if (group is null)
        {
            return;
        }

        // The current name is offered as the starting text; a cancelled or blank answer changes
        // nothing.
        string name = await PromptDialog.AskAsync(this, "Rename group", "New group name", group.GroupName);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        GroupResponse response = null;
        if (!await TryAsync(async () => response = await _store.RenameGroupAsync(group.GroupId, name.Trim()), "Could not rename the group"))
        {
            return;
        }

        // A failure can come back two ways: an exception, caught by `TryAsync`, or a response
        // carrying `Error` text. A null response counts as success.
        if (response is not null && !string.IsNullOrEmpty(response.Error))
        {
            Report(response.Error);
            return;
        }

        await LoadGroupsAsync(group.GroupId);
    }

    async void BtnDeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        var group = SelectedGroup;
        if (group is null)
        {
            return;
        }

        if (!await ConfirmDialog.AskAsync(this, "Delete group",
            $"Are you sure you want to delete group '{group.GroupName}'?", "Delete", width: 420))
        {
            return;
        }

        GroupResponse response = null;
        if (!await TryAsync(async () => response = await _store.DeleteGroupAsync(group.GroupId), "Could not delete the group"))
        {
            return;
        }

        if (response is not null && !string.IsNullOrEmpty(response.Error))
        {
            Report(response.Error);
            return;
        }

        // With the selection cleared, the reload has no wanted id and falls back to the first
        // group.
        listGroups.SelectedItem = null;
        await LoadGroupsAsync();
        await LoadUsersAsync(); // a deleted group takes its file shares off every user.
    }

    // ---------------------------------------------------------------------
    // Group file shares
    // ---------------------------------------------------------------------

    ShareRow SelectedGroupShareRow => listGroupShares.SelectedItem as ShareRow;

    void ShowGroupShares(ShareGroup group, Guid? keep = null)
    {
        // `_wantedGroupShareId` is kept across reloads and group switches, so reselecting a group
        // reselects its last chosen share if it is still there.
        Guid? wanted = keep ?? _wantedGroupShareId;

        // Rows follow `DisplayOrder`, the same order `MoveGroupShareAsync` counts positions in; a
        // group without shares gives an empty list.
        var rows = (group.GroupShares ?? [])
            .OrderBy(s => s.DisplayOrder)
            .Select(s => new ShareRow(s, _store is LocalSettingsStore))
            .ToList();
        listGroupShares.ItemsSource = rows;

        // Matched by `ShareId` because the rows are new objects; no match leaves nothing selected
        // and the detail disabled.
        listGroupShares.SelectedItem = wanted is null ? null : rows.FirstOrDefault(r => r.Share.ShareId == wanted);
        ShowGroupShareDetail();
    }

    void ListGroupShares_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a real selection is stored, so a selection that goes null, for instance while the
        // rows are replaced, leaves the last id in place.
        if (SelectedGroupShareRow is not null)
        {
            _wantedGroupShareId = SelectedGroupShareRow.Share.ShareId;
        }

        ShowGroupShareDetail();
    }

    void ShowGroupShareDetail()
    {
        var row = SelectedGroupShareRow;
        groupShareDetail.IsEnabled = row is not null;
        if (row is null)
        {
            return;
        }

        // Null fields are shown as empty text; the path check and the picture are refreshed
        // together with the fields.
        tbGroupShareName.Text = row.Share.Name ?? string.Empty;
        tbGroupSharePath.Text = row.Share.Path ?? string.Empty;
        tbGroupShareDescription.Text = row.Share.Description ?? string.Empty;
        cbGroupShareReadOnly.IsChecked = row.Share.IsReadOnly;
        ShowPathProblem(row.Share.Path, lblGroupSharePathError);
        ShowPicture(imgGroupSharePicture, () => _store.GetSharePictureAsync(row.Share.ShareId, isGroupShare: true));
    }

    async void BtnAddGroupShare_Click(object sender, RoutedEventArgs e)
    {
        var group = SelectedGroup;
        if (group is null)
        {
            return;
        }

        // Names come from the group already in memory, unlike adding a group, which reads the
        // groups again first.
        string name = FreeName("New share", (group.GroupShares ?? []).Select(s => s.Name));
        if (!await TryAsync(() => _store.CreateGroupShareAsync(group.GroupId, name), "Could not create the share"))
        {
            return;
        }

        // Users are read again too, since group shares also show on members, as the removal prompt
        // says.
        await LoadGroupsAsync(group.GroupId);
        await LoadUsersAsync();
    }

    async void BtnRemoveGroupShare_Click(object sender, RoutedEventArgs e)
    {
        var group = SelectedGroup;
        var row = SelectedGroupShareRow;
        if (group is null || row is null)
        {
            return;
        }

        if (!await ConfirmDialog.AskAsync(this, "Remove share",
            $"Remove the share '{row.Share.Name}' from {group.GroupName}? " +
            "It will be taken off every member as well.", "Remove", width: 420))
        {
            return;
        }

        GroupFileShareResponse response = null;
        if (!await TryAsync(async () => response = await _store.DeleteGroupShareAsync(group.GroupId, row.Share.ShareId), "Could not remove the share"))
        {
            return;
        }

        // Share responses carry their failure in `ErrorMessage`, not `Error`; a null response
        // counts as success.
        if (response is not null && !string.IsNullOrEmpty(response.ErrorMessage))
        {
            Report(response.ErrorMessage);
            return;
        }

        await LoadGroupsAsync(group.GroupId);
        await LoadUsersAsync();
    }

    async void BtnSaveGroupShare_Click(object sender, RoutedEventArgs e)
    {
        var group = SelectedGroup;
        var row = SelectedGroupShareRow;
        if (group is null || row is null)
        {
            return;
        }

        // The form's values are written into the row's share object, which is then sent whole;
        // null text becomes empty, and an indeterminate checkbox counts as not read-only.
        row.Share.Name = tbGroupShareName.Text ?? string.Empty;
        row.Share.Path = tbGroupSharePath.Text ?? string.Empty;
        row.Share.Description = tbGroupShareDescription.Text ?? string.Empty;
        row.Share.IsReadOnly = cbGroupShareReadOnly.IsChecked == true;
        if (!await TryAsync(() => _store.UpdateGroupShareAsync(row.Share), "Could not save the share"))
        {
            return;
        }

        await LoadGroupsAsync(group.GroupId);
        await LoadUsersAsync();
    }

    void TbGroupSharePath_TextChanged(object sender, TextChangedEventArgs e)
    {
        // While `_loading` is set, or no share is selected, typing in the path field does not
        // check the path.
        if (_loading || SelectedGroupShareRow is null)
        {
            return;
        }

        ShowPathProblem(tbGroupSharePath.Text, lblGroupSharePathError);
    }

    async void BtnBrowseGroupSharePath_Click(object sender, RoutedEventArgs e)
    {
        // Null means the picker was closed without a folder; setting the text raises the change
        // event, which checks the new path.
        string chosen = await PickFolderAsync("Select server file share path");
        if (chosen is not null)
        {
            tbGroupSharePath.Text = chosen;
        }
    }

    // "Promote" and "Demote".
    async void BtnGroupShareUp_Click(object sender, RoutedEventArgs e) => await MoveGroupShareAsync(-1);

    async void BtnGroupShareDown_Click(object sender, RoutedEventArgs e) => await MoveGroupShareAsync(1);

    /// <summary>
    /// Positions are indexes in the `DisplayOrder`-sorted list, not `DisplayOrder` values. With
    /// three shares and the middle one selected, `from` is 1; up gives `to` 0 and down gives 2.
    /// Down on the last one gives 3, which is not below `Count`, so nothing happens.
    /// </summary>
    async Task MoveGroupShareAsync(int direction)
    {
        var group = SelectedGroup;
        var row = SelectedGroupShareRow;
        if (group is null || row is null)
        {
            return;
        }

        var current = (group.GroupShares ?? []).OrderBy(s => s.DisplayOrder).ToList();
        int from = current.FindIndex(s => s.ShareId == row.Share.ShareId);
        int to = from + direction;
        if (from < 0 || to < 0 || to >= current.Count)
        {
            return;
        }

        if (!await TryAsync(() => _store.ReorderGroupShareAsync(group.GroupId, row.Share.ShareId, from, to), "Could not reorder the shares"))
        {
            return;
        }

        // Only the groups are read again after a move; users are not reloaded here.
        await LoadGroupsAsync(group.GroupId);
    }

    // ---------------------------------------------------------------------
    // Pictures - for a user, for one of their shares, and for a
    // group share.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Shows one picture in one image control. A control shared by several selections
    /// (every share's, for one) could otherwise be left showing another selection's
    /// picture by a read that comes back late.
    /// </summary>
    void ShowPicture(Image target, Func<Task<byte[]>> read)
    {
        // One counter per control. If the first call for a control gets 1 and a second call gets 2
        // before the first read returns, the first reply finds 2 and is dropped.
        _pictureRequests.TryGetValue(target, out int seen);
        int mine = seen + 1;
        _pictureRequests[target] = mine;
        // The old picture is cleared at once, so it is not shown while the new one is being read.
        target.Source = null;

        // The read runs in the background and is not awaited; a failed read or empty bytes leave
        // the control blank, and no report is made.
        _ = Task.Run(async () =>
        {
            byte[] bytes;
            try
            {
                bytes = await read();
            }
            catch (Exception)
            {
                return;
            }

            if (bytes is null || bytes.Length == 0)
            {
                return;
            }

            Ui.Post(() =>
            {
                // The counter is checked in the posted callback, at the moment the picture would
                // be shown, not when the read finished.
                if (!_pictureRequests.TryGetValue(target, out int current) || mine != current)
                {
                    return; // a later picture, or none, for this control
                }

                try
                {
                    using var stream = new MemoryStream(bytes);
                    // The picture is decoded at a width of 256; bytes that fail to decode leave
                    // the control blank.
                    target.Source = Bitmap.DecodeToWidth(stream, 256, BitmapInterpolationMode.HighQuality);
                }
                catch (Exception)
                {
                    target.Source = null;
                }
            });
        });
    }

    async void BtnUserPicture_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null)
        {
            return;
        }

        // A null result means the dialog was cancelled.
        byte[] picture = await PictureDialog.PickAsync(this, "Select a picture for " + user.Username);
        if (picture is null)
        {
            return;
        }

        if (!await TryAsync(() => _store.SetUserPictureAsync(user.UserId, picture), "Could not save the picture"))
        {
            return;
        }

        // After saving, the picture is read back from the store rather than shown from the picked
        // bytes, so the control shows what the store holds.
        ShowPicture(imgUserPicture, () => _store.GetUserPictureAsync(user.UserId));
    }

    async void BtnClearUserPicture_Click(object sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null)
        {
            return;
        }

        // An empty byte array is what clears a picture, here and for both kinds of share.
        if (!await TryAsync(() => _store.SetUserPictureAsync(user.UserId, []), "Could not remove the picture"))
        {
            return;
        }

        // The control is blanked directly, without a read back.
        imgUserPicture.Source = null;
    }

    async void BtnSharePicture_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedShareRow;
        if (row is null)
        {
            return;
        }

        byte[] picture = await PictureDialog.PickAsync(this, "Select a picture for " + row.Share.Name);
        if (picture is null)
        {
            return;
        }

        if (!await TryAsync(() => _store.SetSharePictureAsync(row.Share.ShareId, picture, isGroupShare: false), "Could not save the picture"))
        {
            return;
        }

        ShowPicture(imgSharePicture, () => _store.GetSharePictureAsync(row.Share.ShareId, isGroupShare: false));
    }

    async void BtnClearSharePicture_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedShareRow;
        if (row is null)
        {
            return;
        }

        if (!await TryAsync(() => _store.SetSharePictureAsync(row.Share.ShareId, [], isGroupShare: false), "Could not remove the picture"))
        {
            return;
        }

        imgSharePicture.Source = null;
    }

    async void BtnGroupSharePicture_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroupShareRow;
        if (row is null)
        {
            return;
        }

        byte[] picture = await PictureDialog.PickAsync(this, "Select a picture for " + row.Share.Name);
        if (picture is null)
        {
            return;
        }

        if (!await TryAsync(() => _store.SetSharePictureAsync(row.Share.ShareId, picture, isGroupShare: true), "Could not save the picture"))
        {
            return;
        }

        ShowPicture(imgGroupSharePicture, () => _store.GetSharePictureAsync(row.Share.ShareId, isGroupShare: true));
    }

    async void BtnClearGroupSharePicture_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedGroupShareRow;
        if (row is null)
        {
            return;
        }

        if (!await TryAsync(() => _store.SetSharePictureAsync(row.Share.ShareId, [], isGroupShare: true), "Could not remove the picture"))
        {
            return;
        }

        imgGroupSharePicture.Source = null;
    }

    // ---------------------------------------------------------------------
    // Server settings
    // ---------------------------------------------------------------------

    async Task LoadServerSettingsAsync()
    {
        FileServerCoreConfiguration cfg;
        try
        {
            // If the read fails, every field keeps what it showed before.
            cfg = await _store.GetCoreConfigurationAsync();
        }
        catch (Exception e)
        {
            Report("Could not read the server settings: " + e.Message);
            return;
        }

        // Integers are shown with the default `ToString` of the current culture, which `ParseInt`
        // reads back.
        tbFileServerPort.Text = cfg.FileServerPort.ToString();
        tbServerAdminPort.Text = cfg.ServerAdminPort.ToString();
        tbMaxSessionsPerUser.Text = cfg.MaxSessionsPerUser.ToString();
        tbMaxConnectionsPerSession.Text = cfg.MaxConnectionsPerSession.ToString();
        tbLogFolderLimitMb.Text = cfg.LogFolderLimitMb.ToString();

        cbTerminalsEnabled.IsChecked = cfg.TerminalsEnabled;
        cbLoginTerminalsEnabled.IsChecked = cfg.LoginTerminalsEnabled;
        // The SSH host and port come from the configuration just read; only the text shows them,
        // and nothing here edits them.
        tbLoginTerminalsState.Text = $"Users with 'May open login terminals' log in to an operating system " +
            $"account of their own on this machine, through its SSH server at {cfg.SshHost}:{cfg.SshPort} - " +
            "so the shell runs as that account, not the server's. That SSH server must be running. " +
            "Where it is, is set on the server machine: belmetro-server config set login-terminal-ssh-host, " +
            "login-terminal-ssh-port.";
        tbTerminalShell.Text = cfg.TerminalShell ?? string.Empty;
        tbMaxTerminalsPerUser.Text = cfg.MaxTerminalsPerUser.ToString();
        tbMaxTerminals.Text = cfg.MaxTerminals.ToString();
        tbTerminalMaxProcesses.Text = cfg.TerminalMaxProcesses.ToString();
        tbTerminalMaxMemoryMb.Text = cfg.TerminalMaxMemoryMb.ToString();

        cbRdpEnabled.IsChecked = cfg.RdpEnabled;
        cbVncEnabled.IsChecked = cfg.VncEnabled;
        tbDesktopUser.Text = cfg.DesktopUser ?? string.Empty;
        // With RDP off, only "off" is shown and the target host and port are left out.
        tbRemoteDesktopState.Text =
            $"RDP: {(cfg.RdpEnabled ? $"on, to {cfg.RdpTargetHost}:{cfg.RdpTargetPort}" : "off")}. " +
            $"The remote desktop: {(cfg.VncEnabled ? "on" : "off")}. " +
            "These take effect when the settings are saved. Where the RDP service is (rdp-host, rdp-port) is set on the server machine: belmetro-server config set.";

        ShowTunnels(cfg);

        tbMailServerHostname.Text = cfg.MailServerHostname ?? string.Empty;
        tbMailServerPort.Text = cfg.MailServerPort.ToString();
        tbMailServerUsername.Text = cfg.MailServerUsername ?? string.Empty;
        tbMailServerPassword.Text = cfg.MailServerPassword ?? string.Empty;

        cbHasPrivateShareByDefault.IsChecked = cfg.HasPrivateShareByDefault;
        cbHasDefaultPrivateQuota.IsChecked = cfg.HasDefaultPrivateQuotaSize;
        // Current culture on purpose: 2.5 shows as "2,5" in a culture with a decimal comma, which
        // `ParseDouble` tries first and reads back as 2.5.
        tbDefaultPrivateQuotaSize.Text = cfg.DefaultPrivateQuotaSize.ToString(CultureInfo.CurrentCulture);
        tbPrivateShareDefaultPath.Text = cfg.DefaultPrivateSharePath ?? string.Empty;

        cbServerUserCannotChangePassword.IsChecked = cfg.UserCannotChangePassword;
        cbServerPasswordNeverExpire.IsChecked = cfg.PasswordNeverExpire;
        tbPasswordValidPeriod.Text = cfg.PasswordValidPeriod.ToString();
        tbNotifyBeforePasswordExpiry.Text = cfg.NotifyBeforePasswordExpiry.ToString();

        cbHasDefaultDlSpeedLimit.IsChecked = cfg.HasDefaultDlSpeedLimit;
        // A speed limit with no value is shown as 0.
        tbDefaultDlSpeedLimit.Text = (cfg.DefaultDlSpeedLimit ?? 0).ToString(CultureInfo.CurrentCulture);
        cbHasDefaultUlSpeedLimit.IsChecked = cfg.HasDefaultUlSpeedLimit;
        tbDefaultUlSpeedLimit.Text = (cfg.DefaultUlSpeedLimit ?? 0).ToString(CultureInfo.CurrentCulture);
    }
}
