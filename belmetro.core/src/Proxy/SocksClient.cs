using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using belmetro.core.Common;

namespace belmetro.core.Proxy;

/// Negotiates a tunnel through a SOCKS proxy on an already connected socket:
///
/// * SOCKS5 (RFC 1928) and its user name/password login (RFC 1929), CONNECT only;
/// * SOCKS4 and SOCKS4a (https://www.openssh.com/txt/socks4.protocol).
///
/// The handshake reads an exact number of bytes, and only until the proxy has said where the
/// connection went: TCP is a stream, and the next byte read belongs to the tunnelled traffic.
/// That is why this does not use a buffering `Stream`: the answer is variable length, and a
/// buffer could swallow bytes that belong to the connection that follows.
public static class SocksClient
{
    /// How long the proxy has, for each send and receive of the handshake, before it is given up on.
    public const int NegotiationTimeoutMs = 30_000;

    private const byte NoAuthentication = 0x00;
    private const byte UserPassword = 0x02;
    private const byte NoAcceptableMethod = 0xFF;

    /// <summary>
    /// Validates the target before touching the socket, so a bad host or port fails without sending
    /// anything to the proxy. The host is trimmed only after the blank check, so a host of only
    /// spaces is refused rather than sent as empty.
    /// </summary>
    public static void Connect(Socket proxy, ProxyTypes type, string host, int port, string user, string password)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ProxyException("There is no server to ask the proxy for.");
        }
        if (port < 1 || port > 65_535)
        {
            throw new ProxyException($"{port} is not a TCP port.");
        }
        host = host.Trim(); // typed into a settings box

        // The old timeouts are saved before being replaced, so that the finally block can put them
        // back whether the handshake succeeds, times out or throws.
        int receiveTimeout = proxy.ReceiveTimeout; // The socket's own timeouts are restored
        int sendTimeout = proxy.SendTimeout;       // once the handshake is over.
        // Each Send and Receive of the handshake gets 30 seconds of its own, not 30 seconds for
        // the whole exchange: a proxy that answers one byte at a time can take longer in total.
        proxy.ReceiveTimeout = NegotiationTimeoutMs;
        proxy.SendTimeout = NegotiationTimeoutMs;
        try
        {
            switch (type)
            {
                case ProxyTypes.Socks4:
                    Socks4(proxy, host, port, user, proxyResolves: false);
                    break;
                case ProxyTypes.Socks4a:
                    Socks4(proxy, host, port, user, proxyResolves: true);
                    break;
                case ProxyTypes.Socks5:
                    Socks5(proxy, host, port, user, password);
                    break;
                default:
                    throw new ProxyException("No proxy type was chosen.");
            }
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
        {
            throw new ProxyException("The proxy did not answer in time.");
        }
        finally
        {
            proxy.ReceiveTimeout = receiveTimeout;
            proxy.SendTimeout = sendTimeout;
        }
    }

    /// <summary>The name in the settings, and in a command line.</summary>
    public static string Name(ProxyTypes type) => type switch
    {
        ProxyTypes.Socks4 => "SOCKS4",
        ProxyTypes.Socks4a => "SOCKS4a",
        ProxyTypes.Socks5 => "SOCKS5",
        _ => string.Empty,
    };

    /// <summary>Back from a name. None on anything else - an older or blank settings file.</summary>
    public static ProxyTypes Parse(string? name) => name?.Trim().ToUpperInvariant() switch
    {
        "SOCKS4" => ProxyTypes.Socks4,
        "SOCKS4A" => ProxyTypes.Socks4a,
        "SOCKS5" => ProxyTypes.Socks5,
        _ => ProxyTypes.None,
    };

    // SOCKS4 (https://www.openssh.com/txt/socks4.protocol). CONNECT is the only command used, and
    // 91 is "request rejected or failed", with no distinction between the proxy and the server.
    //
    // SOCKS4a asks the proxy to look the name up instead, by one reserved address (0.0.0.x, x not
    // zero) and the name at the end of the request. There is no negotiating: a SOCKS4 proxy reads
    // 0.0.0.1 as an address and tries to reach it.
    private static void Socks4(Socket proxy, string host, int port, string? user, bool proxyResolves)
    {
        // A null user is sent as an empty id, which is still NUL-terminated. A NUL inside the id
        // would end it early on the proxy's side, so it is refused.
        byte[] userBytes = Encoding.UTF8.GetBytes(user ?? string.Empty);
        if (Array.IndexOf(userBytes, (byte)0) >= 0 || userBytes.Length > 255)
        {
            throw new ProxyException("A SOCKS4 user id cannot hold a NUL character, nor be longer than 255 bytes.");
        }

        byte[]? hostBytes = null;
        IPAddress address;
        if (IPAddress.TryParse(host, out IPAddress? literal))
        {
            if (literal.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ProxyException($"SOCKS4 can only reach IPv4 addresses, not {host}: use SOCKS5.");
            }
            address = literal;
        }
        else if (proxyResolves)
        {
            hostBytes = AsciiHost(host, maxBytes: 255);
            address = new IPAddress(new byte[] { 0, 0, 0, 1 });
        }
        else
        {
            address = ResolveIPv4(host);
        }

        // Capacity example: with a 5-byte user id and a 9-byte name, that is 16 + 5 + 9 = 30. This
        // covers the 8 fixed bytes plus both NULs.
        var request = new List<byte>(16 + userBytes.Length + (hostBytes?.Length ?? 0))
        {
            4,                         // VN
            1,                         // CONNECT
            (byte)(port >> 8), (byte)port,
        };
        request.AddRange(address.GetAddressBytes());
        request.AddRange(userBytes);
        request.Add(0);                // user id, NUL-terminated
        if (hostBytes is not null)
        {
            request.AddRange(hostBytes);
            request.Add(0);            // the name, NUL-terminated (SOCKS4a)
        }
        proxy.Send(request.ToArray());

        // The reply's version byte is 0, though some proxies answer with 4.
        byte[] reply = ReadExactly(proxy, 8);
        if (reply[0] is not (0 or 4))
        {
            throw new ProxyException($"The proxy did not answer as a SOCKS4 proxy (version {reply[0]}).");
        }
        switch (reply[1])
        {
            case 90: return;
            case 91: throw new ProxyException(
                proxyResolves
                    ? "The proxy refused the connection, or could not reach the server (it may not support SOCKS4a: try SOCKS4 or SOCKS5)."
                    : "The proxy refused the connection, or could not reach the server.");
            case 92: throw new ProxyException("The proxy refused the connection: it could not reach an identd on this machine.");
            case 93: throw new ProxyException("The proxy refused the connection: the user id did not match what identd reported.");
            default: throw new ProxyException($"The proxy answered with a SOCKS4 status this client does not know ({reply[1]}).");
        }
    }

    // Resolved here because SOCKS4 has no way to send a name.
    private static IPAddress ResolveIPv4(string host)
    {
        IPAddress[] addresses;
        try
        {
            addresses = Dns.GetHostAddresses(host);
        }
        catch (SocketException e)
        {
            throw new ProxyException($"{host} could not be looked up here ({e.Message}). SOCKS4a or SOCKS5 let the proxy look it up.");
        }
        // The first IPv4 address in resolver order is used. An IPv6-only name fails, because a
        // SOCKS4 request has room for 4 address bytes only.
        foreach (var address in addresses)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return address;
            }
        }
        throw new ProxyException($"{host} has no IPv4 address, which SOCKS4 needs: use SOCKS5.");
    }

    // RFC 1928, CONNECT only: no GSSAPI (0x01), no BIND, no UDP ASSOCIATE. The login method is
    // whatever the proxy picks of these two: none (0x00), and RFC 1929's user name and
    // password (0x02). No selection is 0xFF.
    private static void Socks5(Socket proxy, string host, int port, string? user, string? password)
    {
        // An empty user name counts as no login, so the proxy is never offered method 0x02 with
        // nothing to send.
        bool hasUser = !string.IsNullOrEmpty(user);
        // The greeting is VER, NMETHODS and then the methods themselves: 0x05 0x02 0x00 0x02
        // offers two, "none" and "user/password".
        proxy.Send(hasUser
            ? new byte[] { 0x05, 0x02, NoAuthentication, UserPassword }  // both: no login only if the proxy says so
            : new byte[] { 0x05, 0x01, NoAuthentication });      // none, and only none

        byte[] choice = ReadExactly(proxy, 2);       // VER METHOD
        if (choice[0] != 0x05)
        {
            throw new ProxyException($"The proxy did not answer as a SOCKS5 proxy (version {choice[0]}).");
        }
        switch (choice[1])
        {
            case NoAcceptableMethod:
                throw new ProxyException(hasUser
                    ? "The proxy accepts neither no login nor a user name and password."
                    : "The proxy wants a login: give it a user name and password.");
            case UserPassword:
                // The proxy picked user/password although only "none" was offered. This is refused
                // rather than sending an empty login.
                if (!hasUser)
                {
                    // Only "no login" was offered.
                    throw new ProxyException("The proxy chose a login method this client did not offer (2).");
                }
                Login(proxy, user!, password ?? string.Empty);
                break;
            case NoAuthentication:
                // Nothing to do: connect and read the answer.
                break;
            default:
                throw new ProxyException($"The proxy chose a login method this client did not offer ({choice[1]}).");
        }

        // Connect, by name when it is one: ATYP 0x03 with the length byte and no trailing NUL, all
        // ASCII - the punycode form of an IDN.
        var request = new List<byte> { 0x05, 0x01, 0x00 };  // VER CONNECT RSV
        if (IPAddress.TryParse(host, out IPAddress? literal))
        {
            // Any literal that is not IPv6 is sent as ATYP 0x01, IPv4.
            request.Add(literal.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)0x04 : (byte)0x01);
            request.AddRange(literal.GetAddressBytes());
        }
        else
        {
            byte[] hostBytes = AsciiHost(host, maxBytes: 255);
            request.Add(0x03);
            // The length fits in one byte because AsciiHost caps the name at 255.
            request.Add((byte)hostBytes.Length);
            request.AddRange(hostBytes);
        }
        request.Add((byte)(port >> 8));
        request.Add((byte)port);
        proxy.Send(request.ToArray());

        // VER REP RSV then the bound address, which is not needed for anything here.
        byte[] reply = ReadExactly(proxy, 4);
        if (reply[0] != 0x05)
        {
            throw new ProxyException($"The proxy did not answer as a SOCKS5 proxy (version {reply[0]}).");
        }
        if (reply[1] != 0x00)
        {
            throw new ProxyException($"The proxy could not connect: {ProxyException.Socks5ToString(reply[1])}");
        }
        // The bound address must be read even though it is unused. Otherwise its bytes would
        // arrive as the start of the tunnelled stream.
        int addressBytes = reply[3] switch
        {
            0x01 => 4,                                          // IPv4
            0x04 => 16,                                         // IPv6
            0x03 => ReadExactly(proxy, 1)[0],                   // the name's length
            _ => throw new ProxyException($"The proxy answered with an address type this client does not know ({reply[3]})."),
        };
        ReadExactly(proxy, addressBytes + 2);                   // address and port, discarded
    }

    // RFC 1929. The user name and password are sent as UTF-8, capped at 255 bytes each.
    private static void Login(Socket proxy, string user, string password)
    {
        byte[] userBytes = Encoding.UTF8.GetBytes(user);
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        // Each field is prefixed by a single length byte, so neither can go past 255 bytes.
        if (userBytes.Length > 255 || passwordBytes.Length > 255)
        {
            throw new ProxyException("A SOCKS5 user name and password can be at most 255 bytes each.");
        }
        var request = new byte[3 + userBytes.Length + passwordBytes.Length];
        request[0] = 0x01;                                      // the sub-negotiation's version
        request[1] = (byte)userBytes.Length;
        userBytes.CopyTo(request, 2);
        request[2 + userBytes.Length] = (byte)passwordBytes.Length;
        passwordBytes.CopyTo(request, 3 + userBytes.Length);
        proxy.Send(request);
        // The buffers holding the password are zeroed once sent. The user string and password
        // string themselves are not.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(request);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);

        // STATUS: 0x00 is in.
        if (ReadExactly(proxy, 2)[1] != 0x00)
        {
            throw new ProxyException("The proxy refused the user name and password.");
        }
    }

    // Punycode, ASCII only, no trailing NUL: the form domain names go in. IdnMapping throws on
    // what is not a host name at all.
    private static byte[] AsciiHost(string host, int maxBytes)
    {
        string ascii;
        try { ascii = new IdnMapping().GetAscii(host); }
        catch (ArgumentException) { throw new ProxyException($"{host} is not a host name."); }
        // The length is checked on the punycode form, which can be longer than the typed name.
        if (ascii.Length > maxBytes)
        {
            throw new ProxyException($"The host name {host} is too long to send to a proxy.");
        }
        return Encoding.ASCII.GetBytes(ascii);
    }

    // Exactly `count`, no more: the caller's connection does not begin until the proxy has said
    // where to.
    private static byte[] ReadExactly(Socket proxy, int count)
    {
        var buffer = new byte[count];
        int done = 0;
        while (done < count)
        {
            // Receive may return fewer bytes than asked for, so the loop keeps asking for the
            // remainder. A return of 0 means the proxy closed the connection.
            int read = proxy.Receive(buffer, done, count - done, SocketFlags.None);
            if (read == 0)
            {
                throw new ProxyException("The proxy closed the connection during the handshake.");
            }
            done += read;
        }
        return buffer;
    }
}
