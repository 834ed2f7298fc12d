using System.Diagnostics;
using belmetro.core.Utils;

namespace belmetro.server.hosting;

/// <summary>Keeps the data folder whole: what this process writes, the account the server runs as can read and write at the next start.</summary>
internal static class Owner
{
    /// <summary>
    /// Puts the data folder back to the account that belongs to it whenever the command ran as root: a
    /// file written on the command line stays owned by root, and the server then cannot read the account
    /// or the certificate afterwards. Linux and root only; hands what root left in the folder's tree to
    /// the folder's owner.
    /// </summary>
    public static void Fix()
    {
        // Only root can give files to another account, and only Linux has chown and stat here.
        if (!OperatingSystem.IsLinux() || !Environment.IsPrivilegedProcess)
        {
            return;
        }
        string folder = AppPaths.ServerData;
        if (!Directory.Exists(folder))
        {
            return;
        }
        // A system account (uid below 1000) or the service's own account is taken as the rightful
        // owner; a person's account is not, so root's files stay as they are.
        if (FolderOwner(folder) is not (int uid, string owner) || (uid >= 1000 && owner != "belmetro"))
        {
            Console.Error.WriteLine($"warning: {folder} does not belong to the service's account, so the files just written stay root's. Give the folder to the account the service runs as (chown belmetro: {folder}), then run the command again.");
            return;
        }
        try
        {
            // --from=0 changes only what root owns, -P follows no symbolic links, and --reference
            // copies the folder's own owner and group onto its tree.
            using var chown = Process.Start(new ProcessStartInfo("chown", ["-R", "-P", "--from=0", "--reference=" + folder, folder])
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // A chown that hangs holds the command for at most ten seconds; its exit code is not
            // checked.
            chown?.WaitForExit(10000);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"warning: could not hand the data files back to the folder's owner: {ex.Message}");
        }
    }

    /// <summary>The account the folder belongs to, as its number and name, else nothing.</summary>
    private static (int uid, string owner)? FolderOwner(string folder)
    {
        try
        {
            using var stat = Process.Start(new ProcessStartInfo("stat", ["-c", "%u %U", folder])
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            if (stat is null)
            {
                return null;
            }
            // Output is read to the end before waiting, so a full pipe cannot stall stat.
            string answer = stat.StandardOutput.ReadToEnd().Trim();
            stat.WaitForExit(5000);
            string[] parts = answer.Split(' ', 2);
            // Split into two at most, so a name with spaces stays whole; "998 belmetro" gives
            // (998, "belmetro").
            return parts.Length == 2 && int.TryParse(parts[0], out int uid) ? (uid, parts[1]) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
