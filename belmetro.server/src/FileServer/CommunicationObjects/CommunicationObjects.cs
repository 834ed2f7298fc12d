/*
 * Defines the protobuf-net message classes that peers exchange to browse shares, watch folder
 * changes, transfer files, scan large files and edit text files. Only properties with a
 * ProtoMember tag are serialized. The tag numbers, not the declaration order, fix each field's
 * place on the wire. RemoteDirectoryInfo and RemoteFileInfo are the only types here that build
 * themselves from local file system objects: they rewrite absolute paths relative to a share root
 * and pass them through WirePath.ToWire. ShareRootItem wraps a drive's root directory in a
 * RemoteDirectoryInfo, and many of the request and reply types carry an int RoundtripReference.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace belmetro.server.FileServer.CommunicationObjects
{
    /// <summary>
    /// Snapshot of one directory: a share-relative FullName, attributes, timestamps, a
    /// HasSubFolders flag and a chain of Parent snapshots that stops once a parent lies above the
    /// share root.
    /// </summary>
    [ProtoContract]
    public class RemoteDirectoryInfo
    {
        /// <summary>
        /// Parameterless constructor that protobuf-net uses to create an instance during
        /// deserialization; every property keeps its default.
        /// </summary>
        public RemoteDirectoryInfo()
        {
        }

        /// <summary>
        /// Copies the directory's metadata and, when rootPath is set, rewrites FullName relative to
        /// it. It then builds Parent recursively, so each ancestor it creates also reads its own
        /// metadata and checks for subfolders on disk. The id becomes ShareId, and rootName labels
        /// the entry that resolves to the share root itself.
        /// </summary>
        public RemoteDirectoryInfo(DirectoryInfo directoryInfo, string rootPath, string id, string rootName = null)
        {
            this.ShareId = id;

            Name = directoryInfo.Name;
            FullName = directoryInfo.FullName;

            if (!string.IsNullOrEmpty(rootPath))
            {
                // The prefix test ignores case, but the cut uses the root with its trailing
                // separators trimmed, so the leading separator survives. Example: with rootPath
                // C:\Share\ and FullName C:\Share\Docs, the cut is 8 characters and the result is
                // \Docs. A FullName that does not start with rootPath becomes empty; for example,
                // C:\Share against C:\Share\ gives an empty string.
                this.FullName =
                    FullName.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
                        ? FullName.Substring(rootPath.TrimEnd('\\', '/').Length)
                        : string.Empty;

                // An empty or separator-only remainder marks the share root. A path outside
                // rootPath is also emptied above, so it gets the root label too. A null rootName
                // leaves Name empty.
                if (FullName.Trim('\\', '/').Length == 0)
                {
                    // Root entry: show the drive/share label rather than a bare separator.
                    Name = rootName ?? string.Empty;
                }
            }

            // Canonical forward-slash form on the wire.
            FullName = belmetro.core.Utils.WirePath.ToWire(FullName);
            this.Attributes = directoryInfo.Attributes;
            this.Parent = null;
            // A parent is built when its FullName is not a prefix of rootPath or equals it
            // exactly; this check is case-sensitive, unlike the one above. Example with rootPath
            // C:\Share: for C:\Share\Docs, the parent C:\Share equals rootPath, so it is built and
            // becomes the root entry. Its own parent C:\ is a proper prefix of rootPath, so the
            // chain stops there and that entry's Parent stays null.
            if (directoryInfo.Parent != null)
            {
                // Keep the real parent unless it lies outside the shared tree.
                if (!rootPath.StartsWith(directoryInfo.Parent.FullName, StringComparison.Ordinal) ||
                    rootPath == directoryInfo.Parent.FullName)
                {
                    Parent = new RemoteDirectoryInfo(directoryInfo.Parent, rootPath, id, rootName);
                }

                if (Parent != null)
                {
                    // The parent's constructor has already made its FullName relative and run it
                    // through ToWire. This removes the whole rootPath as an ordinal,
                    // case-sensitive prefix of that result. An empty result is then replaced with
                    // a single backslash, which ToWire never sees.
                    if (Parent.FullName.StartsWith(rootPath, StringComparison.Ordinal))
                    {
                        Parent.FullName = Parent.FullName.Remove(0, rootPath.Length);
                    }

                    Parent.FullName = Parent.FullName == string.Empty ? "\\" : Parent.FullName;
                }
            }

            // Any exception from Exists or GetDirectories, such as denied access, is caught and
            // reported as no subfolders, so one unreadable folder does not fail the snapshot.
            // GetDirectories lists every child only to test whether there is at least one.
            try
            {
                if (System.IO.Directory.Exists(directoryInfo.FullName))
                {
                    HasSubFolders = directoryInfo.GetDirectories().Length != 0;
                }
                else
                {
                    HasSubFolders = false;
                }
            }
            catch
            {
                HasSubFolders = false;
            }

            // These are the local-time values that FileSystemInfo reports.
            CreationTime = directoryInfo.CreationTime;
            LastAccessTime = directoryInfo.LastAccessTime;
            LastWriteTime = directoryInfo.LastWriteTime;
        }

        /// <summary>
        /// Tag numbers define the format shared with the peer. Renumbering or reusing a tag breaks
        /// compatibility with existing senders and receivers; renaming or reordering properties
        /// does not.
        /// </summary>
        [ProtoMember(1)]
        public string ShareId { get; set; }
        [ProtoMember(2)]
        public string Name { get; set; }
        [ProtoMember(3)]
        public String FullName { get; set; }
        [ProtoMember(4)]
        public FileAttributes Attributes { get; set; }
        [ProtoMember(5)]
        public RemoteDirectoryInfo Parent { get; set; }
        [ProtoMember(6)]
        public DateTime CreationTime { get; set; }
        [ProtoMember(7)]
        public DateTime LastAccessTime { get; set; }
        [ProtoMember(8)]
        public DateTime LastWriteTime { get; set; }
        [ProtoMember(9)]
        public bool HasSubFolders { get; set; }
    }

    /// <summary>
    /// Snapshot of one file: share-relative FullName and DirectoryName passed through ToWire, plus
    /// extension, read-only flag, size, attributes and local timestamps.
    /// </summary>
    [ProtoContract]
    public class RemoteFileInfo
    {
        public RemoteFileInfo()
        {
        }

        /// <summary>
        /// Strips rootPath with the same rule as RemoteDirectoryInfo: a case-insensitive prefix
        /// test, then a cut at the root's length without trailing separators. Example:
        /// C:\Share\a.txt with rootPath C:\Share gives \a.txt. A path outside the root gives an
        /// empty string rather than staying absolute.
        /// </summary>
        static string Relative(string path, string rootPath)
        {
            if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return path.Substring(rootPath.TrimEnd('\\', '/').Length);
        }

        public RemoteFileInfo(FileInfo fileInfo, string rootPath)
        {
            // A file that does not exist yields an empty snapshot: every property keeps its
            // default, and no path rewriting or ToWire call happens.
            if (!fileInfo.Exists)
                return;

            Name = fileInfo.Name;
            FullName = fileInfo.FullName;
            DirectoryName = fileInfo.DirectoryName;

            if (!string.IsNullOrEmpty(rootPath))
            {
                this.FullName = Relative(FullName, rootPath);
                // FileInfo.DirectoryName can be null, so null is passed through instead of being
                // rewritten.
                this.DirectoryName = DirectoryName == null ? null : Relative(DirectoryName, rootPath);
            }

            // Canonical forward-slash form on the wire.
            FullName = belmetro.core.Utils.WirePath.ToWire(FullName);
            DirectoryName = belmetro.core.Utils.WirePath.ToWire(DirectoryName);

            Extension = fileInfo.Extension;
            IsReadOnly = fileInfo.IsReadOnly;
            Attributes = fileInfo.Attributes;

            CreationTime = fileInfo.CreationTime;
            LastAccessTime = fileInfo.LastAccessTime;
            LastWriteTime = fileInfo.LastWriteTime;
            // Reading Length can throw if the file is gone or inaccessible by now. The failure is
            // ignored and Length stays 0.
            try
            {
                Length = fileInfo.Length;
            }
            catch { }
        }

        [ProtoMember(1)]
        public string Name { get; set; }
        [ProtoMember(2)]
        public string FullName { get; set; }
        [ProtoMember(3)]
        public string DirectoryName { get; set; }
        [ProtoMember(4)]
        public string Extension { get; set; }
        [ProtoMember(5)]
        public bool IsReadOnly { get; set; }
        [ProtoMember(6)]
        public long Length { get; set; }
        [ProtoMember(7)]
        public FileAttributes Attributes { get; set; }
        [ProtoMember(8)]
        public DateTime CreationTime { get; set; }
        [ProtoMember(9)]
        public DateTime LastAccessTime { get; set; }
        [ProtoMember(10)]
        public DateTime LastWriteTime { get; set; }
    }
    [ProtoContract]
    public class BigScanPattern
    {
        [ProtoMember(1)]
        public byte[] Bytes { get; set; }
        [ProtoMember(2)]
        public bool Exclude { get; set; }
    }

    /// <summary>
    /// Present on both BigScanRequest and BigScanResult, so a single scan can continue across
    /// several request and reply rounds.
    /// </summary>
    [ProtoContract]
    public class BigScanCarry
    {
        [ProtoMember(1)]
        public long LineStart { get; set; }
        [ProtoMember(2)]
        public long Line { get; set; }
        [ProtoMember(3)]
        public uint Found { get; set; }
        [ProtoMember(4)]
        public byte[] Tail { get; set; }
    }

    [ProtoContract]
    public class BigScanRequest
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }
        [ProtoMember(2)]
        public string ShareId { get; set; }
        [ProtoMember(3)]
        public string Path { get; set; }
        [ProtoMember(4)]
        public long Offset { get; set; }
        [ProtoMember(5)]
        public long Length { get; set; }
        [ProtoMember(6)]
        public BigScanKind Kind { get; set; }
        /// <summary>
        /// Patterns uses tag 9 even though it sits among tags 6 to 8; the tag alone sets its
        /// position in the encoding. Because of the initializer, a request received with no
        /// patterns still has an empty list: protobuf-net adds decoded items to the list the
        /// constructor created.
        /// </summary>
        [ProtoMember(9)]
        public List<BigScanPattern> Patterns { get; set; } = new List<BigScanPattern>();
        [ProtoMember(7)]
        public BigTextKind Text { get; set; }
        [ProtoMember(8)]
        public long TextStart { get; set; }
        [ProtoMember(10)]
        public bool IgnoreCase { get; set; }
        [ProtoMember(11)]
        public int MaxResults { get; set; }
        [ProtoMember(12)]
        public long FindLine { get; set; }
        [ProtoMember(13)]
        public BigScanCarry Carry { get; set; }
    }

    [ProtoContract]
    public class BigScanResult
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }
        [ProtoMember(2)]
        public long ScannedTo { get; set; }
        [ProtoMember(3)]
        public long Newlines { get; set; }
        /// <summary>
        /// IsPacked writes each list as one length-delimited block of varints instead of one tag
        /// per element, which keeps long lists of offsets compact.
        /// </summary>
        [ProtoMember(4, IsPacked = true)]
        public List<long> Starts { get; set; } = new List<long>();
        [ProtoMember(5, IsPacked = true)]
        public List<long> Ends { get; set; } = new List<long>();
        [ProtoMember(6, IsPacked = true)]
        public List<long> Lines { get; set; } = new List<long>();
        // Continuation: what to send back on the next round.
        [ProtoMember(7)]
        public BigScanCarry Carry { get; set; }
        // Find Line result: whether the requested line was found, and its start if so.
        [ProtoMember(8)]
        public bool LineFound { get; set; }
        /// <summary>
        /// FoundLineStart uses tag 11, while Size and Modified below use tags 9 and 10; declaration
        /// order has no effect on the encoding.
        /// </summary>
        [ProtoMember(11)]
        public long FoundLineStart { get; set; }
        [ProtoMember(9)]
        public long Size { get; set; }
        [ProtoMember(10)]
        public long Modified { get; set; }
    }

    /// <summary>
    /// Directories and Files have no initializer, so a listing received with no entries of either
    /// kind has that list null rather than empty. Readers must check for null.
    /// </summary>
    [ProtoContract]
    public class FolderItems
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }
        [ProtoMember(2)]
        public RemoteDirectoryInfo CurrentDirectory { get; set; }
        [ProtoMember(3)]
        public List<RemoteDirectoryInfo> Directories { get; set; }
        [ProtoMember(4)]
        public List<RemoteFileInfo> Files { get; set; }
    }

    [ProtoContract]
    public class ChangedFolderItem
    {
        [ProtoMember(1)]
        public string ShareId { get; set; }
        [ProtoMember(2)]
        public string Path { get; set; }
        [ProtoMember(3)]
        public string FullPath { get; set; }
        [ProtoMember(4)]
        public string Name { get; set; }
        [ProtoMember(5)]
        public RemoteDirectoryInfo Directory { get; set; }
        [ProtoMember(6)]
        public RemoteFileInfo File { get; set; }
    }

    [ProtoContract]
    public class DeletedFolderItem
    {
        [ProtoMember(1)]
        public string ShareId { get; set; }
        [ProtoMember(2)]
        public string Path { get; set; }
        [ProtoMember(3)]
        public string FullPath { get; set; }
        [ProtoMember(4)]
        public string Name { get; set; }
    }

    [ProtoContract]
    public class RenamedFolderItem
    {
        [ProtoMember(1)]
        public string ShareId { get; set; }
        [ProtoMember(2)]
        public string Path { get; set; }
        [ProtoMember(3)]
        public string FullPath { get; set; }
        [ProtoMember(4)]
        public string Name { get; set; }
        [ProtoMember(5)]
        public string OldFullPath { get; set; }
        [ProtoMember(6)]
        public string OldName { get; set; }
        [ProtoMember(7)]
        public RemoteDirectoryInfo Directory { get; set; }
        [ProtoMember(8)]
        public RemoteFileInfo File { get; set; }
    }

    /// <summary>
    /// Describes one file transfer. The two Local path properties below have no ProtoMember, so
    /// they stay on the side that set them.
    /// </summary>
    [ProtoContract]
    public class FileReceiverInit
    {
        [ProtoMember(1)]
        public String ShareId { get; set; }

        [ProtoMember(2)]
        public String ShareName { get; set; }

        [ProtoMember(3)]
        public UInt32 FileId { get; set; }

        [ProtoMember(4)]
        public string SrcFilePath { get; set; }

        [ProtoMember(5)]
        public string DestFilePath { get; set; }

        [ProtoMember(6)]
        public Int64 Size { get; set; }

        [ProtoMember(7)]
        public FileExcistIntent Intent { get; set; }

        [ProtoMember(8)]
        public bool HasSpeedLimit { get; set; }

        [ProtoMember(9)]
        public Int32 SpeedLimit { get; set; }

        [ProtoMember(10)]
        public bool HasError { get; set; }

        [ProtoMember(11)]
        public string ErrorMessage { get; set; }

        [ProtoMember(12)]
        public bool ReceiverReady { get; set; }

        [ProtoMember(13)]
        public UInt32 ReceiverRoundtripId { get; set; }

        // Local source path; never crosses the wire.
        public string LocalSourcePath { get; set; }
        /// <summary>
        /// Uses the local source path when it is set and otherwise falls back to the transmitted
        /// SrcFilePath. Example: with LocalSourcePath null and SrcFilePath docs/a.txt, it returns
        /// docs/a.txt.
        /// </summary>
        public string SourceToOpen { get { return LocalSourcePath ?? SrcFilePath; } }

        // Local destination path; never crosses the wire.
        public string LocalDestPath { get; set; }
    }

    [ProtoContract]
    public class RemoteObject
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string BasePath { get; set; }

        [ProtoMember(3)]
        public string ObjectName { get; set; }

        [ProtoMember(4)]
        public String ShareId { get; set; }

        [ProtoMember(5)]
        public Boolean IsDirectory { get; set; }
    }

    [ProtoContract]
    public class RemotePath
    {
        [ProtoMember(1)]
        public string ShareId { get; set; }

        [ProtoMember(2)]
        public string Path { get; set; }

        [ProtoMember(3)]
        public int RoundtripReference { get; set; }
    }

    /// <summary>
    /// Both lists default to null, so a request that names only files arrives with DirsToDelete
    /// null.
    /// </summary>
    [ProtoContract]
    public class DeleteObject
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string ShareId { get; set; }

        [ProtoMember(3)]
        public List<String> FilesToDelete { get; set; }

        [ProtoMember(4)]
        public List<String> DirsToDelete { get; set; }
    }

    [ProtoContract]
    public class RenameObject
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string ShareId { get; set; }

        [ProtoMember(3)]
        public string FromName { get; set; }

        [ProtoMember(4)]
        public string ToName { get; set; }
    }

    [ProtoContract]
    public class ShareRootItem
    {
        public ShareRootItem()
        {
        }

        /// <summary>
        /// Copies all ten serialized properties. ShareIconBytes, Image and RootDirectory are copied
        /// by reference, so the copy shares them with the source.
        /// </summary>
        public ShareRootItem(ShareRootItem rootItem)
        {
            this.Id = rootItem.Id;
            this.IsDefault = rootItem.IsDefault;
            this.IsReadOnly = rootItem.IsReadOnly;
            this.RootDirectory = rootItem.RootDirectory;
            this.ShareIconBytes = rootItem.ShareIconBytes;
            this.Name = rootItem.Name;
            this.Type = rootItem.Type;
            this.IsLocal = rootItem.IsLocal;
            this.Image = rootItem.Image;
            this.VolumeLabel = rootItem.VolumeLabel;
        }

        public ShareRootItem(DriveInfo driveInfo)
        {
            // Maps DriveType to ShareType by member name, so ShareType needs a member with the
            // same name as each drive type it meets; otherwise Enum.Parse throws an
            // ArgumentException.
            var type = (ShareType)(System.Enum.Parse(typeof(ShareType), driveInfo.DriveType.ToString()));

            this.Id = driveInfo.Name;
            this.Type = type;
            // Example: drive C:\ with volume label Data gives Id C:\ and Name C:\ - Data.
            this.Name = driveInfo.Name + " - " + driveInfo.VolumeLabel;
            this.VolumeLabel = driveInfo.VolumeLabel;
            // An empty rootPath keeps the root directory's absolute FullName and skips the root
            // labeling, and ShareId stays null. A drive's root directory has no Parent, so the
            // parent chain is empty. IsReadOnly, IsDefault, IsLocal and ShareIconBytes keep their
            // defaults.
            this.RootDirectory = new RemoteDirectoryInfo(driveInfo.RootDirectory, string.Empty, null);
            this.Image = null;
        }

        [ProtoMember(1)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public string VolumeLabel { get; set; }

        [ProtoMember(3)]
        public byte[] ShareIconBytes { get; set; }

        [ProtoMember(4)]
        public ShareType Type { get; set; }

        [ProtoMember(5)]
        public RemoteDirectoryInfo RootDirectory { get; set; }

        [ProtoMember(6)]
        public bool IsReadOnly { get; set; }

        [ProtoMember(7)]
        public bool IsDefault { get; set; }

        [ProtoMember(8)]
        public bool IsLocal { get; set; }

        [ProtoMember(9)]
        public string Id { get; set; }

        [ProtoMember(10)]
        public byte[] Image { get; set; }


    }

    [ProtoContract]
    public class FileRenamedBusinessObject
    {
        [ProtoMember(1)]
        public FolderItem RenameFolderItem { get; set; }

        [ProtoMember(2)]
        public String OldFileName { get; set; }
    }

    [ProtoContract]
    public class FileTransferStatusReply
    {
        [ProtoMember(1)]
        public uint FileId { get; set; }

        [ProtoMember(2)]
        public bool HasError { get; set; }

        [ProtoMember(3)]
        public string ErrorText { get; set; }

        [ProtoMember(4)]
        public long Offset { get; set; }

        [ProtoMember(5)]
        public String CheckSum { get; set; }

        [ProtoMember(6)]
        public bool ResumeOnFinishedFile { get; set; }
    }

    [ProtoContract]
    public class SetSpeedLimitObject
    {
        [ProtoMember(1)]
        public uint FileId { get; set; }

        [ProtoMember(2)]
        public bool HasSpeedLimit { get; set; }

        [ProtoMember(3)]
        public int SpeedLimit { get; set; }
    }

    /// <summary>
    /// Reference is a long, unlike the int RoundtripReference fields on the other messages.
    /// </summary>
    [ProtoContract]
    public class RequestRefusal
    {
        [ProtoMember(1)]
        public long Reference { get; set; }

        [ProtoMember(2)]
        public string Reason { get; set; }
    }

    /// <summary>
    /// Directories and Files start empty and are filled in place during deserialization, so neither
    /// arrives null.
    /// </summary>
    [ProtoContract]
    public class FileDirectoriesToTransfer
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public List<String> Directories { get; set; } = new List<String>();

        [ProtoMember(3)]
        public List<FileToDownload> Files { get; set; } = new List<FileToDownload>();

        // The sender's folder and the receiver's folder for the whole set.
        [ProtoMember(4)]
        public string SenderPath { get; set; }

        [ProtoMember(5)]
        public string ReceiverPath { get; set; }
    }

    [ProtoContract]
    public class FileToDownload
    {
        [ProtoMember(1)]
        public string FileName { get; set; }

        [ProtoMember(2)]
        public long Size { get; set; }
    }

    [ProtoContract]
    public class SubscribeFileSystemEvents
    {
        [ProtoMember(1)]
        public string ShareId { get; set; }

        [ProtoMember(2)]
        public string Path { get; set; }

        [ProtoMember(3)]
        public bool IsOn { get; set; }
    }

    /// <summary>
    /// Pairs a share id with slots for a directory snapshot and a file snapshot;
    /// FileRenamedBusinessObject carries one of these as its renamed item.
    /// </summary>
    [ProtoContract]
    public class FolderItem
    {
        [ProtoMember(1)]
        public String ShareId { get; set; }

        [ProtoMember(2)]
        public RemoteDirectoryInfo Directory { get; set; }

        [ProtoMember(3)]
        public RemoteFileInfo File { get; set; }
    }

    /// <summary>Requester -> owner: open the target's text file for editing.</summary>
    [ProtoContract]
    public class EditFileRequest
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string ShareId { get; set; }

        [ProtoMember(3)]
        public string Path { get; set; }
    }

    /// <summary>
    /// Owner -> requester: the target's content, its version token and
    /// whether the entry is read-only.
    /// </summary>
    [ProtoContract]
    public class EditFileContent
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public byte[] Content { get; set; }

        [ProtoMember(3)]
        public string Version { get; set; }

        [ProtoMember(4)]
        public bool IsReadOnly { get; set; }
    }

    /// <summary>
    /// Requester -> owner: the new whole content, with the version token of
    /// the file it was edited from.
    /// </summary>
    [ProtoContract]
    public class EditFileSave
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string ShareId { get; set; }

        [ProtoMember(3)]
        public string Path { get; set; }

        [ProtoMember(4)]
        public byte[] Content { get; set; }

        [ProtoMember(5)]
        public string ExpectedVersion { get; set; }
    }

    /// <summary>
    /// Owner -> requester answer to an EditFileSave: the new Version after a
    /// clean write, or Conflict when the expected version no longer matches.
    /// </summary>
    [ProtoContract]
    public class EditFileSaved
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string Version { get; set; }

        [ProtoMember(3)]
        public bool Conflict { get; set; }
    }

    /// <summary>Owner -> requester: the file's size, modification time and whether it is read-only.</summary>
    [ProtoContract]
    public class EditFileInfo
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public long Size { get; set; }

        [ProtoMember(3)]
        public long Modified { get; set; }

        [ProtoMember(4)]
        public bool IsReadOnly { get; set; }
    }

    /// <summary>Requester -> owner: read a range of the target's text file.</summary>
    [ProtoContract]
    public class EditFileRangeRequest
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string ShareId { get; set; }

        [ProtoMember(3)]
        public string Path { get; set; }

        [ProtoMember(4)]
        public long Offset { get; set; }

        [ProtoMember(5)]
        public int Length { get; set; }
    }

    /// <summary>
    /// Owner -> requester: a range of the file's content at Offset, with the
    /// file's size and modification time.
    /// </summary>
    [ProtoContract]
    public class EditFileRange
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public long Offset { get; set; }

        [ProtoMember(3)]
        public byte[] Content { get; set; }

        [ProtoMember(4)]
        public long Size { get; set; }

        [ProtoMember(5)]
        public long Modified { get; set; }
    }

    /// <summary>
    /// Requester -> owner: one chunk of the new whole content. Offset = chunk
    /// offset in the new content; TotalLength = the new content's full length;
    /// ExpectedVersion = the version token the edit started from.
    /// </summary>
    [ProtoContract]
    public class EditFileSaveChunk
    {
        [ProtoMember(1)]
        public int RoundtripReference { get; set; }

        [ProtoMember(2)]
        public string ShareId { get; set; }

        [ProtoMember(3)]
        public string Path { get; set; }

        [ProtoMember(4)]
        public long Offset { get; set; }

        [ProtoMember(5)]
        public byte[] Content { get; set; }

        [ProtoMember(6)]
        public long TotalLength { get; set; }

        [ProtoMember(7)]
        public string ExpectedVersion { get; set; }
    }
}
