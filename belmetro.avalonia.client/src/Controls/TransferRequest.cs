namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A selection of files to transfer: the files, the folder they are listed in,
/// and optionally where they go and which share they belong to.
/// </summary>
public sealed class TransferRequest
{
    /// <summary>
    /// Only Files and BasePath are required; TargetFolder, ShareId and ShareName are left null
    /// unless set with an initializer, so readers must handle null for each.
    /// </summary>
    public TransferRequest(IReadOnlyList<FileItem> files, string basePath)
    {
        Files = files;
        BasePath = basePath;
    }

    /// <summary>The files to transfer.</summary>
    public IReadOnlyList<FileItem> Files { get; }

    /// <summary>The folder the files are listed in.</summary>
    public string BasePath { get; }

    /// <summary>The folder the files go to, if one is given.</summary>
    public string? TargetFolder { get; init; }

    /// <summary>The share the files are in (<c>null</c> when they are not in a share).</summary>
    public string? ShareId { get; init; }

    /// <summary>The share's name, for display.</summary>
    public string? ShareName { get; init; }
}
