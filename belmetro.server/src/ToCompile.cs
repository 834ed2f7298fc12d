/*
 * Holds the fixed numbers that identify services and commands: six service ids, a protocol version
 * for each service, and one command enum per service area. It also defines the small enums and
 * interop structs those areas share. There is no behaviour here, only values. Most enum members
 * have explicit numbers, so adding or reordering members does not change the numbers of existing
 * ones.
 */
namespace belmetro.server
{
    public static class Services
    {
        /// <summary>
        /// Service ids run from 1 to 6 with no gaps and no zero, so a default ushort of 0 matches
        /// none of them.
        /// </summary>
        public const ushort FileServer = 1;
        public const ushort Admin = 2;
        public const ushort Performance = 3;
        public const ushort ServerFolders = 4;
        public const ushort Terminal = 5;
        public const ushort Forwarding = 6;

        /// <summary>
        /// Only the file server declares a minimum as well as a current version, which gives it the
        /// range 1 to 3; every other service is at version 1.
        /// </summary>
        public const uint FileServerVersion  = 3;
        public const uint FileServerMinVersion  = 1;
        public const uint AdminVersion  = 1;
        public const uint PerformanceVersion  = 1;
        public const uint ServerFoldersVersion  = 1;
        public const uint TerminalVersion  = 1;
        public const uint ForwardingVersion = 1;
    }
}

namespace belmetro.server.FileServer
{
    public enum ShareType
    {
        Unknown = 0,
        NoRootDirectory = 1,
        Removable = 2,
        Fixed = 3,
        Network = 4,
        CDRom = 5,
        Ram = 6,
        FolderShare = 7
    }

    /// <summary>
    /// The member values run 0 to 4, so a default instance is Overwrite.
    /// </summary>
    public enum FileExcistIntent { Overwrite = 0, Resume = 1, ResumeMd5 = 2, SkipIfExist = 3, ShowUserOptions = 4 }

    /// <summary>
    /// Numbering starts at 1, so default(PerformanceCommands) is 0, which names no command.
    /// </summary>
    public enum PerformanceCommands
    {
        SubscribePerformance = 1,
        UnSubscribePerformance = 2,

        ListAllSessions = 3,
        SessionAdded = 4,
        SessionRemoved = 5,
        SessionUpdate = 6,
        ServerTotals = 7,
        SessionTotals = 8
    }

    /// <summary>
    /// One number space from 0x01 to 0x28 with no gaps covers requests, change events, monitor
    /// setup, transfers and editing, so a new command takes the next free value.
    /// </summary>
    public enum Commands
    {
        // Client Requests
        GetDriveList = 0x01,
        GetFolderItemList = 0x02,
        BadPath = 0x03,
        GetRemotePaths = 0x04,

        // Server Events
        EventFileRenamed = 0x05,
        EventFileAdded = 0x06,
        EventFileDeleted = 0x07,
        EventFileChanged = 0x08,

        AddFileSystemEventMonitor = 0x09,
        RemoveFileSystemEventMonitor = 0x0A,
        AddDirectoryEventMonitor = 0x0B,
        RemoveDirectoryEventMonitor = 0x0C,

        FileSystemEventDirectoriesRenamed = 0x0D,
        FileSystemEventDirectoriesCreated = 0x0E,
        FileSystemEventDirectoriesDeleted = 0x0F,
        FileSystemEventDirectoriesChanged = 0x10,

        FileSystemEventFilesRenamed = 0x11,
        FileSystemEventFilesCreated = 0x12,
        FileSystemEventFilesDeleted = 0x13,
        FileSystemEventFilesChanged = 0x14,

        CmdCreateDir = 0x15,
        CmdDelete = 0x16,
        CmdRenameDir = 0x17,
        CmdRenameFile = 0x18,

        // File Downloads
        FileReceiverInit = 0x19,
        FileReceiverServerInit = 0x1A,
        FileReceiverData = 0x1B,
        FileReceiverPause = 0x1C,
        FileTransferStatusReply = 0x1D,
        FileReceiverError = 0x1E,

        NotAllowedShareIsReadOnly = 0x1F,
        FileReceiverSetSpeedLimit = 0x20,
        FileReceiverLanded = 0x21,

        CmdEditRead = 0x22,
        CmdEditWrite = 0x23,
        CmdEditInfo = 0x24,

        CmdEditReadRange = 0x25,
        CmdEditWriteChunk = 0x26,
        CmdBigScan = 0x27,
        /// <summary>A request refused with no data: the server-folder picker's answer to a path that is not there.</summary>
        Refused = 0x28
    }
}

namespace belmetro.server.FileServer.CommunicationObjects
{
    /// <summary>
    /// Both enums start at 0, so an unset value reads as Lines or Utf8.
    /// </summary>
    public enum BigScanKind { Lines = 0, Search = 1, Filter = 2 }
    public enum BigTextKind { Utf8 = 0, Utf16Le = 1, Utf16Be = 2, Latin1 = 3 }
}

namespace belmetro.server.Desktop
{
    /// <summary>
    /// Every implementation must assign why before returning, even when the nullable result is set,
    /// because it is an out parameter.
    /// </summary>
    public delegate IDesktopSource? DesktopSourceFactory(out string? why);

