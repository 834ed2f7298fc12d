namespace belmetro.client.Rdp;

/// <summary>A failure while talking RDP to the server behind the link</summary>
public sealed class RdpException : IOException
{
    /// <summary>
    /// Deriving from IOException lets callers that already handle broken connections catch protocol
    /// failures too.
    /// </summary>
    public RdpException(string message) : base(message) { }

    public RdpException(string message, Exception inner) : base(message, inner) { }
}
