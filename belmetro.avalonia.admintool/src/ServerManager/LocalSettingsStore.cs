/*
 * Serves every store operation by calling the static user, group and core-configuration
 * controllers synchronously on the caller's thread, then wrapping the result in an
 * already-completed task so it fits the asynchronous SettingsStore shape. The constructor prepares
 * and secures the server data location once per instance. Operations on groups and group shares
 * call the group controller first and then the matching user-controller method, so user records
 * follow the group change within one call. Folder browsing reads ready drives and immediate
 * subdirectories straight from the local file system.
 */
using System.IO;
using belmetro.server.Settings;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.UserModels;
using belmetro.core.Utils;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.avalonia.admintool.ServerManager;

/// <summary>
/// Browses the server on this machine by calling the settings assembly's own
/// controllers directly.
/// </summary>
public sealed class LocalSettingsStore : SettingsStore
{
    public override bool BrowsesThisMachine => true;

    /// <summary>
    /// Set when the server data could not be secured.
    /// </summary>
    public string? Warning { get; }

    public LocalSettingsStore()
    {
        // EnsureServerData runs before Secure on every construction, and whatever Secure returns
        // is kept unchanged as Warning.
        Warning = ServerDataSecurity.Secure(AppPaths.EnsureServerData());
    }

    /// <summary>
    /// The controller call is evaluated as the argument before the task exists, so a controller
    /// exception is thrown straight out of the override instead of being stored in a faulted task.
    /// </summary>
    private static Task<T> Done<T>(T value) => Task.FromResult(value);
    private static Task Done() => Task.CompletedTask;

    /// <summary>
    /// A null list or configuration from a controller is replaced by a new empty instance, so these
    /// three getters never hand back null.
    /// </summary>
    public override Task<List<FileServerUser>> GetUsersAsync() => Done(UserController.GetAllUsers() ?? new());
    public override Task<List<ShareGroup>> GetGroupsAsync() => Done(GroupController.GetGroups() ?? new());
    public override Task<FileServerCoreConfiguration> GetCoreConfigurationAsync() => Done(FileServerCoreConfigurationController.LoadFileServerCoreConfiguration() ?? new());
    /// <summary>
    /// Null, empty or whitespace paths return false without touching the file system.
    /// </summary>
    public override Task<bool> PathExistsAsync(string path) => Done(!string.IsNullOrWhiteSpace(path) && Directory.Exists(path));

    public override Task<FileServerUser?> CreateUserAsync(string username) => Done(UserController.CreateUser(username));
    public override Task<UserResponse?> RenameUserAsync(Guid userId, string newName) => Done(UserController.RenameUser(userId, newName));
    public override Task<UserResponse?> DeleteUserAsync(Guid userId) => Done(UserController.DeleteUser(userId));
    public override Task UpdateUserDetailsAsync(UserDetails details) { UserController.UpdateUserDetails(details); return Done(); }
    public override Task UpdateUserSpeedSettingsAsync(UserSpeedLimitSettings speed) { UserController.UpdateUserSpeedSettings(speed); return Done(); }
    public override Task UpdateUserPasswordPolicyAsync(UserPasswordPolicy policy) { UserController.UpdateUserPasswordPolicy(policy); return Done(); }
    public override Task<UpdateUserPasswordResponse?> UpdateUserPasswordAsync(Guid userId, string password, bool mustChangeAtNextLogon) => Done(UserController.UpdateUserPassword(userId, password, mustChangeAtNextLogon));
    public override Task UpdateUserQuotaAsync(UserQuotaSettings quota) { UserController.UpdateUserQuotaSettings(quota); return Done(); }
    public override Task SetIpFiltersAsync(Guid userId, List<IpFilter> filters) { UserController.UpdateUserIpFilters(userId, filters); return Done(); }
    public override Task UnlockUserAsync(Guid userId) { UserController.UnlockUser(userId); return Done(); }

    /// <summary>
    /// The controller works on lists, so one-element lists connect exactly this one user to this
    /// one group.
    /// </summary>
    public override Task ConnectGroupToUserAsync(Guid userId, Guid groupId) { UserController.ConnectGroupsToUsers(new List<Guid> { userId }, new List<Guid> { groupId }); return Done(); }
    public override Task DisconnectGroupFromUserAsync(Guid userId, Guid groupId) { UserController.DisconnectUserFromGroup(userId, groupId); return Done(); }

