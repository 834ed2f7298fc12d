using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Metadata;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.FileServer.Models.Performance;

namespace belmetro.server.FileServer.Controllers;

public static class FileManager
{
    /// <summary>
    /// Most entries a single listing may gather before giving up.
    ///
    /// A share is somebody else's disk and a thing to page through, so the walk
    /// below will not let one confused or unkind request sit down over every
    /// file a volume holds and not get up for an hour.  Two million is far past
    /// what any honest share contains and well under a size that hangs.
    /// </summary>
    public const int MaxListedEntries = 2_000_000;

    public static readonly UserShareRepository Shares = new();

    public static FileShare GetFileShare(string shareId)
    {
        return Shares.GetFileShare(shareId);
    }

    /// <summary>
    /// The shares the session published, each shown as a fixed drive whose root is "\" in
    /// share-relative form. The user name is passed on but the lookup goes by session only.
    /// </summary>
    public static List<ShareRootItem> GetDriveList(string username, string sessionId)
    {
        var shares = Shares.GetShares(username, sessionId);
        var result = new List<ShareRootItem>();
        foreach (var share in shares)
        {
            var item = new ShareRootItem
            {
                Type = ShareType.Fixed,
                Name = share.Name,
                IsDefault = share.IsDefault,
                IsReadOnly = share.IsReadOnly,
                Id = share.Id,
                RootDirectory = new RemoteDirectoryInfo
                {
                    Parent = null,
                    FullName = "\\",
                    Name = share.Name,
                },
                Image = share.Image,
            };
            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Only drives that report ready are listed.
    /// </summary>
    public static List<ShareRootItem> GetLocalDriveList()
    {
        var drives = DriveInfo.GetDrives();
        var result = new List<ShareRootItem>();
        foreach (var drive in drives)
            if (drive.IsReady)
            {
                ShareRootItem item;
                try
                {
                    item = new ShareRootItem(drive);
                }
                catch
                {
                    // one drive we cannot describe must not cost the user every
                    // other one; it simply does not appear in the list
                    continue;
                }

                result.Add(item);
            }

        return result;
    }

    /// <summary>
    /// A client path, joined under <paramref name="rootPath"/>, kept inside
    /// it.  Handed back with the "\" its callers' paths end with, because the
    /// absolute join is where that separator goes missing.
    ///
    /// Throws rather than falls back to the local join when the path points
    /// somewhere else: the caller believes this is the share it asked for, and
    /// carrying on with the join anyway is how a traversal reaches that other
    /// place.
    /// </summary>
    private static string InShare([NotNull] string rootPath, string path)
    {
        if (!ShareBoundary.TryResolve(rootPath, path, out var resolved))
            throw new UnauthorizedAccessException("The path is outside the share.");
        // A client path ending in a separator keeps it, so a folder path still reads as one after
        // resolving.
        if (path is not null && (path.EndsWith('\\') || path.EndsWith('/'))
            && !resolved.EndsWith(Path.DirectorySeparatorChar))
            resolved += Path.DirectorySeparatorChar;
        return resolved;
    }

    /// <summary>
    /// With no share id the path is used as a local path unchanged; with one it is resolved inside
    /// that share or refused by throwing.
    /// </summary>
    public static RemoteDirectoryInfo GetFolder(string path, string id)
    {
        var newPath = path;
        var rootPath = string.Empty;
        if (id is not null)
        {
            // The trailing "\" is trimmed so the root matches what ShareBoundary compares against.
            rootPath = Shares.GetFileShare(id)?.RootPath?.TrimEnd('\\');
            newPath = InShare(rootPath, path);
        }

        return new RemoteDirectoryInfo(new DirectoryInfo(newPath), rootPath, id,
            id is null ? null : Shares.GetFileShare(id)?.Name);
    }

    public static RemoteFileInfo GetFile(string path, string id)
    {
        var newPath = path;
        var rootPath = string.Empty;
        if (id is not null)
        {
            rootPath = Shares.GetFileShare(id)?.RootPath?.TrimEnd('\\');
            newPath = InShare(rootPath, path);
        }

        return new RemoteFileInfo(new FileInfo(newPath), rootPath);
    }

    /// <summary>
    /// Folders below a path, leaving out system folders and, for a share, folders holding the
    /// server's data.
    /// </summary>
    public static List<RemoteDirectoryInfo> GetFolderList(string path, string id)
    {
        var newPath = path;
        var rootPath = string.Empty;
        if (id is not null)
        {
            rootPath = Shares.GetFileShare(id)?.RootPath?.TrimEnd('\\');
            newPath = InShare(rootPath, path);
        }

        var folders = new DirectoryInfo(newPath).GetDirectories();
        var result = new List<RemoteDirectoryInfo>();
        foreach (var folder in folders)
            // system-attributed folders are not visible to remote clients
            if ((folder.Attributes & FileAttributes.System) == 0)
                // and neither is a folder holding the server's own data
                if (id is null || !ShareRootPolicy.IsFenced(rootPath, folder.FullName))
                    result.Add(new RemoteDirectoryInfo(folder, rootPath, id,
                        id is null ? null : Shares.GetFileShare(id)?.Name));

        return result;
    }

    public static List<RemoteFileInfo> GetFileList(string path, string id)
    {
        var newPath = path;
        var rootPath = string.Empty;
        if (id is not null)
        {
            rootPath = Shares.GetFileShare(id)?.RootPath?.TrimEnd('\\');
            newPath = InShare(rootPath, path);
        }

        var files = new DirectoryInfo(newPath).GetFiles();
        var result = new List<RemoteFileInfo>();
        foreach (var file in files)
            // system-attributed files are not visible to remote clients
            if ((file.Attributes & FileAttributes.System) == 0)
                result.Add(new RemoteFileInfo(file, rootPath));

        return result;
    }

    /// <summary>
    /// Each part resolves the path again on its own, so all three checks run and any one of them
    /// can throw.
    /// </summary>
    public static FolderItems GetFolderItems(string path, string id)
    {
        return new FolderItems
        {
            CurrentDirectory = GetFolder(path, id),
            Directories = GetFolderList(path, id),
            Files = GetFileList(path, id),
        };
    }

    public static FolderItems GetFolderDirectories(string path, string id)
    {
        return new FolderItems
        {
            CurrentDirectory = GetFolder(path, id),
            Directories = GetFolderList(path, id),
        };
    }

    /// <summary>
    /// False rather than throwing when the share is unknown or the path leaves it.
    /// </summary>
    public static bool DirectoryExists(string path, string id)
    {
        var newPath = path;
        if (id is not null)
        {
            var share = Shares.GetFileShare(id);
            if (share is null)
                return false;
            // a directory a caller can only change directory to, by walking
            // there, must not be takeable by asking for it directly
            if (!ShareBoundary.TryResolve(share.RootPath?.TrimEnd('\\'), path, out newPath))
                return false;
        }

        return Directory.Exists(newPath);
    }

    /// <summary>
    /// The path is given a single leading "\" first, so "a", "/a" and "\\a" all name the same
    /// share-relative place.
    /// </summary>
    public static FolderItem? GetFolderItem(string? path, string? id)
    {
        if (!string.IsNullOrEmpty(path))
            path = '\\' + path.TrimStart('\\', '/');
        var newPath = path;
        if (id is not null)
        {
            var share = Shares.GetFileShare(id);
            if (share is null)
                return null;
            // the same for a folder or file worked on by name, rather than
            // reached by walking to it: naming one is not taking it
            if (!ShareBoundary.TryResolve(share.RootPath?.TrimEnd('\\'), path, out newPath))
                return null;
        }

        var folderItem = new FolderItem();
        folderItem.ShareId = id;
        // Anything that is not an existing folder is treated as a file, including a name that does
        // not exist.
        if (Directory.Exists(newPath))
            folderItem.Directory = GetFolder(path, id);
        else
            folderItem.File = GetFile(path, id);

        return folderItem;
    }

    /// <summary>
    /// Opens for reading while others may still read or write the file; the caller owns and
    /// disposes the stream.
    /// </summary>
    public static Stream GetFileStream(string path, long offset)
    {
        var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = System.IO.FileShare.ReadWrite,
            Options = FileOptions.SequentialScan,
            BufferSize = 0,
        });
        // Starts at the offset so an interrupted transfer can resume there.
        stream.Seek(offset, SeekOrigin.Begin);
        return stream;
    }

