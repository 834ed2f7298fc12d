/*
 * Describes one user account as a data contract: identity, password hashing data, password policy,
 * lock and expiry state, quota and transfer-limit settings, remote-access permissions, and the
 * groups, IP filters and shares linked to the user. Each DataMember Name fixes the member's key,
 * and Order fixes its position in serialized output, which DataContract serializers write by
 * ascending Order regardless of where the member is declared. Most members are marked required, so
 * a serializer that enforces IsRequired rejects a record missing any of them. The class has no
 * methods; its only logic is the lazily created AllowedTunnels list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using belmetro.server.Settings.Models.GroupModels;

namespace belmetro.server.Settings.Models;

[DataContract]
public class FileServerUser
{
    [DataMember(Name = "UserId", IsRequired = true, Order = 1)]
    public Guid UserId { get; set; }

    [DataMember(Name = "Username", IsRequired = true, Order = 2)]
    public string Username { get; set; }

    [DataMember(Name = "CreatedDate", IsRequired = true, Order = 3)]
    public DateTime CreatedDate { get; set; }

    [DataMember(Name = "UpdateDate", IsRequired = true, Order = 4)]
    public DateTime UpdateDate { get; set; }

    [DataMember(Name = "Firstname", IsRequired = true, Order = 5)]
    public string Firstname { get; set; }

    [DataMember(Name = "Lastname", IsRequired = true, Order = 6)]
    public string Lastname { get; set; }

    [DataMember(Name = "HasPassword", IsRequired = true, Order = 7)]
    public bool HasPassword { get; set; }

    /// <summary>
    /// Kept as raw bytes alongside Salt, SaltSize, HashItterations and HashAlgorithm; this class
    /// only carries these values and computes nothing from them.
    /// </summary>
    [DataMember(Name = "PasswordHash", IsRequired = true, Order = 8)]
    public byte[] PasswordHash { get; set; }

    /// <summary>
    /// Nullable, so a user with no recorded password change can hold null, which a plain DateTime
    /// could not express.
    /// </summary>
    [DataMember(Name = "PasswordUpdatedDate", IsRequired = true, Order = 9)]
    public DateTime? PasswordUpdatedDate { get; set; }

    [DataMember(Name = "Salt", IsRequired = true, Order = 10)]
    public byte[] Salt { get; set; }

    [DataMember(Name = "SaltSize", IsRequired = true, Order = 11)]
    public int SaltSize { get; set; }

    [DataMember(Name = "HashItterations", IsRequired = true, Order = 12)]
    public int HashItterations { get; set; }

    /// <summary>
    /// Not required, so a record without this key still loads, with the property left null.
    /// </summary>
    [DataMember(Name = "HashAlgorithm", IsRequired = false, Order = 13)]
    public string HashAlgorithm { get; set; }

    [DataMember(Name = "Email", IsRequired = true, Order = 14)]
    public string Email { get; set; }

    /// <summary>
    /// This flag and the four policy values after it form one group; UserPasswordPolicy carries the
    /// same five values, under the same keys, for a single user.
    /// </summary>
    [DataMember(Name = "UseDefaultPasswordPolicy", IsRequired = true, Order = 15)]
    public bool UseDefaultPasswordPolicy { get; set; }

    [DataMember(Name = "UserCannotChangePassword", IsRequired = true, Order = 16)]
    public bool UserCannotChangePassword { get; set; }

    [DataMember(Name = "PasswordNeverExpire", IsRequired = true, Order = 17)]
    public bool PasswordNeverExpire { get; set; }

    [DataMember(Name = "PasswordValidLengthInDays", IsRequired = true, Order = 18)]
    public int PasswordValidLengthInDays { get; set; }

    [DataMember(Name = "PasswordDaysToNotifyBeforeExpire", IsRequired = true, Order = 19)]
    public int PasswordDaysToNotifyBeforeExpire { get; set; }

    [DataMember(Name = "IsEnabled", IsRequired = true, Order = 20)]
    public bool IsEnabled { get; set; }

    [DataMember(Name = "IsAdmin", IsRequired = true, Order = 21)]
    public bool IsAdmin { get; set; }

    [DataMember(Name = "IsLocked", IsRequired = true, Order = 22)]
    public bool IsLocked { get; set; }

    [DataMember(Name = "LockReason", IsRequired = true, Order = 23)]
    public string LockReason { get; set; }

    /// <summary>
    /// The flag and the nullable ValidToDate are separate members, and nothing in this type keeps
    /// them in step, so readers must look at both.
    /// </summary>
    [DataMember(Name = "HasValidToDate", IsRequired = true, Order = 24)]
    public bool HasValidToDate { get; set; }

    [DataMember(Name = "ValidToDate", IsRequired = true, Order = 25)]
    public DateTime? ValidToDate { get; set; }

    [DataMember(Name = "HasUserShare", IsRequired = true, Order = 26)]
    public bool HasUserShare { get; set; }

    /// <summary>
    /// The quota, download-limit and upload-limit settings each follow the same pattern: a
    /// UseDefault flag, a Has flag and a value (QuotaGb, DlSpeedLimit, UlSpeedLimit).
    /// </summary>
    [DataMember(Name = "UseDefaultQuotaSettings", IsRequired = true, Order = 27)]
    public bool UseDefaultQuotaSettings { get; set; }

    [DataMember(Name = "HasUserShareQuota", IsRequired = true, Order = 28)]
    public bool HasUserShareQuota { get; set; }

    [DataMember(Name = "QuotaGb", IsRequired = true, Order = 29)]
    public double QuotaGb { get; set; }

    [DataMember(Name = "UseDefaultDlSpeedLimit", IsRequired = true, Order = 30)]
    public bool UseDefaultDlSpeedLimit { get; set; }

    [DataMember(Name = "HasDlSpeedLimit", IsRequired = true, Order = 31)]
    public bool HasDlSpeedLimit { get; set; }

    [DataMember(Name = "DlSpeedLimit", IsRequired = true, Order = 32)]
    public double DlSpeedLimit { get; set; }

    [DataMember(Name = "UseDefaultUlSpeedLimit", IsRequired = true, Order = 33)]
    public bool UseDefaultUlSpeedLimit { get; set; }

    [DataMember(Name = "HasUlSpeedLimit", IsRequired = true, Order = 34)]
    public bool HasUlSpeedLimit { get; set; }

    [DataMember(Name = "UlSpeedLimit", IsRequired = true, Order = 35)]
    public double UlSpeedLimit { get; set; }

    [DataMember(Name = "AccountNotes", IsRequired = true, Order = 36)]
    public string AccountNotes { get; set; }

    /// <summary>
    /// Declared before UserType but given Order 41 against UserType's 40, so serialized output puts
    /// UserType first; being optional, a missing key leaves it false.
    /// </summary>
    [DataMember(Name = "MustChangePassword", IsRequired = false, Order = 41)]
    public bool MustChangePassword { get; set; }

    [DataMember(Name = "UserType", IsRequired = true, Order = 40)]
    public string UserType { get; set; }

    /// <summary>Whether this user may open the interactive terminal.</summary>
    [DataMember(Name = "CanOpenTerminal", IsRequired = false, Order = 42)]
    public bool CanOpenTerminal { get; set; }

    /// <summary>Whether this user may open an OS login terminal session.</summary>
    [DataMember(Name = "CanOpenLoginTerminal", IsRequired = false, Order = 43)]
    public bool CanOpenLoginTerminal { get; set; }

    /// <summary>Whether this user may start a remote desktop session.</summary>
    [DataMember(Name = "CanUseRdp", IsRequired = false, Order = 45)]
    public bool CanUseRdp { get; set; }

    /// <summary>Whether this user may start a VNC/screen-share session.</summary>
    [DataMember(Name = "CanUseVnc", IsRequired = false, Order = 46)]
    public bool CanUseVnc { get; set; }

    /// <summary>The names of the tunnel targets this user may use.</summary>
    [DataMember(Name = "AllowedTunnels", IsRequired = false, Order = 44)]
    public List<string> AllowedTunnels
    {
        // Creates and keeps an empty list on first read, so readers never get null, even after the
        // setter was given null or the key was absent from the data.
        get => _tunnels ??= new List<string>();
        set => _tunnels = value;
    }

    private List<string> _tunnels;

    /// <summary>
    /// Holds group ids, not group objects; the empty-list initializers here only apply to instances
    /// built with new.
    /// </summary>
    [DataMember(Name = "ConnectedGroups", IsRequired = true, Order = 37)]
    public List<Guid> ConnectedGroups { get; set; } = new List<Guid>();

    [DataMember(Name = "IpFilterList", IsRequired = true, Order = 38)]
    public List<IpFilter> IpFilterList { get; set; } = new List<IpFilter>();

    [DataMember(Name = "FileShareList", IsRequired = true, Order = 39)]
    public List<FileShare> FileShareList { get; set; } = new List<FileShare>();
}
