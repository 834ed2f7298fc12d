using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.UserModels;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.avalonia.admintool.ServerManager
{
    public sealed class SessionRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string? _userName;
        private string? _clientType;
        private bool _isAdminUser;
        private int    _connections;
        private double _uploadSpeed;
        private double _downloadSpeed;

        /// <summary>
        /// No change notification is raised here, so bindings do not see it being reassigned.
        /// </summary>
        public string? SessionId { get; set; }

        public string? UserName
        {
            get => _userName;
            // Who is derived from the user name, so it has to be announced too, or bound displays
            // of Who stay stale.
            set { _userName = value; Changed(); Changed(nameof(Who)); }
        }

        public bool IsAdminUser
        {
            get => _isAdminUser;
            // The admin flag also changes the Who text, so both are announced.
            set { _isAdminUser = value; Changed(); Changed(nameof(Who)); }
        }

        /// <summary>The user name for display, with " (admin)" appended for administrators.</summary>
        public string? Who => _isAdminUser ? $"{UserName} (admin)" : UserName;

        public string? ClientType
        {
            get => _clientType;
            set { _clientType = value; Changed(); }
        }

        public int Connections
        {
            get => _connections;
            set { _connections = value; Changed(); }
        }

        public double UploadSpeed
        {
            get => _uploadSpeed;
            // Up is derived from this value and is announced with it.
            set { _uploadSpeed = value; Changed(); Changed(nameof(Up)); }
        }

        public double DownloadSpeed
        {
            get => _downloadSpeed;
            // Down is derived from this value and is announced with it.
            set { _downloadSpeed = value; Changed(); Changed(nameof(Down)); }
        }

        /// <summary>Upload rate formatted for display.</summary>
        public string Up => Rate(_uploadSpeed);

        /// <summary>Download rate formatted for display.</summary>
        public string Down => Rate(_downloadSpeed);

        /// <summary>
        /// Converts bytes per second to bits and uses decimal units (1000, not 1024). The switch to
        /// Mbps needs strictly more than 1e6 bits, so 125000 B/s (exactly 1e6 bits) shows
        /// "1000.0Kbps", while 200000 B/s shows "1.6Mbps". The number is formatted with the current
        /// culture.
        /// </summary>
        public static string Rate(double bytesPerSecond)
        {
            double bits = bytesPerSecond * 8;
            return bits > 1e6 ? $"{bits / 1000 / 1000:0.0}Mbps" : $"{bits / 1000:0.0}Kbps";
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// With no argument, CallerMemberName fills in the calling property's name. Setters raise
        /// this even when the value did not change.
        /// </summary>
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>A folder on the machine the server runs on.</summary>
    public sealed class ServerFolder
    {
        public ServerFolder(string name, string path) { Name = name; Path = path; }
        public string Name { get; }
        public string Path { get; }
        /// <summary>
        /// Returns only the name, so a control that shows this object as text shows the name and
        /// not the full path.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Everything the console edits, behind one shape, so the window does not depend on
    /// whether the configuration lives on this machine or is reached remotely.
    /// Pictures are carried as encoded image bytes.
    /// </summary>
    public abstract class SettingsStore : IDisposable
    {
        /// <summary>True only when the configuration being edited is on this machine.</summary>
        public abstract bool BrowsesThisMachine { get; }

        public abstract Task<List<FileServerUser>> GetUsersAsync();
        public abstract Task<List<ShareGroup>> GetGroupsAsync();
        public abstract Task<FileServerCoreConfiguration> GetCoreConfigurationAsync();
        public abstract Task<bool> PathExistsAsync(string path);

        public abstract Task<FileServerUser?> CreateUserAsync(string username);
        public abstract Task<UserResponse> RenameUserAsync(Guid userId, string newName);
        public abstract Task<UserResponse> DeleteUserAsync(Guid userId);
        public abstract Task UpdateUserDetailsAsync(UserDetails details);
        public abstract Task UpdateUserSpeedSettingsAsync(UserSpeedLimitSettings speed);
        public abstract Task UpdateUserPasswordPolicyAsync(UserPasswordPolicy policy);
        public abstract Task<UpdateUserPasswordResponse> UpdateUserPasswordAsync(Guid userId, string password, bool mustChangeAtNextLogon);
        public abstract Task UpdateUserQuotaAsync(UserQuotaSettings quota);
        public abstract Task SetIpFiltersAsync(Guid userId, List<IpFilter> filters);
        public abstract Task UnlockUserAsync(Guid userId);

        public abstract Task ConnectGroupToUserAsync(Guid userId, Guid groupId);
        public abstract Task DisconnectGroupFromUserAsync(Guid userId, Guid groupId);

        public abstract Task<CreateUserShareResponse> CreateUserShareAsync(Guid userId, bool isPersonalShare);
        public abstract Task DeleteUserShareAsync(Guid userId, Guid shareId);
        public abstract Task UpdateUserShareAsync(FileShare share);
        public abstract Task SetDefaultUserShareAsync(Guid userId, Guid shareId);
        public abstract Task ReorderUserShareAsync(Guid userId, Guid shareId, int fromIndex, int toIndex);

        public abstract Task<ShareGroup?> CreateGroupAsync(string groupName);
        public abstract Task<GroupResponse> RenameGroupAsync(Guid groupId, string newName);
        public abstract Task<GroupResponse> DeleteGroupAsync(Guid groupId);

        public abstract Task<FileShare?> CreateGroupShareAsync(Guid groupId, string shareName);
        public abstract Task<GroupFileShareResponse> DeleteGroupShareAsync(Guid groupId, Guid shareId);
        public abstract Task UpdateGroupShareAsync(FileShare share);
        public abstract Task ReorderGroupShareAsync(Guid groupId, Guid shareId, int fromIndex, int toIndex);

        /// <summary>The user's picture as encoded image bytes, or nothing.</summary>
        public abstract Task<byte[]?> GetUserPictureAsync(Guid userId);
        public abstract Task SetUserPictureAsync(Guid userId, byte[]? picture);

        /// <summary>A share's picture as encoded image bytes, or nothing.</summary>
        public abstract Task<byte[]?> GetSharePictureAsync(Guid shareId, bool isGroupShare);
        public abstract Task SetSharePictureAsync(Guid shareId, byte[]? picture, bool isGroupShare);

        public abstract Task SaveCoreConfigurationAsync(FileServerCoreConfiguration configuration);

        /// <summary>Saves a new tunnel, refusing a name that is already taken.</summary>
        public virtual async Task AddTunnelAsync(TunnelDefinition tunnel)
        {
            FileServerCoreConfiguration conf = await GetCoreConfigurationAsync();
            // The check ignores case, so "Web" and "web" count as the same tunnel. A duplicate
            // throws before the add and the save, so the stored configuration stays unchanged.
            if (conf.Tunnels.Any(t => string.Equals(t.Name, tunnel.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("There is already a tunnel called " + tunnel.Name + ".");
            conf.Tunnels.Add(tunnel);
            await SaveCoreConfigurationAsync(conf);
        }

        /// <summary>Removes every tunnel with the given name.</summary>
        public virtual async Task RemoveTunnelAsync(string name)
        {
            FileServerCoreConfiguration conf = await GetCoreConfigurationAsync();
            // Every tunnel whose name matches, ignoring case, is removed. When none match, the
            // unchanged configuration is still saved.
            conf.Tunnels.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            await SaveCoreConfigurationAsync(conf);
        }

        /// <summary>The root folders of the machine the server runs on.</summary>
        public abstract Task<List<ServerFolder>> GetRootsAsync();
        /// <summary>The folders directly inside <paramref name="path"/> on the machine the server runs on.</summary>
        public abstract Task<List<ServerFolder>> GetFoldersAsync(string path);

        /// <summary>Raised after this store changed the configuration.</summary>
        public event Action? Changed;
        /// <summary>
        /// Subclasses call this after a change succeeds. Nothing happens when there are no
        /// subscribers.
        /// </summary>
        protected void OnChanged() => Changed?.Invoke();

        /// <summary>
        /// Does nothing by default, so stores that hold nothing to release need not override it.
        /// </summary>
        public virtual void Dispose() { }
    }
}
