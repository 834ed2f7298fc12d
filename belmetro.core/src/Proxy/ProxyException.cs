namespace belmetro.core.Proxy;

/// <summary>A proxy refused, failed or could not be reached.</summary>
public class ProxyException : Exception
{
    public ProxyException(string message) : base(message)
    {
    }

    /// <summary>The text of a SOCKS5 reply code (RFC 1928, section 6).</summary>
    public static string Socks5ToString(byte reply) => reply switch
    {
        0x00 => "succeeded",
        0x01 => "general SOCKS server failure",
        0x02 => "connection not allowed by ruleset",
        0x03 => "network unreachable",
        0x04 => "host unreachable",
        0x05 => "connection refused",
        0x06 => "TTL expired",
        0x07 => "command not supported",
        0x08 => "address type not supported",
        _ => $"unknown reply {reply}"
    };
}
