using System.IO;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// Names that come from a user or a server before they are joined to a folder: only a plain
/// relative name stays inside the folder it is joined to.
/// </summary>
public static class LocalPathGuard
{
    /// <summary>
    /// True for a relative path of ordinary parts ("a.txt", "docs/a.txt"); false for an empty or
    /// rooted one ("/etc", "\x", "C:x"), a "." or ".." part, an empty part or a NUL.
    /// </summary>
    public static bool IsPlainRelative(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\0') || Path.IsPathRooted(name)
            || name[0] is '\\' or '/' || (name.Length > 1 && name[1] == ':'))
        {
            return false;
        }

        return name.Split('\\', '/').All(part => part is not ("" or "." or ".."));
    }
}
