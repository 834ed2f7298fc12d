using System;
using System.IO;
using belmetro.core.Utils;

namespace belmetro.server.FileServer;

/// <summary>
/// What a share may rest on, and what it must never cover.
///
/// A share's root must be a full local path, not a network, device or
/// stream path, and must not lie inside the server's own data folder (its
/// UserShares folder excepted). Folders holding the server's data are kept
/// out of any share that does not itself sit in them.
/// </summary>
public static class ShareRootPolicy
{
    /// <summary>
    /// Null until first read; the getter fills it.
    /// </summary>
    private static string? _dataFolder;

    /// <summary>
    /// Why <paramref name="root"/> is not one a share may take, or null where
    /// it is.
    /// </summary>
    public static string? Refusal(string root)
        => Refusal(root, DataFolder);

    /// <summary>
    /// The server's own data folder, read on first use rather than frozen at
    /// startup. Assignable so a test can hand the rule a folder of its own.
    /// </summary>
    public static string DataFolder
    {
        get => _dataFolder ??= AppPaths.ServerData;
        set => _dataFolder = value;
    }

    /// <summary>
    /// Whether <paramref name="path"/> lies in the server's data folder while
    /// <paramref name="root"/> does not. A path whose full form cannot be
    /// worked out counts as fenced.
    /// </summary>
    public static bool IsFenced(string? root, string path)
    {
        try
        {
            // The root is exempt only when it lies in the data folder itself, so a share placed
            // there may still see its own folders.
            var dataFolder = Normal(DataFolder);
            return IsSameOrInside(Normal(path), dataFolder)
                && (string.IsNullOrEmpty(root) || !IsSameOrInside(Normal(root), dataFolder));
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Whether the server's own data folder is <paramref name="path"/> itself
    /// or lies beneath it.
    /// </summary>
    public static bool HoldsServerData(string path)
    {
        try
        {
            // Arguments run the other way round to IsFenced: true when a folder would contain the
            // data folder.
            return IsSameOrInside(Normal(DataFolder), Normal(path));
        }
        catch (Exception)
        {
            // one whose full path cannot be worked out is one to refuse
            return true;
        }
    }

    /// <inheritdoc cref="Refusal(string)"/>
    /// <param name="dataFolder">The data folder to keep the root off.</param>
    public static string? Refusal(string root, string dataFolder)
    {
        if (string.IsNullOrWhiteSpace(root))
            return "it has no folder";
        var cut = root.Trim();
        if (OperatingSystem.IsWindows())
        {
            // a UNC or device root (\\server\share) is not on a local disk
            if (cut.Length >= 2 && cut[0] is '\\' or '/' && cut[1] is '\\' or '/')
                return "it is a network or device path; a share must be on a local disk";
            // a ':' past the drive letter names a stream or device
            if (cut.Length > 2 && cut.IndexOf(':', 2) >= 0)
                return "it names a stream or device";
        }
        if (!Path.IsPathFullyQualified(cut))
            return "it is not a full path";

        string normalRoot, normalData;
        try
        {
            normalRoot = Normal(cut);
            normalData = Normal(dataFolder);
        }
        catch (Exception)
        {
            return "it is not a valid path";
        }

        // A root at or below the data folder is refused, except one inside its UserShares folder.
        return IsSameOrInside(normalRoot, normalData)
            && !IsSameOrInside(normalRoot, Normal(Path.Combine(normalData, "UserShares")))
            ? "it is inside the server's data folder"
            : null;
    }

    /// <summary>
    /// Full paths, with the trailing separator dropped, so one name of the
    /// folder is matchable against another.
    /// </summary>
    private static string Normal(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Whether <paramref name="path"/> is <paramref name="folder"/> itself or
    /// something beneath it, compared at a separator boundary.
    /// </summary>
    private static bool IsSameOrInside(string path, string folder)
    {
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // A trailing separator is added only when the folder lacks one, so a drive root such as
        // "C:\" is not made "C:\\".
        return path.Equals(folder, comparison)
            || path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar,
                comparison);
    }
}
