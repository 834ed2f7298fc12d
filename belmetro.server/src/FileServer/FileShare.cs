namespace belmetro.server.FileServer;

/// <summary>
/// A share as the client sends it; the server sets Id when the shares are stored.
/// </summary>
public class FileShare
{
    /// <summary>Identifier assigned by the server when shares are received</summary>
    public string Id { get; set; }

    /// <summary>Whether the share is default or not</summary>
    public bool IsDefault { get; set; }

    /// <summary>Whether the share is read only or not</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>The description of the share</summary>
    public string Description { get; set; }

    /// <summary>The name of the share</summary>
    public string Name { get; set; }

    /// <summary>The root path of the share</summary>
    public string RootPath { get; set; }

    /// <summary>The icon of the share</summary>
    public byte[] Image { get; set; }
}
