using Avalonia.Media;
using belmetro.server.FileServer;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.avalonia.admintool.ServerManager;

public sealed class ShareRow
{
    // Checks the folder against this machine's drives. Only the local settings grid does
    // that: in remote admin mode the folder lives on the server's machine, so checking
    // it here would refuse shares the server can perfectly well serve.
    public ShareRow(FileShare share, bool checkLocally = false)
    {
        Share = share;
        // A personal share or an empty folder is never checked, so it never shows as not served. A
        // null result means the folder is served.
        NotServed = checkLocally && !share.IsPrivateShare && !string.IsNullOrWhiteSpace(share.Path)
            ? ShareRootPolicy.Refusal(share.Path)
            : null;
    }

    public string? NotServed { get; }

    public string? Tooltip => NotServed is null ? null : $"Not served: {NotServed}. Choose another folder.";

    /// <summary>
    /// Grey matches the neutral text of the other columns. A new brush is built on every read.
    /// </summary>
    public IBrush? TypeBrush => NotServed is null ? new SolidColorBrush(Color.FromRgb(144, 144, 144), 1d) : Brushes.Red;

    public FileShare Share { get; }

    public int DisplayOrder => Share.DisplayOrder;

    public string Name => Share.Name;

    public string? Path => Share.Path;

    public string ShareType
    {
        get
        {
            // Spelled out in full, with an explicit marker for the default share and for
            // a folder that is not served.
            var kind = Share.IsReadOnly ? "read only" : "read/write";

            if (Share.IsPrivateShare)
            {
                // The markers are prefixed in this order, so a personal default share reads
                // "default, personal, read only".
                kind = "personal, " + kind;
            }

            if (Share.IsDefault)
            {
                kind = "default, " + kind;
            }

            if (NotServed is not null)
            {
                // The refusal goes first, so it stays readable when the type column trims the text
                // with an ellipsis.
                kind = "NOT SERVED: " + NotServed + " - " + kind;
            }

            return kind;
        }
    }
}
