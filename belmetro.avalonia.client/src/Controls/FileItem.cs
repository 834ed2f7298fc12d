using System.IO;
using belmetro.avalonia.common.Mvvm;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// One row of a file browser: a file or folder on this machine (a full path) or on a share (a
/// share path such as <c>\docs\a.txt</c>). Its tick is bound to the row's check box.
/// </summary>
public sealed class FileItem : ViewModelBase
{
    private bool _selected;

    /// <summary>An entry of a local folder.</summary>
    public FileItem(string folder, string name, long size, DateTime modified, bool isDirectory)
    {
        FullPath = Path.Combine(folder, name);
        Name = name;
        Size = size;
        Modified = modified;
        IsDirectory = isDirectory;
    }

    /// <summary>An entry of a share, named by its share path.</summary>
    public static FileItem Remote(string path, string name, long size, DateTime modified, bool isDirectory) =>
        new(string.Empty, name, size, modified, isDirectory) { FullPath = path };

    /// <summary>A file found inside a folder picked for transfer: its path (local, or on the share) and size.</summary>
    public static FileItem Inside(string fileName, long size) =>
        Remote(fileName, fileName[(fileName.LastIndexOfAny(['\\', '/']) + 1)..], size, default, false);

    /// <summary>The ".." row leading to the parent folder; it cannot be ticked or transferred.</summary>
    public static FileItem Up(string parentPath) =>
        new(string.Empty, "..", 0, default, true) { FullPath = parentPath, IsSelectable = false };

    public string Name { get; }
    public string FullPath { get; private init; }
    public long Size { get; }
    public DateTime Modified { get; }
    public bool IsDirectory { get; }
    public bool IsSelectable { get; private init; } = true;

    /// <summary>"Folder", or the file's extension in capitals ("File" without one); the Type column.</summary>
    public string Type => IsDirectory ? "Folder"
        : Path.GetExtension(Name) is { Length: > 1 } extension ? extension[1..].ToUpperInvariant() : "File";

    /// <summary>Ticked for a transfer, a delete or the like.</summary>
    public bool Selected
    {
        get => _selected;
        set => SetField(ref _selected, value);
    }
}
