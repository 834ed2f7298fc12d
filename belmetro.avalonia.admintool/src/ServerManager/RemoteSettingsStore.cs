using System.Collections.Concurrent;
using System.Linq;
using belmetro.core.Common;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.Settings;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.General;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.UserModels;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.avalonia.admintool.ServerManager;

/// <summary>
/// A settings store that lives in another process.
///
/// It talks to the server through administration commands, so the server
/// stays the only author of the data.
/// </summary>
public sealed class RemoteSettingsStore : SettingsStore, IMessageReceiver
{
    /// <summary>
    /// Waiters are keyed by command id and served first in, first out, so two concurrent calls with
    /// the same command id are answered in the order they were sent. A reply that arrives for an id
    /// with an empty queue is treated as a change announcement rather than an answer.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ConcurrentQueue<TaskCompletionSource<byte[]>>> _waiting
        = new();

    private readonly SemaphoreSlim _snapshotLock = new(1, 1);
    private FileServerSettings? _snapshot;
    private bool _disposed;

    public override bool BrowsesThisMachine => false;

    public uint RoundtripId { get; set; }
    public IMessageSender? Communicator { get; set; }

    public void Initialize() { }
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

    /// <summary>Forget what was learned from the previous server.</summary>
    public void Reset()
    {
        _snapshot = null;
    }

    private IMessageSender Sender =>
        Communicator ?? throw new InvalidOperationException("Not connected to the server.");

    /// <summary>
    /// The second channel, which carries the folder-tree requests.
    /// </summary>
    public IMessageSender? FolderChannel { get; set; }

    private IMessageSender Folders =>
        FolderChannel ?? throw new InvalidOperationException("Not connected to the server.");

    /// <summary>
    /// Sends an administration command and waits for its answer.
    /// </summary>
    private async Task<T?> CommandAsync<T>(AdminCommands command, object data)
    {
        // Continuations run asynchronously so that completing the waiter inside ReceiveMessage
        // does not run the caller's code, including its refresh, on the receiving thread.
        var waiter = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is queued before the message is sent; queued after, a fast reply could arrive
        // with nobody waiting and be taken for a change announcement.
        _waiting.GetOrAdd((uint)command, _ => new ConcurrentQueue<TaskCompletionSource<byte[]>>()).Enqueue(waiter);

        FileServerCoreConfigurationController.SendMessage(Sender, null, null, (uint)command, data);

        // Throws TimeoutException after Patience, or the refusal exception set by ReceiveMessage.
        // A timed-out waiter is cancelled, and ReceiveMessage passes over it to the next caller's.
        var payload = await WithPatience(waiter, command);

        // The server's answer is the authoritative state, so read it back rather
        // than trusting whether the command happened to return one.
        await RefreshAsync();
        return Read<T>(payload);
    }

    private Task CommandAsync(AdminCommands command, object data) => CommandAsync<object>(command, data);

    /// <summary>
    /// Sends a command whose only purpose is to return data, and waits for the
    /// reply on the same roundtrip.
    /// </summary>
    private async Task<T?> RequestAsync<T>(AdminCommands command, object data)
    {
        // Request replies come back on the same roundtrip and never pass through _waiting, so
        // RefreshAsync can call this while holding _snapshotLock without waiting on
        // ReceiveMessage.
        var reply = await Sender.SendSync(
            FileServerCoreConfigurationController.Serialize(data),
            (uint)command);

        // A null reply is not a refusal; it falls through and Read turns it into default.
        if (reply is { CommandId: (uint)AdminCommands.CommandRefused })
            throw Refused(reply.Data);

        return Read<T>(reply?.Data);
    }

    /// <summary>
    /// How long a reply may take before we give up.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    private static async Task<byte[]?> WithPatience(TaskCompletionSource<byte[]> waiter, AdminCommands command)
    {
        // The delay task is not cancelled when the reply wins, so each command leaves a timer
        // running until Patience has passed.
        var first = await Task.WhenAny(waiter.Task, Task.Delay(Patience));
        if (first != waiter.Task && waiter.TrySetCanceled())
            throw new TimeoutException($"The server did not answer {command}.");

        // Awaited rather than read through Result, so an exception set by a refusal is rethrown as
        // it is and not wrapped.
        return await waiter.Task;
    }

    private static InvalidOperationException Refused(byte[]? payload)
    {
        string? message = null;

        try
        {
            // Read returns null for a null payload, which falls back to the generic message below.
            message = Read<CommandRefusal>(payload)?.Message;
        }
        catch (Exception)
        {
            // Tolerated on purpose: an unreadable reason must not hide the fact
            // that the command was refused.
        }

        return new InvalidOperationException(
            string.IsNullOrWhiteSpace(message) ? "The server refused the change." : message);
    }

