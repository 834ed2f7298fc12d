/*
 * Describes one share, a named path with a display order and read-only, default and private flags,
 * linked by id to a group or a user, with Copy to overwrite an existing instance member by member.
 */
using System;
using System.Runtime.Serialization;
using belmetro.server.Settings.Models.GroupModels;
using belmetro.server.Settings.Models.UserModels;

namespace belmetro.server.Settings.Models;

[DataContract]
public class FileShare
{
    /// <summary>
    /// ShareId, GroupId and UserId start as Guid.Empty on construction, so an unset link reads as
    /// the empty id.
    /// </summary>
    [DataMember(Name = "ShareId", IsRequired = true, Order = 1)]
    public Guid ShareId { get; set; } = Guid.Empty;

    [DataMember(Name = "GroupId", IsRequired = true, Order = 2)]
    public Guid GroupId { get; set; } = Guid.Empty;

    [DataMember(Name = "UserId", IsRequired = true, Order = 3)]
    public Guid UserId { get; set; } = Guid.Empty;

    [DataMember(Name = "CreatedDate", IsRequired = true, Order = 4)]
    public DateTime CreatedDate { get; set; }

    [DataMember(Name = "UpdateDate", IsRequired = true, Order = 5)]
    public DateTime UpdateDate { get; set; }

    [DataMember(Name = "Name", IsRequired = true, Order = 6)]
    public string Name { get; set; }

    [DataMember(Name = "Path", IsRequired = true, Order = 7)]
    public string Path { get; set; }

    [DataMember(Name = "IsPathValid", IsRequired = true, Order = 8)]
    public bool IsPathValid { get; set; }

    [DataMember(Name = "Description", IsRequired = true, Order = 9)]
    public string Description { get; set; }

    [DataMember(Name = "DisplayOrder", IsRequired = true, Order = 10)]
    public int DisplayOrder { get; set; }

    [DataMember(Name = "IsReadOnly", IsRequired = true, Order = 11)]
    public bool IsReadOnly { get; set; }

    [DataMember(Name = "IsDefault", IsRequired = true, Order = 12)]
    public bool IsDefault { get; set; }

    [DataMember(Name = "IsPrivateShare", IsRequired = true, Order = 13)]
    public bool IsPrivateShare { get; set; }

    /// <summary>
    /// Copies every member except UserId from fileShare into this instance, so the target keeps its
    /// own UserId. Strings are shared by reference, which is harmless because they are immutable. A
    /// null argument throws NullReferenceException on the first read.
    /// </summary>
    public void Copy(FileShare fileShare)
    {
        this.GroupId = fileShare.GroupId;
        this.ShareId = fileShare.ShareId;
        this.Name = fileShare.Name;
        this.UpdateDate = fileShare.UpdateDate;
        this.CreatedDate = fileShare.CreatedDate;
        this.Path = fileShare.Path;
        this.IsPathValid = fileShare.IsPathValid;
        this.Description = fileShare.Description;
        this.DisplayOrder = fileShare.DisplayOrder;
        this.IsReadOnly = fileShare.IsReadOnly;
        this.IsDefault = fileShare.IsDefault;
        this.IsPrivateShare = fileShare.IsPrivateShare;
    }
}
