/*
 * Turns a Set Error Info code from the server into one readable sentence, through a single
 * stateless switch expression; any code it does not name keeps its number in the text.
 */
namespace belmetro.client.Rdp.Session;

/// <summary>Set Error Info (MS-RDPBCGR 2.2.5.1.1): why the SERVER ends the
/// session.  The numbers are the details the protocol defines, and only the
/// ones a person might meet are named: the rest are reported by number, which
/// beats an invented guess as to what they mean.</summary>
internal static class ErrorInfo
{
    /// <summary>
    /// Arms are tried top to bottom, so exact codes win over the range below them: 0x10D4 gives the
    /// capabilities message, while 0x10D0, named by no arm, falls into the 0x10C9–0x1195 range and
    /// reads "protocol error 0x10D0". Moving that range above the exact protocol codes would make
    /// them unreachable, which the compiler rejects. A code outside every arm, such as 0x0008 or
    /// 0x2000, takes the last arm. X4 pads to at least four hex digits, so 0x7 shows as 0007 and
    /// 0x12345 as 12345.
    /// </summary>
    public static string Explain(uint code) => code switch
    {
        0x0000_0001 => "The session was ended from the server (by an administrator, or another session)",
        0x0000_0002 => "The session was logged off from the server (by an administrator, or another session)",
        0x0000_0003 => "The session was idle for longer than the server allows",
        0x0000_0004 => "The session reached the longest time the server allows",
        0x0000_0005 => "Another connection took over this session: the same user connected from somewhere else",
        0x0000_0006 => "The server ran out of memory",
        0x0000_0007 => "The server refused the connection",
        0x0000_0009 => "The account is not allowed to log in remotely: it is not in the Remote Desktop Users group on the server",
        0x0000_000A => "The server wants the credentials typed afresh: saved ones are not accepted",
        0x0000_000B => "The session was disconnected by the user, on the server",
        0x0000_000C => "The user logged off",
        0x0000_000F => "The server's display driver was not ready in time",
        0x0000_0010 => "The server's desktop window manager stopped",
        0x0000_0011 => "The server's display driver would not start",
        0x0000_0012 => "The server's display driver did not start properly",
        0x0000_0017 => "The server's logon process stopped",
        0x0000_0018 => "The server's session process stopped",
        0x0000_0019 => "The server is shutting down",
        0x0000_001A => "The server is restarting",

        // The license exchange (extended disconnect reasons)
        0x0000_0100 => "The server could not license this client (an internal licensing error)",
        0x0000_0101 => "The server could not find a license server",
        0x0000_0102 => "The server has no Remote Desktop license for this client",
        0x0000_0103 => "The server did not accept this client's license request",
        0x0000_0104 => "The license this client holds is for another computer",
        0x0000_0105 => "The server did not accept the license this client holds",
        0x0000_0106 => "The license exchange could not be finished",
        0x0000_0107 => "The license exchange was ended by the client",
        0x0000_0108 => "The license exchange failed: the server could not read this client's encrypted reply",
        0x0000_0109 => "The server could not upgrade this client's license",
        0x0000_010A => "The server is not licensed to take remote connections",
        0x0000_0400 => "The connection broker could not find the session's host",
        0x0000_0402 => "The connection broker is still starting the session's host",
        0x0000_0404 => "The connection broker is sending the connection elsewhere",
        0x0000_0405 or 0x0000_0406 or 0x0000_0411 => "The session's virtual machine is starting: try again in a minute",
        0x0000_0407 => "The session's virtual machine has no DNS name",
        0x0000_0408 => "The connection broker has no free host in the pool",
        0x0000_0409 => "The connection broker cancelled the connection",
        0x0000_0410 => "The connection broker's settings are not valid",
        0x0000_0412 => "The session's virtual machine could not be monitored",

        // Capability and protocol errors
        0x0000_10D4 or 0x0000_10D5 or 0x0000_10E5 or 0x0000_10E7
            or 0x0000_10E8 or 0x0000_10EA or 0x0000_10F4 => $"The server did not accept this client's capabilities (error 0x{code:X4})",
        0x0000_112D => "The server does not support the graphics mode this client asked for",
        0x0000_112E or 0x0000_112F => "The server's graphics subsystem failed",
        0x0000_1134 => "The desktop asked for is larger than the server allows",
        >= 0x0000_10C9 and <= 0x0000_1195
            => $"The server found an error in what this client sent (protocol error 0x{code:X4})",

        _ => $"The server ended the session (error 0x{code:X4})",
    };
}
