namespace belmetro.client.Transfers;

/// <summary>UPLOAD sends the local file; DOWNLOAD fetches the remote one</summary>
public enum TransferDirection
{
    /// <summary>
    /// The direction decides which side's file is read and which is written.
    /// </summary>
    Upload,
    Download,
}
