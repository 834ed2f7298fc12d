namespace belmetro.avalonia.client.Controls;

/// <summary>What a folder-tree node stands for; a drive (or a share's root) is drawn as a drive.</summary>
public enum DirectoryNodeKind
{
    Folder,
    Drive
}