    public override Task<CreateUserShareResponse?> CreateUserShareAsync(Guid userId, bool isPersonalShare) => Done(UserController.CreateUserShare(userId, isPersonalShare));
    public override Task DeleteUserShareAsync(Guid userId, Guid shareId) { UserController.DeleteUserShare(userId, shareId); return Done(); }
    public override Task UpdateUserShareAsync(FileShare share) { UserController.UpdateUserShare(share); return Done(); }
    public override Task SetDefaultUserShareAsync(Guid userId, Guid shareId) { UserController.UpdateDefaultUserShare(userId, shareId); return Done(); }
    /// <summary>
    /// The four arguments are packed into one ReorderUserShare request for the controller.
    /// </summary>
    public override Task ReorderUserShareAsync(Guid userId, Guid shareId, int fromIndex, int toIndex)
    { UserController.UpdateReorderFileShare(new ReorderUserShare { UserId = userId, ShareId = shareId, FromIndex = fromIndex, ToIndex = toIndex }); return Done(); }

    public override Task<ShareGroup?> CreateGroupAsync(string groupName) => Done(GroupController.CreateGroup(groupName));
    public override Task<GroupResponse?> RenameGroupAsync(Guid groupId, string newName) => Done(GroupController.RenameGroup(groupId, newName));

    /// <summary>
    /// Deleting a group also removes it from every user that references it.
    /// </summary>
    public override Task<GroupResponse?> DeleteGroupAsync(Guid groupId)
    {
        var result = GroupController.DeleteGroup(groupId);
        // User cleanup runs whatever DeleteGroup returned, and the group controller's result is
        // what the caller receives.
        UserController.DeleteGroupFromUsers(groupId);
        return Done(result);
    }

    /// <summary>
    /// A group share is propagated to all users in the group.
    /// </summary>
    public override Task<FileShare?> CreateGroupShareAsync(Guid groupId, string shareName)
    {
        var share = GroupController.CreateGroupShare(groupId, shareName);
        // Users get the share only when the group controller created one; a null result goes back
        // to the caller with no user update.
        if (share != null) UserController.AddGroupShareToUsers(share);
        return Done(share);
    }

    public override Task<GroupFileShareResponse?> DeleteGroupShareAsync(Guid groupId, Guid shareId)
    {
        var result = GroupController.DeleteGroupShare(groupId, shareId);
        // As with group deletion, the share is removed from users regardless of the group
        // controller's result.
        UserController.DeleteGroupShareFromUsers(groupId, shareId);
        return Done(result);
    }

    public override Task UpdateGroupShareAsync(FileShare share)
    {
        // If the controller returns no updated share, the caller's share is pushed to users as
        // given.
        var updated = GroupController.UpdateGroupShare(share) ?? share;
        UserController.UpdateGroupShareForUsers(updated);
        return Done();
    }

    public override Task ReorderGroupShareAsync(Guid groupId, Guid shareId, int fromIndex, int toIndex)
    { GroupController.ReorderGroupShare(groupId, shareId, fromIndex, toIndex); return Done(); }

    public override Task<byte[]?> GetUserPictureAsync(Guid userId) => Done(UserController.LoadPicture(userId));
    public override Task SetUserPictureAsync(Guid userId, byte[] picture) { UserController.SavePicture(userId, picture); return Done(); }
    /// <summary>
    /// The flag alone picks which controller serves the picture, so a wrong flag queries the other
    /// controller's store.
    /// </summary>
    public override Task<byte[]?> GetSharePictureAsync(Guid shareId, bool isGroupShare)
        => Done(isGroupShare ? GroupController.LoadSharePicture(shareId) : UserController.LoadSharePicture(shareId));
    public override Task SetSharePictureAsync(Guid shareId, byte[] picture, bool isGroupShare)
    {
        if (isGroupShare) GroupController.SaveSharePicture(shareId, picture);
        else UserController.SaveSharePicture(shareId, picture);
        return Done();
    }

    public override Task SaveCoreConfigurationAsync(FileServerCoreConfiguration configuration) { FileServerCoreConfigurationController.UpdateFileServerCoreConfiguration(configuration); return Done(); }

    // ---- folder browser ---------------------------------------------------------

    public override Task<List<ServerFolder>> GetRootsAsync() =>
        Done(DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new ServerFolder(d.Name, d.RootDirectory.FullName)).ToList());

    /// <summary>
    /// Any exception, such as a null, missing or unreadable path, is swallowed; GetDirectories
    /// fails before anything is added, so such a path shows as having no subfolders.
    /// </summary>
    public override Task<List<ServerFolder>> GetFoldersAsync(string path)
    {
        var folders = new List<ServerFolder>();
        try
        {
            // Lists only the immediate children; deeper levels are fetched by calling this again
            // with a child's full path.
            foreach (var sub in new DirectoryInfo(path).GetDirectories())
                folders.Add(new ServerFolder(sub.Name, sub.FullName));
        }
        catch (Exception) { }
        return Done(folders);
    }
}