    /// <summary>Everything beneath <paramref name="path"/>, with names relative to <paramref name="rootPath"/>.</summary>
    /// <param name="rootPath">
    /// Empty for a listing of the server's own disk, where names stay local.
    /// For a share, names are given in the wire form, file links are skipped
    /// and folders holding the server's own data are left out. Folder links
    /// are never followed.
    /// </param>
    /// <param name="maxEntries">
    /// The most entries (files plus folders) one listing may hold; past it the
    /// walk stops with an <see cref="IOException"/> saying so.
    /// </param>
    public static FileDirectoriesToTransfer GetFileDirectoryLists(string rootPath, string path, int maxEntries = MaxListedEntries)
    {
        var filesAndDirectories = new FileDirectoriesToTransfer
        {
            Files = new List<FileToDownload>(),
            Directories = new List<string>()
        };

        // a share's listing is checked more strictly than one of the server's
        // own disk
        var sharing = !string.IsNullOrEmpty(rootPath);
        var entries = 0;

        // An explicit stack rather than recursion, so a deep tree cannot exhaust the call stack.
        var directories = new Stack<string>();
        directories.Push(path);

        while (directories.Count > 0)
        {
            var directoryPath = directories.Pop();

            var directory = new DirectoryInfo(directoryPath);
            var files = directory.GetFiles();
            foreach (var file in files)
                // a link is not followed: without this a share reports whatever
                // it points at, under a name that is not its own, taking its size
                // from the far side as well
                if (!sharing || !ShareBoundary.IsLink(file))
                {
                    Count(ref entries, maxEntries, path);
                    var filePath = Path.Combine(directoryPath, file.Name);
                    // Names are cut to be relative to the root by length; with an empty root they
                    // stay whole.
                    filePath = filePath.Remove(0, rootPath.TrimEnd('\\', '/').Length);
                    filesAndDirectories.Files.Add(new FileToDownload
                    {
                        FileName = sharing ? WirePath.ToWire(filePath) : filePath,
                        Size = file.Length
                    });
                }

            // Only folders with no files are listed as folders, since a file's path already
            // recreates its folder.
            if (files.Length == 0)
            {
                Count(ref entries, maxEntries, path);
                var name = directory.FullName.Remove(0, rootPath.TrimEnd('\\', '/').Length);
                filesAndDirectories.Directories.Add(sharing ? WirePath.ToWire(name) : name);
            }

            var childs = directory.GetDirectories();
            // Children are pushed in reverse so they are popped, and listed, in their original
            // order.
            for (int i = childs.Length - 1; i >= 0; i--)
                if (!ShareBoundary.IsLink(childs[i]))
                    // and not a folder holding the server's own data
                    if (!sharing || !ShareRootPolicy.IsFenced(rootPath, childs[i].FullName))
                        directories.Push(childs[i].FullName);
        }

        return filesAndDirectories;
    }

    /// <summary>Counts one entry, refusing the walk past its cap rather than listing on.</summary>
    private static void Count(ref int entries, int maxEntries, string path)
    {
        // The count goes up before the check, so exactly maxEntries entries are allowed and the
        // next one throws.
        if (++entries > maxEntries)
            throw new IOException(
                $"The folder holds more than {maxEntries:N0} files and folders; too many to list at once.");
    }
}
