using belmetro.client.Rdp.Wire;

namespace belmetro.client.Rdp.Session;

/// <summary>The client's information PDU (MS-RDPBCGR 2.2.1.11.1): who the
/// session is for, by whom, and from where.</summary>
internal static class ClientInfo
{
    // flags (MS-RDPBCGR 2.2.1.11.1.1)
    private const uint InfoMouse = 0x0000_0001;
    private const uint InfoDisableCtrlAltDel = 0x0000_0002;
    private const uint InfoAutoLogon = 0x0000_0008;
    private const uint InfoUnicode = 0x0000_0010;
    private const uint InfoMaximizeShell = 0x0000_0020;
    private const uint InfoLogonNotify = 0x0000_0040;
    private const uint InfoEnableWindowsKey = 0x0000_0100;
    private const uint InfoLogonErrors = 0x00010000;
    private const uint InfoMouseHasWheel = 0x00020000;
    private const uint InfoNoAudioPlayback = 0x00080000;
    private const uint PerfEnableFontSmoothing = 0x00000080;
    private const uint PerfEnableDesktopComposition = 0x00000100;

    public const ushort ControlRequest = 0x0001;
    public const ushort ControlGranted = 0x0002;
    public const ushort ControlDetach = 0x0003;
    public const ushort ControlCooperate = 0x0004;

    public static byte[] Build(RdpCredentials credentials, bool includePassword, string clientAddress, bool audio = false)
    {
        uint flags = InfoMouse | InfoDisableCtrlAltDel | InfoUnicode
            | InfoMaximizeShell | InfoLogonNotify | InfoEnableWindowsKey | InfoLogonErrors
            | InfoMouseHasWheel;
        if (!audio)
        {
            flags |= InfoNoAudioPlayback;
        }

        // MS-RDPBCGR 2.2.1.11.1.1.1: the address field holds at most 40
        // characters, its terminator included.
        if (clientAddress.Length > 39)
        {
            clientAddress = clientAddress[..39];
        }

        // The password is left empty unless asked for, and auto logon is claimed only when one is
        // actually sent.
        string password = includePassword ? credentials.Password : string.Empty;
        if (password.Length > 0)
        {
            flags |= InfoAutoLogon;
        }
        var domainBytes = ToUtf16(credentials.Domain, 255);
        var userBytes = ToUtf16(credentials.User, 255);
        var passwordBytes = ToUtf16(password, 255);

        var body = new PduWriter(1024);
        SecurityHeader.Write(body, SecurityHeader.InfoPkt);
        body.U32(0); // CodePage
        body.U32(flags);
        // The lengths are byte counts without the terminator, whose two zero bytes are written
        // after each string.
        body.U16(domainBytes.Length).U16(userBytes.Length).U16(passwordBytes.Length);
        body.U16(0).U16(0); // alternate shell, working directory
        body.Bytes(domainBytes).U16(0);
        body.Bytes(userBytes).U16(0);
        body.Bytes(passwordBytes).U16(0);
        body.U16(0).U16(0); // shell, working directory

        var address = System.Text.Encoding.Unicode.GetBytes(clientAddress + "\0");
        var directory = System.Text.Encoding.Unicode.GetBytes("C:\\Windows\\System32\\mstscax.dll\0");
        // clientAddressFamily: AF_INET, or AF_INET6 (23) for an IPv6 address
        body.U16(clientAddress.Contains(':', StringComparison.Ordinal) ? (ushort)23 : (ushort)2);
        body.U16(address.Length).Bytes(address);
        body.U16(directory.Length).Bytes(directory);

        TimeZone(body);
        body.U32(0); // clientSessionId
        // performanceFlags: font smoothing and desktop composition.
        body.U32(PerfEnableFontSmoothing | PerfEnableDesktopComposition);
        body.U16(0); // cbAutoReconnectCookie: none
        return body.ToArray();
    }

    private static byte[] ToUtf16(string text, int maxChars)
        => System.Text.Encoding.Unicode.GetBytes(text.Length <= maxChars ? text : text[..maxChars]);

    /// <summary>TS_EXTENDED_INFO_PACKET clientTimeZone (MS-RDPBCGR 2.2.1.11.1.1.1):
    /// the zone's names and its base bias in minutes (local time + bias = UTC).</summary>
    private static void TimeZone(PduWriter writer)
    {
        var zone = TimeZoneInfo.Local;
        // Negated because the field wants minutes to add to local time to get UTC: UTC+2 gives
        // -120.
        int bias = -(int)zone.BaseUtcOffset.TotalMinutes;
        var daylight = zone.SupportsDaylightSavingTime;

        writer.I32(bias);
        // Each name fills a fixed 64-byte field.
        writer.Utf16Fixed(zone.StandardName, 64);
        writer.Zeros(16);
        writer.I32(0);
        writer.Utf16Fixed(zone.DaylightName, 64);
        writer.Zeros(16);
        // The daylight bias is the extra offset during summer time, taken as one hour whenever the
        // zone has one.
        writer.I32(daylight ? -60 : 0);
    }

    /// <summary>The Synchronize control PDU: "targetUser" is whichever channel
    /// the client believes the server's lives on.</summary>
    public static byte[] Synchronize(ushort serverChannel)
        => new PduWriter(4).U16(1).U16(serverChannel).ToArray();

    public static byte[] Control(ushort action)
        => new PduWriter(8).U16(action).U16(0).U32(0).ToArray();

    /// <summary>The font list PDU of the connection finalization
    /// (MS-RDPBCGR 2.2.1.18).</summary>
    public static byte[] FontList()
        => new PduWriter(8).U16(0).U16(0).U16(3).U16(50).ToArray();
}
