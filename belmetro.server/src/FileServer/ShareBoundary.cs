using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using belmetro.core.Utils;

namespace belmetro.server.FileServer;

/// <summary>
/// Keeps a client's path inside the shared folder it was given.
///
/// A remote client sends paths relative to the share; without a check, ".."
/// or a rooted name would reach every other folder on the machine. Every path
/// a share serves is placed inside the share here first.
/// </summary>
public static class ShareBoundary
{
    /// <summary>
    /// Where a client's name puts itself inside the share.
    ///
    /// False when the name walks out of it: ".." past the root, a drive, a
    /// stream or a second leading separator, a link on the way down that
    /// points outside the share, or a place holding the server's own data.
    /// </summary>
    public static bool TryResolve([NotNullWhen(true)] string? rootPath, string? clientPath,
        [NotNullWhen(true)] out string? resolved)
    {
        resolved = null;
        if (string.IsNullOrEmpty(rootPath))
            return false;
        string root;
        try
        {
            root = FullRoot(rootPath);
        }
        catch (Exception)
        {
            return false;
        }
        if (root is null)
            return false;
        // a name that can only point somewhere else is refused before the
        // join, which would keep its far side and throw the share away
        if (NamesSomewhereElse(clientPath))
            return false;
        // the wire's separators are turned into the local ones before joining
        clientPath = WirePath.ToLocal(clientPath);
        string full;
        try
        {
            // Separated ensures one separator between root and client name, so "a" cannot join as
            // "C:\sharea".
            full = Path.GetFullPath(root + Separated(clientPath));
        }
        catch
        {
            return false;
        }

        // what comes out of the join must still be the root or beneath it
        full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var comparison = WirePath.Comparison;
        // Compared against root plus a separator, so a root "C:\share" does not accept
        // "C:\share2".
        if (!full.Equals(root, comparison)
            && !full.StartsWith(root + Path.DirectorySeparatorChar, comparison))
            return false;
        if (!LinksStayInside(root, full))
            return false;
        if (ShareRootPolicy.IsFenced(RootDirectory(root), RootDirectory(full)))
            return false;
        // a bare drive ("C:") gets its separator back so it names the drive's root
        resolved = full.Length is 0 || full is [_, ':'] ? full + Path.DirectorySeparatorChar : full;
        return true;
    }

