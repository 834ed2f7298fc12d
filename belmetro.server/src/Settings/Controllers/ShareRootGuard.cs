using belmetro.server.FileServer;
using belmetro.server.Settings.Models;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.Settings.Controllers;

/// <summary>
/// Validates share root folder paths before they are saved.
/// </summary>
internal static class ShareRootGuard
{
    /// <summary>
    /// Throws if the share's path is set, the share is not private and the share root
    /// policy refuses the path; does nothing otherwise.
    /// </summary>
    public static void Check(FileShare share)
    {
        // Empty or whitespace paths and private shares skip the policy entirely.
        if (string.IsNullOrWhiteSpace(share.Path) || share.IsPrivateShare)
        {
            return;
        }

        // A non-null result is the policy's reason for refusing the path; null means the path is
        // accepted.
        string? refusal = ShareRootPolicy.Refusal(share.Path);
        if (refusal != null)
        {
            throw new InvalidOperationException(
                $"'{share.Path}' cannot be a share's folder: {refusal}.");
        }
    }
}
