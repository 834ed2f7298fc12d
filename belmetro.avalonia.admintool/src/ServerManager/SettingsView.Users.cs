/*
 * Handles the user part of the server settings view: deleting a user, saving details and speed
 * limits, passwords and password policy, unlocking, group membership, IP filters, per-user shares
 * and quota. Most handlers read SelectedUser, stop if it is null, run one or more _store calls
 * inside TryAsync, and on success call LoadUsersAsync with the user's id as keep. Share selection
 * survives these reloads through _wantedShareId. The _loading flag keeps the path check from
 * running while ShowShareDetail fills the fields. _pathCheck numbers each path check so that an
 * older background answer cannot overwrite a newer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common.Threading;
using belmetro.server.FileServer;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.UserModels;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.avalonia.admintool.ServerManager;

public partial class SettingsView : UserControl
{
    // ========== users ==========

    private async void BtnDeleteUser_Click(object? sender, RoutedEventArgs e)
    {
        // The user is read once into a local, so every later step uses the same id even if the
        // list selection changes during the awaits.
        var user = SelectedUser;
        if (user is null) return;
        // Nothing is deleted unless the confirm dialog returns true.
        if (!await ConfirmDialog.AskAsync(this, "Delete user",
                $"Are you sure you want to delete user '{user.Username}'? All user data will be erased!",
                "Delete", 420)) return;
        // response stays null if the call throws. TryAsync then returns false and the handler
        // stops; a null response with a true result is treated as success.
        UserResponse? response = null;
        if (!await TryAsync(async () =>
            {
                response = await _store.DeleteUserAsync(user.UserId);
            }, "Could not delete the user"))
            return;
        // A refusal from the store arrives as a response with HasError, not as an exception, so it
        // is reported here and the list is not reloaded.
        if (response is not null && response.HasError)
        {
            Report(response.Error);
            return;
        }
        // The selection is cleared and the reload is given no keep id, since the deleted user will
        // not be in the new list.
        listUsers.SelectedItem = null;
        await LoadUsersAsync();
    }

    private async void BtnSaveUser_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null) return;

        // Both store calls share one TryAsync. If the details update throws, the speed settings
        // are never sent. If only the speed update throws, the details are already saved.
        if (!await TryAsync(async () =>
        {
            await _store.UpdateUserDetailsAsync(new UserDetails
            {
                UserId = user.UserId,
                UserName = user.Username,
                FirstName = tbFirstName.Text ?? string.Empty,
                LastName = tbLastName.Text ?? string.Empty,
                Email = tbEmail.Text ?? string.Empty,
                AccountNotes = tbAccountNotes.Text ?? string.Empty,
                IsEnabled = cbIsEnabled.IsChecked == true,
                IsAdmin = cbIsAdmin.IsChecked == true,
                CanOpenTerminal = cbCanOpenTerminal.IsChecked == true,
                CanOpenLoginTerminal = cbCanOpenLoginTerminal.IsChecked == true,
                CanUseRdp = cbCanUseRdp.IsChecked == true,
                CanUseVnc = cbCanUseVnc.IsChecked == true,
                AllowedTunnels = CheckedTunnels(user),
                HasValidToDate = cbUserValidDate.IsChecked == true,
                ValidToDate = dpValidDate.SelectedDate?.DateTime
            });

            await _store.UpdateUserSpeedSettingsAsync(new UserSpeedLimitSettings
            {
                UserId = user.UserId,
                UseDefaultDlSpeedLimit = cbUseDefaultDlSpeedLimit.IsChecked == true,
                HasDlSpeedLimit = cbHasDlSpeedLimit.IsChecked == true,
                DlSpeedLimit = ParseDouble(tbDlSpeedLimit.Text, 0),
                UseDefaultUlSpeedLimit = cbUseDefaultUlSpeedLimit.IsChecked == true,
                HasUlSpeedLimit = cbHasUlSpeedLimit.IsChecked == true,
                UlSpeedLimit = ParseDouble(tbUlSpeedLimit.Text, 0)
            });
        }, "Could not save the user")) return;

        // Reloading with keep reselects this user, so the form shows what the store now holds.
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnSetPassword_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null) return;

        var answer = await PasswordDialog.AskAsync(this, user.Username);
        // A null answer means the password dialog was left without a password, and nothing is
        // sent.
        if (answer is null) return;

        UpdateUserPasswordResponse? response = null;
        if (!await TryAsync(async () =>
            {
                response = await _store.UpdateUserPasswordAsync(user.UserId, answer.Password,
                    answer.MustChangeAtNextLogon);
            }, "Could not set the password"))
            return;
        // Password failures are signalled by IsSuccess and Message rather than HasError and Error
        // as in delete.
        if (response is not null && !response.IsSuccess)
        {
            Report(response.Message);
            return;
        }
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnSavePasswordPolicy_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null) return;
        // The lambda returns the store task directly, because there is only one call and no
        // response to keep.
        if (!await TryAsync(() => _store.UpdateUserPasswordPolicyAsync(new UserPasswordPolicy
            {
                UserId = user.UserId,
                UseDefaultPasswordPolicy = cbUseDefaultPasswordPolicy.IsChecked == true,
                UserCannotChangePassword = cbUserCannotChangePassword.IsChecked == true,
                PasswordNeverExpire = cbPasswordNeverExpire.IsChecked == true,
                PasswordValidLengthInDays = ParseInt(tbPasswordValidLengthInDays.Text, 0),
                PasswordDaysToNotifyBeforeExpire = ParseInt(tbPasswordDaysToNotify.Text, 0)
            }), "Could not save the password policy")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnUnlock_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        // A click for a user who is not locked does nothing.
        if (user is null || !user.IsLocked) return;
        if (!await TryAsync(() => _store.UnlockUserAsync(user.UserId), "Could not unlock the account")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    private async Task ShowUserGroupsAsync(FileServerUser user)
    {
        List<ShareGroup> groups;
        // If the groups cannot be read, the failure is reported and both group lists keep their
        // previous contents.
        try { groups = await _store.GetGroupsAsync(); }
        catch (Exception ex) { Report("Could not read the groups: " + ex.Message); return; }

        // Only groups whose GroupId is in ConnectedGroups are listed; a null ConnectedGroups gives
        // an empty list. For example, groups A, B and C with B connected show B here, while the
        // combo box below offers all of A, B and C.
        listUserGroups.ItemsSource = groups
            .Where(g => user.ConnectedGroups is not null && user.ConnectedGroups.Contains(g.GroupId))
            .ToList();
        listUserGroups.DisplayMemberBinding = new Avalonia.Data.Binding("GroupName");
        cbAllGroups.ItemsSource = groups;
        cbAllGroups.DisplayMemberBinding = new Avalonia.Data.Binding("GroupName");
    }

    private async void BtnAddGroupToUser_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        // The pattern both checks that a group is picked and casts it.
        if (user is null || cbAllGroups.SelectedItem is not ShareGroup group) return;
        if (!await TryAsync(() => _store.ConnectGroupToUserAsync(user.UserId, group.GroupId),
                "Could not add the group")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnRemoveGroupFromUser_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null || listUserGroups.SelectedItem is not ShareGroup group) return;
        if (!await TryAsync(() => _store.DisconnectGroupFromUserAsync(user.UserId, group.GroupId),
                "Could not remove the group")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    // ========== ip filters ==========

    private void ShowIpFilters(FileServerUser user)
    {
        // ToList builds a new list from the user's filters; a null filter list shows as empty.
        listIpFilters.ItemsSource = user.IpFilterList?.ToList() ?? new List<IpFilter>();
        listIpFilters.DisplayMemberBinding = new Avalonia.Data.Binding("Filter");
    }

    /// <summary>
    /// Returns a copy of what the list shows, so the add and delete handlers can change it without
    /// touching ItemsSource. An unset or foreign ItemsSource gives an empty list.
    /// </summary>
    private List<IpFilter> CurrentIpFilters() =>
        (listIpFilters.ItemsSource as IEnumerable<IpFilter>)?.ToList() ?? new List<IpFilter>();

    private async void BtnAddIpFilter_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null || string.IsNullOrWhiteSpace(tbIpFilter.Text)) return;
        var filters = CurrentIpFilters();
        // Combo index 0 marks an IP, 1 a CIDR range and 2 a DNS lookup. Any other index, such as
        // -1 with nothing picked, leaves all three flags false.
        filters.Add(new IpFilter
        {
            Filter = tbIpFilter.Text.Trim(),
            IsIp = cbIpFilterKind.SelectedIndex == 0,
            IsCidr = cbIpFilterKind.SelectedIndex == 1,
            IsDnsLookup = cbIpFilterKind.SelectedIndex == 2
        });
        // The whole list is sent and replaces the user's filters. The text box is cleared only
        // after success, so a failed entry stays for another try.
        if (!await TryAsync(() => _store.SetIpFiltersAsync(user.UserId, filters), "Could not add the filter")) return;
        tbIpFilter.Text = string.Empty;
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnDeleteIpFilter_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null || listIpFilters.SelectedItem is not IpFilter filter) return;
        var filters = CurrentIpFilters();
        filters.RemoveAll(f => f.Filter == filter.Filter);
        if (!await TryAsync(() => _store.SetIpFiltersAsync(user.UserId, filters), "Could not delete the filter")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    // ========== user shares ==========

    private ShareRow? SelectedShareRow => listShares.SelectedItem as ShareRow;

    private void ShowShares(FileServerUser user, Guid? keep = null)
    {
        // An explicit keep id wins over the remembered share id.
        var wanted = keep ?? _wantedShareId;
        var rows = (user.FileShareList ?? new List<FileShare>())
            .OrderBy(s => s.DisplayOrder)
            .Select(s => new ShareRow(s, _store is LocalSettingsStore))
            .ToList();
        listShares.ItemsSource = rows;
        // If the wanted share is no longer in the list, nothing is selected, and ShowShareDetail
        // disables the detail panel.
        listShares.SelectedItem = wanted is null ? null : rows.FirstOrDefault(r => r.Share.ShareId == wanted);
        ShowShareDetail();
    }

    private void ListShares_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only a real selection is remembered. A selection cleared while the list is rebuilt does
        // not lose the share to reselect after the reload.
        if (SelectedShareRow is not null)
            _wantedShareId = SelectedShareRow.Share.ShareId;
        ShowShareDetail();
    }

    /// <summary>The selected share in the fields.</summary>
    private void ShowShareDetail()
    {
        var row = SelectedShareRow;
        shareDetail.IsEnabled = row is not null;
        if (row is null) return;
        // The previous value is restored rather than set to false, so a call made while loading
        // was already on does not end it early. While the flag is set, TbSharePath_TextChanged
        // skips its check; the path is checked once below instead.
        var loading = _loading;
        _loading = true;
        try
        {
            tbShareName.Text = row.Share.Name ?? string.Empty;
            tbSharePath.Text = row.Share.Path ?? string.Empty;
            tbShareDescription.Text = row.Share.Description ?? string.Empty;
            cbShareReadOnly.IsChecked = row.Share.IsReadOnly;
            cbShareIsDefault.IsChecked = row.Share.IsDefault;
        }
        finally { _loading = loading; }
        ShowPathProblem(row.Share.Path, lblSharePathError);
        ShowPicture(imgSharePicture, () => _store.GetSharePictureAsync(row.Share.ShareId, false));
    }

    /// <summary>
    /// Lets the admin know whether a share path is not served: a refused
    /// root for the local store, or a folder that does not exist.
    /// </summary>
    private void ShowPathProblem(string? path, TextBlock label)
    {
        // Every call, even one that returns early, takes a new number. Only the background check
        // holding the latest number may write the label. For example, typing "C:\a" takes 5 and
        // "C:\ab" takes 6. When the answer for 5 arrives, _pathCheck is 6 and that answer is
        // dropped.
        var mine = ++_pathCheck;
        if (string.IsNullOrWhiteSpace(path))
        {
            label.Text = "No path set";
            return;
        }
        // Paths starting with "[UserShares]", in any case, are not checked against the server.
        if (path.StartsWith("[UserShares]", StringComparison.OrdinalIgnoreCase))
        {
            label.Text = string.Empty;   // user shares exist by configuration
            return;
        }
        // The root refusal rule is applied only for the local store; other stores go straight to
        // the existence check.
        if (_store is LocalSettingsStore)
        {
            var refusal = ShareRootPolicy.Refusal(path);
            if (refusal is not null)
            {
                label.Text = "Not served: " + refusal + ". Choose another folder.";
                return;
            }
        }
        label.Text = string.Empty;
        // The existence check runs in the background and is not awaited. If PathExistsAsync
        // throws, the label stays empty.
        _ = Task.Run(async () =>
        {
            bool exists;
            try { exists = await _store.PathExistsAsync(path); }
            catch (Exception) { return; }
            // The label is written through Ui.Post, and only if no newer check has started since.
            Ui.Post(() =>
            {
                if (mine == _pathCheck)
                    label.Text = exists ? string.Empty : "That folder does not exist on the server";
            });
        });
    }

    private async void BtnAddShare_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null) return;
        CreateUserShareResponse? response = null;
        // The create call passes false here; the quota handler passes true when it creates the
        // personal share.
        if (!await TryAsync(async () => response = await _store.CreateUserShareAsync(user.UserId, false), "Could not add the share")) return;
        if (response is not null && !response.IsSuccess)
        {
            Report(response.ErrorMessage);
            return;
        }
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnRemoveShare_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        var row = SelectedShareRow;
        if (user is null || row is null) return;
        // The share is removed only after the user confirms.
        if (!await ConfirmDialog.AskAsync(this, "Remove share", $"Remove the share '{row.Share.Name}' from {user.Username}?", "Remove", 420)) return;
        if (!await TryAsync(() => _store.DeleteUserShareAsync(user.UserId, row.Share.ShareId), "Could not remove the share")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    private async void BtnSetDefaultShare_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        var row = SelectedShareRow;
        if (user is null || row is null) return;
        if (!await TryAsync(() => _store.SetDefaultUserShareAsync(user.UserId, row.Share.ShareId),
                "Could not set the default share")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    /// <summary>Flips the read-only flag of the selected share and saves it.</summary>
    private async void BtnToggleReadOnly_Click(object? sender, RoutedEventArgs e)
    {
        var row = SelectedShareRow;
        if (row is null) return;
        // The flag is flipped on the row's share object itself, which SaveShareAsync then sends to
        // the store.
        row.Share.IsReadOnly = !row.Share.IsReadOnly;
        await SaveShareAsync(row.Share);
    }

    private async void BtnSaveShare_Click(object? sender, RoutedEventArgs e)
    {
        var row = SelectedShareRow;
        if (row is null) return;
        // The tick is the point of the button, and the default is set after
        // the form is saved: read the tick first.
        var wantsDefault = cbShareIsDefault.IsChecked == true && !row.Share.IsDefault;
        row.Share.Name = tbShareName.Text ?? string.Empty;
        row.Share.Path = tbSharePath.Text ?? string.Empty;
        row.Share.Description = tbShareDescription.Text ?? string.Empty;
        row.Share.IsReadOnly = cbShareReadOnly.IsChecked == true;
        // The ids are taken before saving, because the save reloads the users and rebuilds the
        // share rows.
        var userId = row.Share.UserId;
        var shareId = row.Share.ShareId;
        await SaveShareAsync(row.Share);
        // The default is set only when the tick was newly set, and only that case causes the
        // second reload.
        if (wantsDefault && await TryAsync(() => _store.SetDefaultUserShareAsync(userId, shareId),
                "Could not set the default share"))
            await LoadUsersAsync(keep: userId);
    }

    private async Task SaveShareAsync(FileShare share)
    {
        // A selected user is needed for the reload; without one the share is not saved at all.
        var user = SelectedUser;
        if (user is null) return;
        if (!await TryAsync(() => _store.UpdateUserShareAsync(share), "Could not save the share")) return;
        await LoadUsersAsync(keep: user.UserId);
    }

    /// <summary>The path is tested again as it is typed.</summary>
    private void TbSharePath_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Changes made while ShowShareDetail fills the fields, or with no share selected, do not
        // start a check.
        if (!_loading && SelectedShareRow is not null) ShowPathProblem(tbSharePath.Text, lblSharePathError);
    }

    private async void BtnBrowseSharePath_Click(object? sender, RoutedEventArgs e)
    {
        var path = await PickFolderAsync("Select server file share path");
        // A cancelled folder picker returns null and leaves the path unchanged.
        if (path is not null) tbSharePath.Text = path;
    }

    // ========== quota ==========

    /// <summary>The quota fields and the personal-share tick.</summary>
    private async void BtnSaveQuota_Click(object? sender, RoutedEventArgs e)
    {
        var user = SelectedUser;
        if (user is null) return;
        if (!await TryAsync(async () =>
        {
            // The quota is saved first. Then the personal share is created or deleted to match the
            // tick, compared with HasUserShare as last loaded. If the quota call throws, the
            // personal share is left unchanged.
            await _store.UpdateUserQuotaAsync(new UserQuotaSettings
            {
                UserId = user.UserId,
                UseDefaultQuotaSettings = cbUseDefaultQuota.IsChecked == true,
                HasUserShareQuota = cbHasQuota.IsChecked == true,
                QuotaGb = ParseDouble(tbQuota.Text, 0)
            });
            var wantPersonal = cbHasPersonalShare.IsChecked == true;
            if (wantPersonal && !user.HasUserShare)
                await _store.CreateUserShareAsync(user.UserId, true);
            else if (!wantPersonal && user.HasUserShare)
            {
                // Only the first share marked IsPrivateShare is deleted. If none is found, nothing
                // is deleted even though HasUserShare was true.
                var personal = user.FileShareList?.FirstOrDefault(s => s.IsPrivateShare);
                if (personal is not null) await _store.DeleteUserShareAsync(user.UserId, personal.ShareId);
            }
        }, "Could not save the quota")) return;
        await LoadUsersAsync(keep: user.UserId);
    }
}