    private static T? Read<T>(byte[]? payload)
    {
        // With T as object the caller wants no value, so the payload is not deserialized at all.
        if (payload == null || typeof(T) == typeof(object)) return default;
        return FileServerCoreConfigurationController.Deserialize<T>(payload);
    }

    // -------------------------------------------------------------------- Receive

    public void ReceiveMessage(Message msg)
    {
        // Messages from other services are ignored here, and they neither complete a waiter nor
        // start a refresh.
        if (msg == null || msg.ServiceId != belmetro.server.Services.Admin) return;

        // A refusal is a reply to whoever is waiting on the refused command id,
        // so deliver it to that waiter. Left unanswered, every denied action
        // would simply hang.
        if (msg.CommandId == (uint)AdminCommands.CommandRefused)
        {
            CommandRefusal? refusal = null;
            try
            {
                refusal = Read<CommandRefusal>(msg.Data);
            }
            catch (Exception)
            {
                // An unreadable refusal cannot name its command; ignore it.
            }
            // A refusal completes only the oldest waiter for the command it names. A refusal that
            // names a command with no waiter is dropped without refreshing.
            if (refusal is not null && _waiting.TryGetValue(refusal.Command, out var refused))
            {
                // The payload is parsed a second time inside Refused, which gives the waiter the
                // server's own message or the generic fallback. Timed-out waiters are passed over.
                while (refused.TryDequeue(out var refusedWaiter))
                    if (refusedWaiter.TrySetException(Refused(msg.Data))) break;
            }

            return;
        }

        if (_waiting.TryGetValue(msg.CommandId, out var queue))
        {
            // TrySetResult rather than SetResult, because a waiter cancelled by a timeout or by
            // Dispose may still be in its queue; such a waiter is passed over.
            while (queue.TryDequeue(out var waiter))
                if (waiter.TrySetResult(msg.Data)) return;
        }

        // Nobody was waiting, so this is the server announcing a change someone
        // else made. Invalidate and let the open view re-read itself.
        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshAsync();
                OnChanged();
            }
            catch (Exception)
            {
                // The next explicit action re-reads anyway, so a failed background
                // refresh never needs to reach the user.
            }
        });
    }

    // ------------------------------------------------------------------ Reading

    private async Task<FileServerSettings> SettingsAsync()
    {
        // The cached snapshot is returned without any check on its age; it is renewed only by
        // writes, by change announcements, or by Reset clearing it.
        if (_snapshot != null) return _snapshot;
        await RefreshAsync();
        // Only null if RefreshAsync completed without setting it, which the fallback in
        // RefreshAsync prevents; the fallback here covers a concurrent Reset.
        return _snapshot ?? new FileServerSettings();
    }

    private async Task RefreshAsync()
    {
        // Serialises refreshes so that two overlapping fetches cannot finish out of order and
        // leave the older settings in place.
        await _snapshotLock.WaitAsync();
        try
        {
            var fresh = await RequestAsync<FileServerSettings>(AdminCommands.LoadSettings, string.Empty);
            // An empty settings object stands in for a missing reply, so readers never have to
            // handle a null snapshot.
            _snapshot = fresh ?? new FileServerSettings();
        }
        finally
        {
            _snapshotLock.Release();
        }
    }

    public override async Task<List<FileServerUser>> GetUsersAsync()
        => (await SettingsAsync()).Users ?? new List<FileServerUser>();

    public override async Task<List<ShareGroup>> GetGroupsAsync()
        => (await SettingsAsync()).Groups ?? new List<ShareGroup>();

    public override async Task<FileServerCoreConfiguration> GetCoreConfigurationAsync()
        => (await SettingsAsync()).CoreConfiguration ?? new FileServerCoreConfiguration();

    public override async Task<bool> PathExistsAsync(string path)
    {
        // Blank paths are rejected locally without asking the server.
        if (string.IsNullOrWhiteSpace(path)) return false;
        var response = await RequestAsync<ValidatePathResponse>(AdminCommands.ValidatePath, path);
        return response != null && response.PathExists;
    }

    // ------------------------------------------------------------------ Writing

    public override Task<FileServerUser?> CreateUserAsync(string username)
        => CommandAsync<FileServerUser>(AdminCommands.CreateUser, username);

    public override Task<UserResponse?> RenameUserAsync(Guid userId, string newName)
        => CommandAsync<UserResponse>(AdminCommands.RenameUser, new UserRenameRequest { UserId = userId, NewUsername = newName });

    public override Task<UserResponse?> DeleteUserAsync(Guid userId)
        => CommandAsync<UserResponse>(AdminCommands.DeleteUser, userId);

    public override Task UpdateUserDetailsAsync(UserDetails details)
        => CommandAsync(AdminCommands.UpdateUserDetails, details);

    public override Task UpdateUserSpeedSettingsAsync(UserSpeedLimitSettings speed)
        => CommandAsync(AdminCommands.UpdateUserSpeedSettings, speed);

    public override Task UpdateUserPasswordPolicyAsync(UserPasswordPolicy policy)
        => CommandAsync(AdminCommands.UserPasswordPolicy, policy);

    public override async Task<UpdateUserPasswordResponse?> UpdateUserPasswordAsync(Guid userId, string password, bool mustChangeAtNextLogon)
    {
        // Sent through the request path, so the server's verdict on the password
        // comes back to the caller.
        var response = await RequestAsync<UpdateUserPasswordResponse>(AdminCommands.UpdateUserPassword,
            new UpdateUserPassword
            {
                UserId = userId,
                Password = password,
                UserMustUpdatePasswordNextLogin = mustChangeAtNextLogon
            });

        // Refreshes only after a reply that was not refused; a refusal throws out of RequestAsync
        // before this line.
        await RefreshAsync();
        return response;
    }

    public override Task UpdateUserQuotaAsync(UserQuotaSettings quota)
        => CommandAsync(AdminCommands.UpdateUserQuota, quota);

    public override Task SetIpFiltersAsync(Guid userId, List<IpFilter> filters)
        => CommandAsync(AdminCommands.UpdateUserIpFilters,
            new UserIpFilters { UserId = userId, Filters = filters ?? new List<IpFilter>() });

    /// <summary>
    /// Put an account back in service.
    /// </summary>
    public override Task UnlockUserAsync(Guid userId)
        => CommandAsync(AdminCommands.UnlockUser, userId);

    public override Task ConnectGroupToUserAsync(Guid userId, Guid groupId)
        => CommandAsync(AdminCommands.ConnectGroupsToUsers,
            new ConnectGroupsToUsers { UserIds = new List<Guid> { userId }, GroupIds = new List<Guid> { groupId } });

    public override Task DisconnectGroupFromUserAsync(Guid userId, Guid groupId)
        => CommandAsync(AdminCommands.DisconnectUserFromGroup,
            new DisconnectUserFromGroup { UserId = userId, GroupId = groupId });

    public override Task<CreateUserShareResponse?> CreateUserShareAsync(Guid userId, bool isPersonalShare)
        => CommandAsync<CreateUserShareResponse>(AdminCommands.CreateUserShare,
            new CreateUserShare { UserId = userId, IsPrivateShare = isPersonalShare });

    public override Task DeleteUserShareAsync(Guid userId, Guid shareId)
        => CommandAsync(AdminCommands.DeleteUserShare,
            new UserShareReference { UserId = userId, FileShareId = shareId });

    public override Task UpdateUserShareAsync(FileShare share)
        => CommandAsync(AdminCommands.UpdateUserShare, share);

    public override Task SetDefaultUserShareAsync(Guid userId, Guid shareId)
        => CommandAsync(AdminCommands.UpdateDefaultUserShare,
            new UserShareReference { UserId = userId, FileShareId = shareId });

    public override Task ReorderUserShareAsync(Guid userId, Guid shareId, int fromIndex, int toIndex)
        => CommandAsync(AdminCommands.ReorderUserShare,
            new ReorderUserShare { UserId = userId, ShareId = shareId, FromIndex = fromIndex, ToIndex = toIndex });

    public override Task<ShareGroup?> CreateGroupAsync(string groupName)
        => CommandAsync<ShareGroup>(AdminCommands.CreateGroup, groupName);

    public override Task<GroupResponse?> RenameGroupAsync(Guid groupId, string newName)
        => CommandAsync<GroupResponse>(AdminCommands.RenameGroup, new GroupRenameRequest { GroupId = groupId, NewName = newName });

    public override Task<GroupResponse?> DeleteGroupAsync(Guid groupId)
        => CommandAsync<GroupResponse>(AdminCommands.DeleteGroup, groupId);

    public override Task<FileShare?> CreateGroupShareAsync(Guid groupId, string shareName)
        => CommandAsync<FileShare>(AdminCommands.CreateGroupShare,
            new CreateGroupShareRequest { GroupId = groupId, GroupShareName = shareName });

    public override Task<GroupFileShareResponse?> DeleteGroupShareAsync(Guid groupId, Guid shareId)
        => CommandAsync<GroupFileShareResponse>(AdminCommands.DeleteGroupShare,
            new GroupShareRef { GroupId = groupId, GroupFileShareId = shareId });

    public override Task UpdateGroupShareAsync(FileShare share)
        => CommandAsync(AdminCommands.UpdateGroupShare, share);

    public override Task ReorderGroupShareAsync(Guid groupId, Guid shareId, int fromIndex, int toIndex)
        => CommandAsync(AdminCommands.ReorderGroupShare,
            new ReorderGroupeShare
            {
                GroupShareReference = new GroupShareRef { GroupId = groupId, GroupFileShareId = shareId },
                FromIndex = fromIndex,
                ToIndex = toIndex
            });

    // ------------------------------------------------------------------ Pictures

    public override async Task<byte[]?> GetUserPictureAsync(Guid userId)
        => (await RequestAsync<UserPicture>(AdminCommands.GetUserPicture, userId))?.Picture;

    public override Task SetUserPictureAsync(Guid userId, byte[] picture)
        => CommandAsync(AdminCommands.UpdateUserPicture, new UserPicture { UserId = userId, Picture = picture });

    public override async Task<byte[]?> GetSharePictureAsync(Guid shareId, bool isGroupShare)
        => (await RequestAsync<PictureModel>(
                isGroupShare ? AdminCommands.GetGroupSharePicture : AdminCommands.GetUserSharePicture,
                shareId))?.Picture;

    public override Task SetSharePictureAsync(Guid shareId, byte[] picture, bool isGroupShare)
        => CommandAsync(
            isGroupShare ? AdminCommands.UpdateGroupSharePicture : AdminCommands.UpdateUserSharePicture,
            new PictureModel { RefId = shareId, Picture = picture });

    public override Task SaveCoreConfigurationAsync(FileServerCoreConfiguration configuration)
        => CommandAsync(AdminCommands.UpdateFileServerCoreSettings, configuration);

    // ------------------------------------------------------------- Folder tree

    /// <summary>
    /// The machine's own hierarchy.
    /// </summary>
    public override async Task<List<ServerFolder>> GetRootsAsync()
    {
        // Folder command 1 takes an empty body and returns the roots.
        var reply = await Folders.SendSync([], (uint)belmetro.server.FileServer.Commands.GetDriveList);
        if (reply?.Data == null) return new List<ServerFolder>();

        using var stream = new MemoryStream(reply.Data);
        var roots = ProtoBuf.Serializer.Deserialize<List<ShareRootItem>>(stream) ?? new List<ShareRootItem>();

        // Roots that have no directory are dropped. A root without a name shows its full path
        // instead, for example a nameless root at a given path is listed under that same path.
        return roots
            .Where(root => root.RootDirectory != null)
            .Select(root => new ServerFolder(
                string.IsNullOrEmpty(root.Name) ? root.RootDirectory!.FullName : root.Name,
                root.RootDirectory!.FullName))
            .ToList();
    }

    public override async Task<List<ServerFolder>> GetFoldersAsync(string path)
    {
        using var request = new MemoryStream();
        ProtoBuf.Serializer.Serialize(request, new RemotePath { Path = path });
        // Rewound so the sender reads the serialized request from its start instead of from its
        // end.
        request.Position = 0;

        // Folder command 2 asks for the subfolders under the given path.
        var reply = await Folders.SendSync(request, (uint)belmetro.server.FileServer.Commands.GetFolderItemList);

        // Command 3 marks a refusal - a position the file explorer could not reach
        // - and says so by carrying no listing at all.
        if (reply is not { CommandId: not (uint)belmetro.server.FileServer.Commands.BadPath } || reply.Data == null)
        {
            return new List<ServerFolder>();
        }

        var folders = Wire.Decode<FolderItems>(reply.Data);

        return (folders?.Directories ?? new List<RemoteDirectoryInfo>())
            .Select(folder => new ServerFolder(folder.Name, folder.FullName))
            .ToList();
    }

    public override void Dispose()
    {
        if (_disposed) return;
        // Set first, so a second Dispose returns at once and never touches the semaphore after it
        // has been disposed.
        _disposed = true;

        // Cancel every waiter still queued, so no caller is left waiting on a
        // reply that will never come once the host goes away.
        foreach (var queue in _waiting.Values)
        {
            while (queue.TryDequeue(out var waiter))
            {
                waiter.TrySetCanceled();
            }
        }

        // Cleared after the queues are emptied. A reply that arrives later finds no waiter and
        // goes down the refresh path, whose failure is swallowed.
        _waiting.Clear();
        _snapshotLock.Dispose();

        base.Dispose();
    }
}