    public interface IBuiltInDesktop
    {
        bool Available { get; }
        /// <summary>
        /// Like the factory delegate, Open hands back a nullable stream together with a reason
        /// through an out parameter.
        /// </summary>
        System.IO.Stream? Open(out string? why);
    }

    public static partial class DesktopSources
    {
        /// <summary>
        /// Starts the tunnel name a client asks for to reach this server's own desktop rather than a
        /// named tunnel; the rest is the TunnelKind asked for (Rdp, or Desktop for the built-in one).
        /// A colon cannot be in a tunnel's name, so no named tunnel is ever taken for it.
        /// </summary>
        public const string BuiltInTunnelPrefix = "desktop:";
    }
}

namespace belmetro.server.Desktop.Mac
{
    /// <summary>
    /// The nint fields take the platform pointer width, as CoreFoundation's CFIndex does; C#
    /// structs lay fields out in sequence by default, so field order must stay as declared.
    /// </summary>
    internal struct CFRange { public nint Location, Length; }
    internal struct CGSize { public double Width, Height; }
}

namespace belmetro.server.Desktop.Video
{
    public interface IVideoEncoder : System.IDisposable
    {
        int Width { get; }
        int Height { get; }
        string Name { get; }
        belmetro.core.Utils.VideoCodec Codec { get; }
        byte[] Encode(DesktopFrame frame, bool keyframe);
    }
}

namespace belmetro.server.Forwarding.CommunicationObjects
{
    /// <summary>
    /// Codes run 1 to 8; zero is not a member, so an unset value is not a valid command.
    /// </summary>
    public enum ForwardCommands
    {
        List = 1,
        Listed = 2,
        Open = 3,
        Opened = 4,
        Refused = 5,
        Data = 6,
        Ack = 7,
        Close = 8
    }
}

namespace belmetro.server.Hosting
{
    /// <summary>
    /// Values are implicit, from 0 for Verbose up to 4 for Error, so a numeric comparison orders
    /// levels by severity.
    /// </summary>
    public enum ServerLogLevel { Verbose, Debug, Info, Warning, Error }
}

namespace belmetro.server.Settings
{
    /// <summary>
    /// Codes run without gaps from 0x01 to 0x28 as uint; the refusal code 0x28 has the same value
    /// as Refused in the file server commands.
    /// </summary>
    public enum AdminCommands : uint
    {
        SaveAdminSettings = 0x01,
        SaveAdminUser = 0x02,
        SaveFileServerSettings = 0x03,
        SaveFileServerUser = 0x04,
        GetDriveList = 0x05,
        ValidatePath = 0x06,
        CreateGroup = 0x07,
        RenameGroup = 0x08,
        DeleteGroup = 0x09,
        CreateGroupShare = 0x0A,
        UpdateGroupShare = 0x0B,
        DeleteGroupShare = 0x0C,
        ReorderGroupShare = 0x0D,
        UpdateGroupSharePicture = 0x0E,
        GetGroupSharePicture = 0x0F,
        LoadSettings = 0x10,
        CreateUser = 0x11,
        RenameUser = 0x12,
        DeleteUser = 0x13,
        UpdateUserDetails = 0x14,
        UserPasswordPolicy = 0x15,
        UpdateUserPassword = 0x16,
        ConnectGroupsToUsers = 0x17,
        DisconnectUserFromGroup = 0x18,
        UpdateUserSharePicture = 0x19,
        CreateUserShare = 0x1A,
        DeleteUserShare = 0x1B,
        UpdateUserShare = 0x1C,
        UpdateDefaultUserShare = 0x1D,
        ReorderUserShare = 0x1E,
        UpdateFileServerCoreSettings = 0x1F,
        UpdateFileServerPrivateShareRootPath = 0x20,
        UpdateUserQuota = 0x21,
        UpdateUserSpeedSettings = 0x22,
        UpdateUserPicture = 0x23,
        GetUserPicture = 0x24,
        GetUserSharePicture = 0x25,
        UpdateUserIpFilters = 0x26,
        UnlockUser = 0x27,
        CommandRefused = 0x28
    }

    public enum FilterRuleTypes { Allow, Deny }

    /// <summary>
    /// Implicit values 0 to 2 rank strength in ascending order, with Weak as the default.
    /// </summary>
    public enum PasswordStrength { Weak, Good, Strong }

    /// <summary>
    /// Units rise from Kbps at 0 to Gbps at 2, so an unset unit is Kbps.
    /// </summary>
    public enum SpeedUnit { Kbps, Mbps, Gbps }
}

namespace belmetro.server.Terminals.CommunicationObjects
{
    /// <summary>
    /// Codes start at 1, as in the forwarding commands, so zero is never a valid command.
    /// </summary>
    public enum TerminalCommands
    {
        Open = 1,
        Opened = 2,
        Refused = 3,
        Data = 4,
        Resize = 5,
        Ack = 6,
        Exit = 7,
        Close = 8
    }

    /// <summary>
    /// ServerAccount is 0 and is therefore the default mode.
    /// </summary>
    public enum TerminalMode { ServerAccount, Login }
}