    /// <summary>
    /// Whether every link on the way from <paramref name="root"/> down to
    /// <paramref name="full"/> points back inside the share, and at nothing
    /// holding the server's own data.
    /// </summary>
    private static bool LinksStayInside(string root, string full)
    {
        // The root itself has no link below it to check.
        if (full.Length == root.Length)
            return true;
        try
        {
            var rootReal = RealPath(RootDirectory(root));
            var current = RootDirectory(root);
            // Each step down is checked, since a link partway would carry every later part
            // outside.
            foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                // A part that does not exist yet, as for a file about to be written, has nothing
                // further to follow.
                if (!info.Exists)
                    return true;
                if (info.LinkTarget is null)
                    continue;
                var target = info.ResolveLinkTarget(true)?.FullName;
                // Targets are compared with the root's real location, so a root that is itself a
                // link still accepts links into its own contents.
                if (target is null || !IsUnder(rootReal, target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
                    return false;
                // nor onto the server's own data
                if (ShareRootPolicy.IsFenced(RootDirectory(root), target))
                    return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool IsLink(FileSystemInfo info)
    {
        try
        {
            return info.LinkTarget is not null;
        }
        catch (Exception)
        {
            // one this process cannot even look at is one it cannot walk
            return true;
        }
    }

    /// <summary>The path a directory names once its own links are followed: where its contents come from, so the check can be done against them.</summary>
    private static string RealPath(string path)
    {
        var dir = new DirectoryInfo(path);
        var target = dir.LinkTarget is null ? null : dir.ResolveLinkTarget(true)?.FullName;
        return (target ?? dir.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> itself or something beneath it.</summary>
    private static bool IsUnder(string root, string path)
    {
        var comparison = WirePath.Comparison;
        return path.Equals(root, comparison) || path.StartsWith(root + Path.DirectorySeparatorChar, comparison);
    }

    /// <summary>The compared root as a directory path: an empty root or a bare drive gets its separator back so it names the root.</summary>
    private static string RootDirectory(string root)
        => root.Length is 0 || root is [_, ':'] ? root + Path.DirectorySeparatorChar : root;

    /// <summary>
    /// Whether the client path resolves inside the share, by the same rules as TryResolve.
    /// </summary>
    public static bool IsInside([NotNullWhen(true)] string? rootPath, [NotNullWhen(true)] string? clientPath)
    {
        return TryResolve(rootPath, clientPath, out _);
    }

    /// <summary>
    /// The share-relative form of <paramref name="clientPath"/>, checked the way
    /// <see cref="TryResolve"/> checks it, written with a leading "\" and
    /// "\" for the share's root itself. False where TryResolve refuses.
    /// </summary>
    public static bool TryCanonical([NotNullWhen(true)] string? rootPath, string? clientPath,
        [NotNullWhen(true)] out string? canonical)
    {
        canonical = null;
        if (!TryResolve(rootPath, clientPath, out var resolved))
            return false;
        string root;
        try
        {
            root = FullRoot(rootPath!);
        }
        catch (Exception)
        {
            return false;
        }
        if (root is null)
            return false;
        // Relative to the root; "." means the root itself, sent as "\".
        var relative = Path.GetRelativePath(RootDirectory(root), Path.GetFullPath(resolved));
        canonical = relative == "." ? @"\" : @"\" + WirePath.ToWire(relative).TrimStart('\\');
        return true;
    }

    /// <summary>
    /// As <see cref="TryResolve"/>, but false as well where the name is the
    /// share's own root rather than something inside it.
    /// </summary>
    public static bool TryResolveInside([NotNullWhen(true)] string? rootPath, string? clientPath,
        [NotNullWhen(true)] out string? resolved)
    {
        if (!TryResolve(rootPath, clientPath, out resolved))
            return false;
        string? root;
        try
        {
            root = FullRoot(rootPath);
        }
        catch (Exception)
        {
            root = null;
        }
        var full = Path.GetFullPath(resolved).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Compares with ordinal case on Linux and ignoring case elsewhere, matching the file
        // systems' usual case rules.
        if (root is null || string.Equals(full, root,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            resolved = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The share's root in the form the checks compare against: its full
    /// path without a trailing separator, or null where it is not fully
    /// qualified.
    /// </summary>
    private static string? FullRoot(string rootPath)
    {
        // A separator is added before resolving so "C:" resolves to the drive root, not the
        // drive's current folder.
        var root = rootPath.EndsWith(Path.DirectorySeparatorChar) || rootPath.EndsWith(Path.AltDirectorySeparatorChar)
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;
        return Path.IsPathFullyQualified(root) ? Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : null;
    }

    /// <summary>
    /// Whether the name could only mean someplace other than the share: one
    /// holding ':' (a drive or a stream), or one starting with two separators
    /// (a network or device path).
    /// </summary>
    private static bool NamesSomewhereElse(string? clientPath)
    {
        if (string.IsNullOrEmpty(clientPath))
            return false;
        // Any ':' is refused, since a client name relative to a share has no place for a drive or
        // a stream.
        if (clientPath.Contains(':'))
            return true;
        // a leading separator followed by another names a network or device path
        if (clientPath.Length >= 2 && clientPath[0] is '\\' or '/')
            return clientPath[1] is '\\' or '/';
        return false;
    }

    private static string Separated(string? clientPath)
        => string.IsNullOrEmpty(clientPath) ? Path.DirectorySeparatorChar.ToString()
            : clientPath[0] is '\\' or '/' ? clientPath
            : Path.DirectorySeparatorChar + clientPath;
}
