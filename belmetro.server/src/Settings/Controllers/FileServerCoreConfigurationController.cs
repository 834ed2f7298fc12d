using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using belmetro.core.Common;
using belmetro.core.Server;
using belmetro.server.Settings.DAL;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.General;
using belmetro.server.Settings.Models.UserModels;
using ProtoBuf;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.Settings.Controllers
{
    public class FileServerCoreConfigurationController
    {
        public ServerManager AdminServer { get; set; }

        public static void UpdateFileServerCoreConfiguration(FileServerCoreConfiguration configuration)
        {
            // The settings are checked before anything is written.
            string refusal = Refusal(configuration);
            if (refusal != null)
            {
                throw new InvalidOperationException("The server settings were not saved: " + refusal + ".");
            }

            FileDal.SaveFileServerCoreConfiguration(configuration);
        }

        /// <summary>
        /// Why these settings must not be written, or null if they may be.
        ///
        /// Plain, strict facts: a port between 1 and 65535, an amount not negative, a file
        /// port not the administration port, and limits within their ranges.
        /// </summary>
        internal static string Refusal(FileServerCoreConfiguration c)
        {
            // Port 0 is refused here for the file and administration ports, unlike the mail, RDP
            // and SSH ports below, where 0 is let through.
            static bool IsPort(int port) => port >= 1 && port <= 65535;
            // double.NaN >= 0 is false and NaN is not finite, so an amount that is not a
            // number is refused as well as a negative one; null means "no limit" and passes.
            static bool IsAmount(double? value) => value is null || (double.IsFinite(value.Value) && value.Value >= 0);

            // The ports are checked before the rest, so a configuration with several faults is
            // refused for its ports first; only the first reason found is returned.
            if (!IsPort(c.FileServerPort) || !IsPort(c.ServerAdminPort))
            {
                return "the ports must be between 1 and 65535";
            }
            if (c.FileServerPort == c.ServerAdminPort)
            {
                return "the file port and the administration port must differ";
            }
            // Unlike the two listening ports, 0 passes for the mail server port.
            if (c.MailServerPort < 0 || c.MailServerPort > 65535)
            {
                return "the mail server port must be between 0 and 65535";
            }
            if (!IsAmount(c.DefaultPrivateQuotaSize) || !IsAmount(c.DefaultDlSpeedLimit) || !IsAmount(c.DefaultUlSpeedLimit))
            {
                return "quotas and speed limits cannot be negative";
            }
            if (c.PasswordValidPeriod < 0 || c.NotifyBeforePasswordExpiry < 0)
            {
                return "password periods cannot be negative";
            }
            // Zero leaves the limit off.
            if (c.MaxSessionsPerUser < 0 || c.MaxSessionsPerUser > 1000)
            {
                return "sessions per user must be between 0 (no limit) and 1000";
            }
            if (c.MaxConnectionsPerSession < 0 || c.MaxConnectionsPerSession > Globals.MaxConnectionsPerSession)
            {
                return "connections per session must be between 0 (the most) and 10";
            }
            // 0 means "the default".
            if (c.LogFolderLimitMb != 0 && (c.LogFolderLimitMb < FileServerCoreConfiguration.MinLogFolderLimitMb
                || c.LogFolderLimitMb > 10000000))
            {
                return "the log folder limit must be 0 (the default, 1024 MB) or between 100 MB and 10,000,000 MB";
            }
            if (c.MaxTerminalsPerUser < 0 || c.MaxTerminalsPerUser > 100)
            {
                return "terminals per user must be between 0 (the default, 4) and 100";
            }
            if (c.MaxTerminals < 0 || c.MaxTerminals > 1000)
            {
                return "terminals on the server must be between 0 (the default, 32) and 1000";
            }
            // A tunnel is a fixed destination: a name, one host and one port.
            // The name must be unique, whatever its case.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (TunnelDefinition tunnel in c.Tunnels)
            {
                if (!IsTunnelName(tunnel.Name))
                {
                    return "'" + tunnel.Name + "' cannot be a tunnel's name: letters, digits, - and _, up to 40";
                }
                if (!names.Add(tunnel.Name))
                {
                    return "there are two tunnels called " + tunnel.Name;
                }
                // A host is a host name or an address. A host that starts with "-" is not
                // an address at all and is refused, as is one with whitespace or controls.
                if (string.IsNullOrWhiteSpace(tunnel.Host) || tunnel.Host.Trim().StartsWith("-", StringComparison.Ordinal)
                    || tunnel.Host.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
                {
                    return "tunnel " + tunnel.Name + ": the host must be a host name or address";
                }
                if (tunnel.Port < 1 || tunnel.Port > 65535)
                {
                    return "tunnel " + tunnel.Name + ": the port must be between 1 and 65535";
                }
            }

            // The RDP destination is checked the way a tunnel's host is; 0 for the port
            // means the default port.
            if (c.RdpPort < 0 || c.RdpPort > 65535)
            {
                return "the RDP port must be between 0 (the default) and 65535";
            }
            // A null host passes, and so does an empty one, since it neither starts with "-" nor
            // holds a whitespace or control character.
            if (c.RdpHost is not null && (c.RdpHost.Trim().StartsWith("-", StringComparison.Ordinal)
                || c.RdpHost.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch))))
            {
                return "the RDP host must be a host name or address";
            }
            // The login terminals' SSH destination is checked the same way.
            if (c.LoginTerminalSshPort < 0 || c.LoginTerminalSshPort > 65535)
            {
                return "the login terminals' SSH port must be between 0 (22) and 65535";
            }
            if (c.LoginTerminalSshHost is not null && (c.LoginTerminalSshHost.Trim().StartsWith("-", StringComparison.Ordinal)
                || c.LoginTerminalSshHost.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch))))
            {
                return "the login terminals' SSH host must be a host name or address";
            }

            // 0 still means "the default".
            if (c.TerminalMaxProcesses < 0 || c.TerminalMaxProcesses > 100000)
            {
                return "processes per terminal must be between 0 (the default, 256) and 100,000";
            }
            if (c.TerminalMaxMemoryMb < 0 || c.TerminalMaxMemoryMb > 10000000)
            {
                return "memory per terminal must be between 0 (the default, 4096 MB) and 10,000,000 MB";
            }
            // The shell is a path or a program name, so a nul or a line break is refused.
            if (c.TerminalShell != null && c.TerminalShell.IndexOfAny(new[] { '\0', '\n', '\r' }) >= 0)
            {
                return "the terminal shell must be a path or a program name";
            }

            // The root of a private share is a folder, so it is checked as one; an empty
            // path is allowed.
            if (!string.IsNullOrWhiteSpace(c.DefaultPrivateSharePath))
            {
                string sharePathRefusal = ShareRootPolicy.Refusal(c.DefaultPrivateSharePath!);
                if (sharePathRefusal != null)
                {
                    return "the private share folder cannot be used: " + sharePathRefusal;
                }
            }

            return null;
        }

        /// <summary>
        /// Why the incoming settings cannot be saved because a setting that is only set on
        /// the server itself has changed, or null if none has: the terminal shell,
        /// privileged terminals, the login terminals' SSH destination, the RDP destination
        /// and the tunnels.
        /// </summary>
        public static string LocalOnlyRefusal(FileServerCoreConfiguration incoming, FileServerCoreConfiguration current)
        {
            // A missing value and an empty one do not count as a change.
            if (!string.Equals(incoming.TerminalShell ?? string.Empty, current.TerminalShell ?? string.Empty, StringComparison.Ordinal)
                || incoming.TerminalsAllowPrivileged != current.TerminalsAllowPrivileged
                || !string.Equals(incoming.LoginTerminalSshHost ?? string.Empty, current.LoginTerminalSshHost ?? string.Empty, StringComparison.Ordinal)
                || incoming.LoginTerminalSshPort != current.LoginTerminalSshPort
                || !string.Equals(incoming.RdpHost ?? string.Empty, current.RdpHost ?? string.Empty, StringComparison.Ordinal)
                || incoming.RdpPort != current.RdpPort
                || !SameTunnels(incoming.Tunnels, current.Tunnels))
            {
                return "A terminal's shell is chosen, and privileged terminals allowed, on the server itself: belmetro-server config set terminal-shell PATH, terminals-allow-privileged yes|no, login-terminal-ssh-host HOST, login-terminal-ssh-port PORT; where RDP connects with rdp-host HOST, rdp-port PORT; tunnels with belmetro-server tunnel add | remove";
            }
            return null;
        }

        /// <summary>
        /// Why a name cannot be the user the shared desktop is shown to, or null if it is.
        ///
        /// Strict about what a Linux account name is: a name that is not a plain account
        /// name (lower-case letters, digits, "_", "-" and ".", starting with a letter or "_",
        /// up to 32), and root itself, are refused.
        /// </summary>
        public static string DesktopUserProblem(string name)
        {
            // Null or empty means no desktop user and is accepted.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name == "root")
            {
                return "The desktop user cannot be root: name the ordinary account whose desktop is shown.";
            }
            // For example "_svc" and "web-1.a" pass; "Bob", "9x" and a 33-character name are
            // refused.
            if (name.Length > 32 || (!char.IsAsciiLetterLower(name[0]) && name[0] != '_') || !name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '.' or '_'))
            {
                return "'" + name + "' is not a Linux account name: lower-case letters, digits, '_', '-' and '.', starting with a letter or '_'.";
            }
            return null;
        }

        /// <summary>
        /// A tunnel's name is letters, digits, "-" and "_", up to 40 characters.
        /// </summary>
        public static bool IsTunnelName(string name)
        {
            // For example "ssh_1" and "db-main" pass; "db main", "db.main", an empty name and a
            // 41-character name are refused.
            return !string.IsNullOrEmpty(name) && name.Length <= 40
                && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
        }

        /// <summary>
        /// The same tunnels, in the same order, with the same destination. A tunnel carries
        /// a host, so this cannot compare a count alone.
        /// </summary>
        private static bool SameTunnels(List<TunnelDefinition> a, List<TunnelDefinition> b)
        {
            // The counts are compared first because Zip stops at the shorter list and would
            // otherwise miss extra tunnels.
            if (a.Count != b.Count)
            {
                return false;
            }
            return a.Zip(b).All(p => p.First.Name == p.Second.Name
                && p.First.Host == p.Second.Host
                && p.First.Port == p.Second.Port
                && p.First.Kind == p.Second.Kind
                && p.First.Description == p.Second.Description);
        }

        public static FileServerCoreConfiguration LoadFileServerCoreConfiguration()
        {
            FileServerCoreConfiguration configuration = FileDal.LoadFileServerCoreConfiguration();

            // A null from FileDal is taken as first use; the defaults are written at once so the
            // next load and every later comparison see the same values.
            if (configuration == null)
            {
                // First use: make the defaults and write them now.
                configuration = new FileServerCoreConfiguration
                {
                    FileServerPort = 8009,
                    ServerAdminPort = 8010,
                    MailServerPort = 587,
                    DefaultPrivateQuotaSize = 1,
                    PasswordNeverExpire = true,
                    PasswordValidPeriod = 90,
                    NotifyBeforePasswordExpiry = 3,
                    UserCannotChangePassword = false,
                    HasPrivateShareByDefault = false,
                    DefaultPrivateSharePath = string.Empty,
                    HasDefaultDlSpeedLimit = false,
                    HasDefaultUlSpeedLimit = false,
                    DefaultDlSpeedLimit = 10,
                    DefaultUlSpeedLimit = 10,
                    MaxSessionsPerUser = 3,
                    MaxConnectionsPerSession = 0,
                    LogFolderLimitMb = FileServerCoreConfiguration.DefaultLogFolderLimitMb
                };

                FileDal.SaveFileServerCoreConfiguration(configuration);
            }

            return configuration;
        }

        /// <summary>
        /// A command the server refuses (a check throws) is answered at once with
        /// <see cref="AdminCommands.CommandRefused"/> and the reason, on the asker's roundtrip,
        /// so the editor does not wait for a change that is not coming.
        /// </summary>
        public void HandleAdmin(Message msg, ServerSessionObject session, ServiceChannel channel)
        {
            try
            {
                HandleAdminCommand(msg, session, channel);
            }
            catch (Exception ex)
            {
                SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.CommandRefused,
                    new CommandRefusal { Command = msg.CommandId, Message = ex.Message });
            }
        }

        /// <summary>
        /// Commands not listed here get no answer and change nothing.
        /// </summary>
        private void HandleAdminCommand(Message msg, ServerSessionObject session, ServiceChannel channel)
        {
            var command = (AdminCommands)msg.CommandId;
            switch (command)
            {
                // Only the read answers the editor that asked, through its roundtrip id; the
                // commands that change something answer nobody directly and reach every editor,
                // the asker included, through Broadcast.
                case AdminCommands.LoadSettings:
                    FileServerSettings settings = new FileServerSettings
                    {
                        Groups = GroupController.GetGroups(),
                        Users = UserController.GetAllUsersWithoutSecrets(),
                        CoreConfiguration = LoadFileServerCoreConfiguration()
                    };
                    // The asker's ClientRoundtripId goes in as the response id with a null
                    // roundtrip id, and SendMessage decides by the sender's role which slot each
                    // lands in.
                    SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.LoadSettings, settings);
                    break;

                case AdminCommands.CreateGroup:
                    {
                        ShareGroup group = GroupController.CreateGroup(Deserialize<string>(msg.Data));
                        Broadcast(AdminCommands.CreateGroup, group);
                    }
                    break;

                case AdminCommands.DeleteGroup:
                    {
                        // The group is deleted first and only then dropped from the users that
                        // referenced it, so the broadcast goes out after both stores agree.
                        var groupId = Deserialize<Guid>(msg.Data);
                        var response = GroupController.DeleteGroup(groupId);
                        UserController.DeleteGroupFromUsers(groupId);
                        Broadcast(AdminCommands.DeleteGroup, response);
                    }
                    break;

                case AdminCommands.RenameGroup:
                    {
                        GroupRenameRequest rename = Deserialize<GroupRenameRequest>(msg.Data);
                        var response = GroupController.RenameGroup(rename.GroupId, rename.NewName);
                        Broadcast(AdminCommands.RenameGroup, response);
                    }
                    break;
                case AdminCommands.CreateGroupShare:
                    {
                        CreateGroupShareRequest request = Deserialize<CreateGroupShareRequest>(msg.Data);
                        FileShare groupShare = GroupController.CreateGroupShare(request.GroupId, request.GroupShareName);

                        // Copy the new share into each user that has this group
                        UserController.AddGroupShareToUsers(groupShare);

                        Broadcast(AdminCommands.CreateGroupShare, groupShare);
                    }
                    break;

                case AdminCommands.DeleteGroupShare:
                    {
                        GroupShareRef request = Deserialize<GroupShareRef>(msg.Data);
                        // The users are cleaned up with the ids from the response, not the
                        // request, so they follow what the group store actually removed.
                        GroupFileShareResponse response = GroupController.DeleteGroupShare(request.GroupId, request.GroupFileShareId);

                        // Remove the share from each user that has this group
                        UserController.DeleteGroupShareFromUsers(response.GroupId, response.GroupShareId);

                        Broadcast(AdminCommands.DeleteGroupShare, response);
                    }
                    break;
                case AdminCommands.UpdateGroupShare:
                    {
                        FileShare update = GroupController.UpdateGroupShare(Deserialize<FileShare>(msg.Data));

                        // Copy the updated share into each user that has this group
                        if (update is not null)
                        {
                            UserController.UpdateGroupShareForUsers(update);
                        }

                        Broadcast(AdminCommands.UpdateGroupShare, update);
                    }
                    break;
                case AdminCommands.ReorderGroupShare:
                    {
                        ReorderGroupeShare request = Deserialize<ReorderGroupeShare>(msg.Data);
                        // The indices are passed through as sent; the same request goes to every
                        // editor so each can apply the same move.
                        GroupController.ReorderGroupShare(request.GroupShareReference.GroupId, request.GroupShareReference.GroupFileShareId, request.FromIndex, request.ToIndex);

                        Broadcast(AdminCommands.ReorderGroupShare, request);
                    }
                    break;
                case AdminCommands.UpdateGroupSharePicture:
                    {
                        PictureModel model = Deserialize<PictureModel>(msg.Data);
                        GroupController.SaveSharePicture(model.RefId, model.Picture);

                        Broadcast(AdminCommands.UpdateGroupSharePicture, model);
                    }
                    break;
                case AdminCommands.GetGroupSharePicture:
                    {
                        var groupShareId = Deserialize<Guid>(msg.Data);
                        PictureModel model = new PictureModel
                        {
                            RefId = groupShareId,
                            Picture = GroupController.LoadSharePicture(groupShareId)
                        };
                        SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.GetGroupSharePicture, model);
                    }
                    break;
                case AdminCommands.CreateUser:
                    {
                        FileServerUser user = UserController.CreateUser(Deserialize<string>(msg.Data));
                        Broadcast(AdminCommands.CreateUser, user);
                    }
                    break;
                case AdminCommands.RenameUser:
                    {
                        UserRenameRequest renameRequest = Deserialize<UserRenameRequest>(msg.Data);
                        UserResponse nameResponse = UserController.RenameUser(renameRequest.UserId, renameRequest.NewUsername);
                        Broadcast(AdminCommands.RenameUser, nameResponse);
                    }
                    break;
                case AdminCommands.DeleteUser:
                    {
                        var userId = Deserialize<Guid>(msg.Data);
                        var deleteResponse = UserController.DeleteUser(userId);
                        Broadcast(AdminCommands.DeleteUser, deleteResponse);
                    }
                    break;
                case AdminCommands.UpdateUserDetails:
                    {
                        UserDetails update = UserController.UpdateUserDetails(Deserialize<UserDetails>(msg.Data));
                        Broadcast(AdminCommands.UpdateUserDetails, update);
                    }
                    break;
                case AdminCommands.UserPasswordPolicy:
                    {
                        UserPasswordPolicy update = UserController.UpdateUserPasswordPolicy(Deserialize<UserPasswordPolicy>(msg.Data));
                        Broadcast(AdminCommands.UserPasswordPolicy, update);
                    }
                    break;
                case AdminCommands.UpdateUserPassword:
                    {
                        UpdateUserPassword request = Deserialize<UpdateUserPassword>(msg.Data);
                        UpdateUserPasswordResponse response = UserController.UpdateUserPassword(request.UserId, request.Password, request.UserMustUpdatePasswordNextLogin);

                        // The editor that asked gets the result as its answer, and every
                        // connection gets it as well.
                        SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.UpdateUserPassword, response);
                        Broadcast(AdminCommands.UpdateUserPassword, response);
                    }
                    break;

                // Each of the cases below stores the change and then broadcasts the request
                // itself, so every editor applies the same data it would have sent.
                case AdminCommands.ReorderUserShare:
                    {
                        ReorderUserShare request = Deserialize<ReorderUserShare>(msg.Data);
                        UserController.UpdateReorderFileShare(request);
                        Broadcast(AdminCommands.ReorderUserShare, request);
                    }
                    break;
                case AdminCommands.ConnectGroupsToUsers:
                    {
                        ConnectGroupsToUsers request = Deserialize<ConnectGroupsToUsers>(msg.Data);
                        UserController.ConnectGroupsToUsers(request.UserIds, request.GroupIds);
                        Broadcast(AdminCommands.ConnectGroupsToUsers, request);
                    }
                    break;
                case AdminCommands.DisconnectUserFromGroup:
                    {
                        DisconnectUserFromGroup request = Deserialize<DisconnectUserFromGroup>(msg.Data);
                        UserController.DisconnectUserFromGroup(request.UserId, request.GroupId);
                        Broadcast(AdminCommands.DisconnectUserFromGroup, request);
                    }
                    break;
                case AdminCommands.CreateUserShare:
                    {
                        CreateUserShare request = Deserialize<CreateUserShare>(msg.Data);
                        CreateUserShareResponse response = UserController.CreateUserShare(request.UserId, request.IsPrivateShare);
                        Broadcast(AdminCommands.CreateUserShare, response);
                    }
                    break;
                case AdminCommands.DeleteUserShare:
                    {
                        UserShareReference request = Deserialize<UserShareReference>(msg.Data);
                        UserController.DeleteUserShare(request.UserId, request.FileShareId);
                        Broadcast(AdminCommands.DeleteUserShare, request);
                    }
                    break;
                case AdminCommands.UpdateUserShare:
                    {
                        FileShare fileShare = Deserialize<FileShare>(msg.Data);
                        UserController.UpdateUserShare(fileShare);
                        Broadcast(AdminCommands.UpdateUserShare, fileShare);
                    }
                    break;
                case AdminCommands.UpdateDefaultUserShare:
                    {
                        UserShareReference request = Deserialize<UserShareReference>(msg.Data);
                        UserController.UpdateDefaultUserShare(request.UserId, request.FileShareId);
                        Broadcast(AdminCommands.UpdateDefaultUserShare, request);
                    }
                    break;
                case AdminCommands.UpdateUserQuota:
                    {
                        UserQuotaSettings request = Deserialize<UserQuotaSettings>(msg.Data);
                        UserController.UpdateUserQuotaSettings(request);
                        Broadcast(AdminCommands.UpdateUserQuota, request);
                    }
                    break;
                case AdminCommands.UpdateUserSpeedSettings:
                    {
                        UserSpeedLimitSettings request = Deserialize<UserSpeedLimitSettings>(msg.Data);
                        UserController.UpdateUserSpeedSettings(request);
                        Broadcast(AdminCommands.UpdateUserSpeedSettings, request);
                    }
                    break;
                case AdminCommands.UpdateUserPicture:
                    {
                        UserPicture model = Deserialize<UserPicture>(msg.Data);
                        UserController.SavePicture(model.UserId, model.Picture);
                        Broadcast(AdminCommands.UpdateUserPicture, model);
                    }
                    break;
                case AdminCommands.GetUserPicture:
                    {
                        var userId = Deserialize<Guid>(msg.Data);
                        UserPicture picture = new UserPicture
                        {
                            UserId = userId,
                            Picture = UserController.LoadPicture(userId)
                        };
                        SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.GetUserPicture, picture);
                    }
                    break;
                case AdminCommands.UpdateUserSharePicture:
                    {
                        PictureModel model = Deserialize<PictureModel>(msg.Data);
                        UserController.SaveSharePicture(model.RefId, model.Picture);
                        Broadcast(AdminCommands.UpdateUserSharePicture, model);
                    }
                    break;
                case AdminCommands.GetUserSharePicture:
                    {
                        var refId = Deserialize<Guid>(msg.Data);
                        PictureModel model = new PictureModel
                        {
                            RefId = refId,
                            Picture = UserController.LoadSharePicture(refId)
                        };
                        SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.GetUserSharePicture, model);
                    }
                    break;
                case AdminCommands.UpdateUserIpFilters:
                    {
                        UserIpFilters request = Deserialize<UserIpFilters>(msg.Data);
                        UserController.UpdateUserIpFilters(request.UserId, request.Filters);
                        Broadcast(AdminCommands.UpdateUserIpFilters, request);
                    }
                    break;
                case AdminCommands.UnlockUser:
                    {
                        var userId = Deserialize<Guid>(msg.Data);
                        UserController.UnlockUser(userId);
                        // Only the id is broadcast, since unlocking carries no other data.
                        Broadcast(AdminCommands.UnlockUser, userId);
                    }
                    break;
                case AdminCommands.ValidatePath:
                    {
                        var path = Deserialize<string>(msg.Data);
                        ValidatePathResponse validate = new ValidatePathResponse
                        {
                            Path = path,
                            PathExists = Directory.Exists(path)
                        };
                        SendMessage(channel, null, msg.ClientRoundtripId, (uint)AdminCommands.ValidatePath, validate);
                    }
                    break;
                case AdminCommands.UpdateFileServerCoreSettings:
                    {
                        // Three checks run in this order: local-only settings against the stored
                        // ones, then the desktop user, then the plain ranges inside
                        // UpdateFileServerCoreConfiguration; any of them throws and nothing is
                        // written or broadcast.
                        FileServerCoreConfiguration incoming = Deserialize<FileServerCoreConfiguration>(msg.Data);
                        // Settings that are only set on the server itself may not change here.
                        string localOnly = LocalOnlyRefusal(incoming, LoadFileServerCoreConfiguration());
                        if (localOnly is not null)
                        {
                            throw new InvalidOperationException(localOnly);
                        }
                        string desktopUserProblem = DesktopUserProblem(incoming.DesktopUser);
                        if (desktopUserProblem is not null)
                        {
                            throw new InvalidOperationException(desktopUserProblem);
                        }
                        UpdateFileServerCoreConfiguration(incoming);
                        // Only settings that passed every check are broadcast, so editors never
                        // see a refused configuration.
                        Broadcast(AdminCommands.UpdateFileServerCoreSettings, incoming);
                    }
                    break;
                case AdminCommands.UpdateFileServerPrivateShareRootPath:
                    break;
            }
        }

        #region Server folders

        /// <summary>
        /// Answers the folder picker: the server's ready drives, and the folders in a folder.
        /// </summary>
        public void HandleServerFolders(Message msg, ServiceChannel channel)
        {
            // Any other command id gets no answer.
            switch ((Commands)msg.CommandId)
            {
                case Commands.GetDriveList:
                    {
                        MemoryStream stream = new MemoryStream();
                        Serializer.Serialize(stream, GetDriveListAdmin());
                        // The stream is left at the end after serializing and is handed over as it
                        // is.
                        channel.Send(stream, msg.CommandId, msg.ClientRoundtripId, null, false, true, true, true, false, null);
                    }
                    break;
                case Commands.GetFolderItemList:
                    // A path that is not there is refused explicitly, so the picker does not
                    // wait for an answer that is not coming.
                    GetFolderItemListAdmin(msg, channel);
                    break;
            }
        }

        private static void GetFolderItemListAdmin(Message msg, ServiceChannel channel)
        {
            RemotePath listPath;
            using (MemoryStream input = new MemoryStream(msg.RequiredData))
            {
                listPath = Serializer.Deserialize<RemotePath>(input);
            }

            // A missing path is answered with Commands.Refused and no data, carrying the same
            // roundtrip id, so the picker's wait ends.
            if (!Directory.Exists(listPath.Path))
            {
                channel.Send(Stream.Null, (uint)Commands.Refused, msg.ClientRoundtripId, null, false, true, true, true, false, null);
                return;
            }
            // The answer keeps the request's command id and roundtrip id so the picker can match
            // it to its request.
            channel.Send(Wire.Encode(GetFolderItems(listPath.Path)), msg.CommandId, msg.ClientRoundtripId, null, false, true, true, true, false, null);
        }

        /// <summary>
        /// The folders in a folder and the folder itself.
        /// </summary>
        public static FolderItems GetFolderItems(string path)
        {
            return new FolderItems
            {
                // The same class as the directory list, so the picker needs no second
                // code path for the folder it is standing in.
                CurrentDirectory = GetFolder(path),
                Directories = GetFolderList(path),
            };
        }

        /// <summary>
        /// The folder itself, in the same class as the folders in it.
        /// </summary>
        public static RemoteDirectoryInfo GetFolder(string path)
        {
            // No share id is given, so the item is named by its path alone. The picker's paths
            // become share paths, so they stay in the server's own form, not the wire form of
            // paths inside a share.
            return new RemoteDirectoryInfo(new DirectoryInfo(path), string.Empty, null) { FullName = new DirectoryInfo(path).FullName };
        }

        /// <summary>
        /// The folders in it, and nothing else: a folder is all there is to click in the
        /// picker.
        /// </summary>
        public static List<RemoteDirectoryInfo> GetFolderList(string path)
        {
            // Only one level is listed; subfolders of the folders are fetched with a new request
            // when the picker opens them.
            DirectoryInfo[] directories = new DirectoryInfo(path).GetDirectories();
            List<RemoteDirectoryInfo> list = new List<RemoteDirectoryInfo>();

            foreach (DirectoryInfo nextDirectory in directories)
            {
                list.Add(new RemoteDirectoryInfo(nextDirectory, string.Empty, null) { FullName = nextDirectory.FullName });
            }
            return list;
        }

        public static List<ShareRootItem> GetDriveListAdmin()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            List<ShareRootItem> list = new List<ShareRootItem>();

            foreach (DriveInfo nextDrive in drives)
            {
                // Drives that are not ready are skipped, since most DriveInfo properties cannot be
                // read from them.
                if (nextDrive.IsReady)
                {
                    ShareRootItem share = new ShareRootItem(nextDrive)
                    {
                        Id = Guid.NewGuid().ToString(),
                        IsDefault = false,
                        IsReadOnly = true,
                        ShareIconBytes = null,
                        IsLocal = false
                    };
                    share.RootDirectory.FullName = nextDrive.RootDirectory.FullName;

                    // The first ready drive in the list is marked as the default; with no ready
                    // drives the list is empty and nothing is default.
                    if (list.Count == 0)
                    {
                        share.IsDefault = true;
                    }

                    list.Add(share);
                }
            }

            return list;
        }

        /// <summary>
        /// Replying is not the same act on both ends: a service client passes the ids in
        /// one order, every other sender in the other.
        /// </summary>
        public static void SendMessage<T>(IMessageSender sender, uint? roundtripId, uint? responseId, uint command, T data)
        {
            byte[] buffer = null;
            // Null data is sent as a null buffer, not as an encoded empty object.
            if (data is not null)
            {
                buffer = Wire.Encode(data);
            }
            // A service client takes the roundtrip id before the response id and every other
            // sender the reverse, so callers always pass them as roundtrip then response and let
            // this method swap them.
            if (sender.Role == SenderRole.Client)
            {
                sender.Send(buffer, command, roundtripId, responseId, false, false, false, true, false, null);
            }
            else
            {
                sender.Send(buffer, command, responseId, roundtripId, false, false, false, true, false, null);
            }
        }

        /// <summary>
        /// Waits for the server's answer and hands back whatever was sent.
        /// </summary>
        public static Message SendMessageSync<T>(IMessageSender sender, AdminCommands command, T data)
        {
            // Null data is sent as an empty buffer here, not as null as in SendMessage and
            // Broadcast.
            byte[] buffer = data is null ? [] : Wire.Encode(data);
            // Result blocks the calling thread until the answer arrives, and a failed send
            // surfaces as an AggregateException.
            return sender.SendSync(buffer, (uint)command).Result;
        }

        private void Broadcast<T>(AdminCommands command, T data)
        {
            // Encoded once and the same buffer sent to every session.
            byte[] buffer = data is null ? null : Wire.Encode(data);

            // Every administration session receives it on the edit service channel, the one that
            // sent the command included.
            foreach (ServerSessionObject session in AdminServer.Sessions.Values)
            {
                session.Channel(Services.Admin).Send(buffer, (uint)command);
            }
        }

        #endregion

        /// <summary>
        /// The one wire shape of the editor's messages.
        /// </summary>
        public static byte[] Serialize<T>(T data)
        {
            return Wire.Encode(data);
        }

        /// <summary>
        /// Restores an editor message; a message without the data its command needs is a
        /// fault in the message rather than a case to answer with an empty object.
        /// </summary>
        public static T Deserialize<T>(byte[] data)
        {
            // Null data throws InvalidDataException naming the expected type; from HandleAdmin it
            // leaves the command unanswered and unbroadcast.
            return Wire.Decode<T>(data ?? throw new InvalidDataException(
                "An admin message without the " + typeof(T).Name + " it needs."));
        }
    }
}
