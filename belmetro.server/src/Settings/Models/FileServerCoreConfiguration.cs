/*
 * Holds the file server's core settings as a data contract: ports, mail account, private share and
 * quota defaults, password policy, speed and session limits, log folder size, terminal, tunnel,
 * RDP and VNC options. Each serialized member carries an explicit name and Order, so serialized
 * order follows Order rather than declaration order. For example, the mail and share path strings
 * declared last serialize at positions 3, 5, 6 and 10. Optional members may be absent and then
 * keep their zero, false or null default. The unserialized computed properties therefore turn
 * non-positive numbers and blank hosts into fallback values before use.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace belmetro.server.Settings.Models
{
    [DataContract]
    public class FileServerCoreConfiguration
    {
        /// <summary>
        /// Fallback values used by the computed limits below whenever the matching serialized
        /// number is zero or negative.
        /// </summary>
        public const int DefaultLogFolderLimitMb = 1024;
        public const int MinLogFolderLimitMb = 100;
        public const int DefaultTerminalMaxProcesses = 256;
        public const int DefaultTerminalMaxMemoryMb = 4096;
        public const int DefaultRdpPort = 3389;

        [DataMember(Name = "FileServerPort", IsRequired = true, Order = 1)]
        public int FileServerPort { get; set; }

        [DataMember(Name = "ServerAdminPort", IsRequired = true, Order = 2)]
        public int ServerAdminPort { get; set; }

        [DataMember(Name = "MailServerPort", IsRequired = true, Order = 4)]
        public int MailServerPort { get; set; }

        [DataMember(Name = "HasPrivateShareByDefault", IsRequired = true, Order = 7)]
        public bool HasPrivateShareByDefault { get; set; }

        [DataMember(Name = "HasDefaultPrivateQuotaSize", IsRequired = true, Order = 8)]
        
        public bool HasDefaultPrivateQuotaSize { get; set; }

        [DataMember(Name = "DefaultPrivateQuotaSize", IsRequired = true, Order = 9)]
        public double DefaultPrivateQuotaSize { get; set; }

        [DataMember(Name = "UserCannotChangePassword", IsRequired = true, Order = 11)]
        public bool UserCannotChangePassword { get; set; }

        [DataMember(Name = "PasswordNeverExpire", IsRequired = true, Order = 12)]
        public bool PasswordNeverExpire { get; set; }

        [DataMember(Name = "PasswordValidPeriod", IsRequired = true, Order = 13)]
        public int PasswordValidPeriod { get; set; }

        [DataMember(Name = "NotifyBeforePasswordExpiry", IsRequired = true, Order = 14)]
        public int NotifyBeforePasswordExpiry { get; set; }

        [DataMember(Name = "HasDefaultDlSpeedLimit", IsRequired = true, Order = 15)]
        public bool HasDefaultDlSpeedLimit { get; set; }

        [DataMember(Name = "HasDefaultUlSpeedLimit", IsRequired = true, Order = 16)]
        public bool HasDefaultUlSpeedLimit { get; set; }

        /// <summary>
        /// Nullable, unlike the other numeric settings, so a value may be null whatever
        /// HasDefaultDlSpeedLimit holds.
        /// </summary>
        [DataMember(Name = "DefaultDlSpeedLimit", IsRequired = true, Order = 17)]
        public double? DefaultDlSpeedLimit { get; set; }

        [DataMember(Name = "DefaultUlSpeedLimit", IsRequired = true, Order = 18)]
        public double? DefaultUlSpeedLimit { get; set; }

        [DataMember(Name = "MaxSessionsPerUser", IsRequired = true, Order = 19)]
        public int MaxSessionsPerUser { get; set; }

        [DataMember(Name = "MaxConnectionsPerSession", IsRequired = true, Order = 20)]
        public int MaxConnectionsPerSession { get; set; }

        /// <summary>
        /// Optional: when absent it stays 0, and LogFolderLimitBytes then uses
        /// DefaultLogFolderLimitMb.
        /// </summary>
        [DataMember(Name = "LogFolderLimitMb", IsRequired = false, Order = 21)]
        public int LogFolderLimitMb { get; set; }

        /// <summary>
        /// Not a data member, so it is recomputed from LogFolderLimitMb on each read. The 1024L
        /// factors make the product long, so large limits don't overflow int. For example, 0
        /// resolves to 1024 MB, which is 1,073,741,824 bytes.
        /// </summary>
        public long LogFolderLimitBytes => (LogFolderLimitMb > 0 ? LogFolderLimitMb : DefaultLogFolderLimitMb) * 1024L * 1024L;

        [DataMember(Name = "TerminalsEnabled", IsRequired = false, Order = 22)]
        public bool TerminalsEnabled { get; set; }

        [DataMember(Name = "TerminalShell", IsRequired = false, Order = 23)]
        public string TerminalShell { get; set; }

        [DataMember(Name = "MaxTerminalsPerUser", IsRequired = false, Order = 24)]
        public int MaxTerminalsPerUser { get; set; }

        [DataMember(Name = "MaxTerminals", IsRequired = false, Order = 25)]
        public int MaxTerminals { get; set; }

        [DataMember(Name = "TerminalsAllowPrivileged", IsRequired = false, Order = 26)]
        public bool TerminalsAllowPrivileged { get; set; }

        [DataMember(Name = "TerminalMaxProcesses", IsRequired = false, Order = 27)]
        public int TerminalMaxProcesses { get; set; }

        [DataMember(Name = "TerminalMaxMemoryMb", IsRequired = false, Order = 28)]
        public int TerminalMaxMemoryMb { get; set; }

        /// <summary>
        /// A non-positive TerminalMaxProcesses falls back to DefaultTerminalMaxProcesses, 256.
        /// </summary>
        public int TerminalProcessLimit => TerminalMaxProcesses > 0 ? TerminalMaxProcesses : DefaultTerminalMaxProcesses;

        /// <summary>
        /// Same long arithmetic as LogFolderLimitBytes: the default 4096 MB resolves to
        /// 4,294,967,296 bytes, a value that would overflow int.
        /// </summary>
        public long TerminalMemoryLimitBytes => (TerminalMaxMemoryMb > 0 ? TerminalMaxMemoryMb : DefaultTerminalMaxMemoryMb) * 1024L * 1024L;

        [DataMember(Name = "LoginTerminalsEnabled", IsRequired = false, Order = 29)]
        public bool LoginTerminalsEnabled { get; set; }

        [DataMember(Name = "LoginTerminalSshHost", IsRequired = false, Order = 30)]
        public string LoginTerminalSshHost { get; set; }

        [DataMember(Name = "LoginTerminalSshPort", IsRequired = false, Order = 31)]
        public int LoginTerminalSshPort { get; set; }

        [DataMember(Name = "Tunnels", IsRequired = false, Order = 32)]
        public List<TunnelDefinition> Tunnels
        {
            get {
            // Creates the list on first read, so callers never get null here, even if
            // deserialization left the field unset or the setter was given null.
            return _tunnels ?? (_tunnels = new List<TunnelDefinition>());
            }
            set { _tunnels = value; }
        }

        private List<TunnelDefinition> _tunnels;

        [DataMember(Name = "RdpEnabled", IsRequired = false, Order = 33)]
        public bool RdpEnabled { get; set; }

        [DataMember(Name = "RdpHost", IsRequired = false, Order = 34)]
        public string RdpHost { get; set; }

        [DataMember(Name = "RdpPort", IsRequired = false, Order = 35)]
        public int RdpPort { get; set; }

        [DataMember(Name = "VncEnabled", IsRequired = false, Order = 36)]
        public bool VncEnabled { get; set; }

        [DataMember(Name = "VncHost", IsRequired = false, Order = 37)]
        public string VncHost { get; set; }

        [DataMember(Name = "VncPort", IsRequired = false, Order = 38)]
        public int VncPort { get; set; }

        [DataMember(Name = "VncSource", IsRequired = false, Order = 39)]
        public string VncSource { get; set; }

            [DataMember(Name = "DesktopUser", IsRequired = false, Order = 40)]
            public string DesktopUser { get; set; }

            [DataMember(Name = "DesktopLockAtLogin", IsRequired = false, Order = 41)]
            public bool DesktopLockAtLogin { get; set; }

            /// <summary>
            /// A blank or whitespace-only RdpHost resolves to "localhost"; any other value is
            /// trimmed, so " host " becomes "host".
            /// </summary>
            public string RdpTargetHost => string.IsNullOrWhiteSpace(RdpHost) ? "localhost" : RdpHost.Trim();
        /// <summary>
        /// A port of 0 or less falls back to DefaultRdpPort, 3389.
        /// </summary>
        public int RdpTargetPort => RdpPort > 0 ? RdpPort : DefaultRdpPort;

        public string SshHost => string.IsNullOrWhiteSpace(LoginTerminalSshHost) ? "localhost" : LoginTerminalSshHost.Trim();
        /// <summary>
        /// Same rule as the RDP target: a blank host means localhost, and a non-positive port falls
        /// back to 22, a literal not kept in the constants above.
        /// </summary>
        public int SshPort => LoginTerminalSshPort > 0 ? LoginTerminalSshPort : 22;

        /// <summary>
        /// Non-positive limits fall back to DefaultMaxTerminalsPerUser (4) and DefaultMaxTerminals
        /// (32). These constants are declared below, but being const they are usable here
        /// regardless of order.
        /// </summary>
        public int TerminalsPerUserLimit => MaxTerminalsPerUser > 0 ? MaxTerminalsPerUser : FileServerCoreConfiguration.DefaultMaxTerminalsPerUser;
        public int TerminalsLimit => MaxTerminals > 0 ? MaxTerminals : DefaultMaxTerminals;

        public const int DefaultMaxTerminalsPerUser = 4;
        public const int DefaultMaxTerminals = 32;

        /// <summary>
        /// Required strings start as empty rather than null when the object is built with new.
        /// </summary>
        [DataMember(Name = "MailServerHostname", IsRequired = true, Order = 3)]
        public string MailServerHostname { get; set; } = string.Empty;

        [DataMember(Name = "MailServerUsername", IsRequired = true, Order = 5)]
        public string MailServerUsername { get; set; } = string.Empty;

        [DataMember(Name = "MailServerPassword", IsRequired = true, Order = 6)]
        public string MailServerPassword { get; set; } = string.Empty;

        [DataMember(Name = "DefaultPrivateSharePath", IsRequired = true, Order = 10)]
        public string DefaultPrivateSharePath { get; set; } = string.Empty;
    }

}
