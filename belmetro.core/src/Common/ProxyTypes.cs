/*
 * Lists proxy kinds, with None for a direct connection.
 */
namespace belmetro.core.Common;

public enum ProxyTypes
{
    None,
    Socks4,
    Socks5,
    Socks4a
}
