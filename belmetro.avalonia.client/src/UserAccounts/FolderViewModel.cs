using belmetro.server.FileServer.ClientProfileManager;

namespace belmetro.avalonia.client.UserAccounts;

/// <summary>A folder of the accounts tree; accounts and folders keep their place by its <see cref="Path"/>.</summary>
public class FolderViewModel : AccountTreeItem
{
    public override bool IsFolder => true;

    /// <summary>The names from the root down, joined by <see cref="Profiles.FolderSeparator"/>: what the file keeps.</summary>
    public string Path => Parent is null ? Name ?? string.Empty : Parent.Path + Profiles.FolderSeparator + Name;

    /// <summary>Is this folder <paramref name="other"/> itself, or somewhere inside it.</summary>
    public bool IsWithin(FolderViewModel other)
    {
        for (FolderViewModel? folder = this; folder is not null; folder = folder.Parent)
        {
            if (ReferenceEquals(folder, other))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Why a folder cannot be called that, or null when it can.</summary>
    public static string? NameRefusal(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "A folder needs a name.";
        }
        // the separator would split the name into two folders when the file is read back
        if (name.Contains(Profiles.FolderSeparator))
        {
            return $"A folder name cannot contain '{Profiles.FolderSeparator}'.";
        }
        return null;
    }
}
