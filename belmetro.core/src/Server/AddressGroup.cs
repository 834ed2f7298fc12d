using System.Net;
using System.Net.Sockets;

namespace belmetro.core.Server;

/// <summary>
/// The key a peer is pooled and limited under, which is not always its IP.
///
/// An IPv4 host is one address, but an IPv6 host usually owns a whole /64 and can change addresses within it,
/// so IPv6 is grouped by prefix.
/// </summary>
public static class AddressGroup
{
    /// <summary>The pooling/limiting key for the peer at <paramref name="address"/>.</summary>
    public static string Of(IPAddress? address)
    {
        if (address == null)
            return "?";

        // An IPv4 address carried inside IPv6 is treated as plain IPv4, so one host is not counted
        // under two keys.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
            return address.ToString();

        byte[] bytes = address.GetAddressBytes();
        // Zeroes the interface half of the address. Example: 2001:db8:1:2:aa:bb:cc:dd becomes
        // "2001:db8:1:2::/64".
        for (int i = 8; i < 16; i++)
            bytes[i] = 0;
        return new IPAddress(bytes) + "/64";
    }
}
