using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using belmetro.client.Rdp.Audio;
using belmetro.client.Rdp.Channels;
using belmetro.client.Rdp.Codecs;
using belmetro.client.Rdp.Security;
using belmetro.client.Rdp.Session;
using belmetro.client.Rdp.Wire;
using belmetro.client.RemoteDesktop;

namespace belmetro.client.Rdp;

/// <summary>
/// An RDP session over a stream that is already open: screen, pointer, keyboard, the clipboard, and played sound.
///
/// The client never opens a connection of its own. It negotiates TLS on the stream it is given, authenticates with CredSSP when the
/// server asks for it, activates the session, and then draws the screen from fast-path and slow-path updates.
/// </summary>
public sealed class RdpClient : IRemoteDesktop, IDisposable, IDesktopStats
{
    /// <summary>
    /// The longest side of a screen this client accepts.
    /// </summary>
    public const int MaxSide = 8192;

    #region Constants

    /// <summary>
    /// How many bytes may wait to be sent before the session is ended.
    /// </summary>
    private const long MaxQueuedBytes = 64 * 1024 * 1024;
    private const int MaxNameShown = 200;
    /// <summary>
    /// TLS, CredSSP, and CredSSP with early user authorization
    /// </summary>
    private const uint RequestedProtocols = X224.ProtocolSsl | X224.ProtocolHybrid | X224.ProtocolHybridEx;
    private const string RedirectRefusal = "The server redirected the connection to another host (a connection broker), which this client does not follow: connect to that host directly";
    private const int ChannelChunk = Capabilities.ChannelChunkLength;
    private const uint ChannelFlagFirst = 1u;
    private const uint ChannelFlagLast = 2u;
    private const int BatchSize = 16384;

    #endregion

    #region Fields

    private static readonly byte[] MoveMarker = new byte[0];
    /// <summary>The local button bit and the fast-path flag for it: left, middle, right.</summary>
    private static readonly (int Bit, int Flag)[] PointerButtons = { (1, FastPath.PointerLeft), (2, FastPath.PointerMiddle), (4, FastPath.PointerRight) };
    private static readonly bool Tracing = Environment.GetEnvironmentVariable("BELMETRO_RDP_TRACE") == "1";

    private readonly Stream transport;
    private readonly RdpCredentials credentials;
    private readonly uint keyboardLayout;
    private SslStream? tls;
    private NegotiateAuthenticator? authenticator;
    private FrameReader? reader;
    private long queuedBytes;
    private string? errorInfo;
    private ushort userChannel;
    private ushort clipboardChannel;
    private bool headerOnShare;
    private bool licensingDone;
    private Licensing? licensing;
    private bool reactivate;
    private uint shareId;
    private int buttons;
    private int ended;
    private int clipInLength;
    private bool clipDiscarding;
    private string? localClipboard;
    private byte[]? localClipboardResponse;
    private bool clipboardReady;
    private bool clipboardRequested;
    private IReadOnlyList<MonitorDef>? monitors;
    private bool audioWanted;
    private ushort audioChannel;
    private IAudioSink? audio;
    private int audioInLength;
    private bool audioDiscarding;
    private FastPath.UpdateHandler? onUpdate;
    private long frames; private double decodeMs;
    private Action<DecodedRect>? blit;
    private long move; private int movePending;

    private readonly Channel<byte[]> outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource stop = new();
    private readonly FastPath.Reassembler reassembly = new();
    private readonly PointerCache pointers = new(Capabilities.PointerCacheSize);
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private string serverName = string.Empty;
    private ushort ioChannel = Mcs.DefaultIoChannel;
    private byte[] pixels = Array.Empty<byte>();
    private byte[] clipIn = Array.Empty<byte>();
    private readonly object clipboardLock = new();
    private readonly object channelSendLock = new();
    private readonly Rdpsnd rdpsnd = new();
    private readonly object audioLock = new();
    private byte[] audioIn = Array.Empty<byte>();
    private long moveSent = -1;

    #endregion

    #region Properties

    public int Width { get; private set; }
    public int Height { get; private set; }

    #region IDesktopStats
    public long Frames => Interlocked.Read(in this.frames); // frames decoded
    public string Codec => "RDP bitmaps"; // the picture's form
    public double DecodeMs => this.decodeMs;  // time spent decoding a picture
    public double? PictureDelayMs => null;
    public double? SoundDelayMs => null;
    #endregion

    /// <summary>
    /// An RDP server sends no name of its own.
    /// </summary>
    public string Name => string.Empty;
    public long BytesReceived => this.reader?.Total ?? 0;

    /// <summary>
    /// The screen, BGRA. It is only read while holding <see cref="FrameLock"/>, and a resize replaces it rather than growing it.
    /// </summary>
    public byte[] Pixels => this.pixels;

    public object FrameLock { get; } = new object();

    #endregion

    #region Events

    public event Action<int, int, int, int>? Updated;
    public event Action? Resized;
    public event Action<RemoteCursor?>? CursorChanged;
    public event Action<string?>? Ended;
    public event Action<string>? ClipboardReceived;

    #endregion

    #region Lifetime

    private RdpClient(Stream transport, RdpCredentials credentials, uint keyboardLayout)
    {
        this.transport = transport;
        this.credentials = credentials;
        this.keyboardLayout = keyboardLayout;
    }

    /// <summary>
    /// Connects over an already-open stream and brings the session up to the point where the screen is drawing: negotiation, TLS,
    /// CredSSP when the server asks for it, the MCS and GCC exchange, and the licensing and activation that follow.
    /// </summary>
    public static async Task<RdpClient> ConnectAsync(Stream transport, RdpCredentials credentials, string trustKey, Func<CertificatePrompt, Task<bool>> confirmCertificate, CertificateTrust? trust = null, uint keyboardLayout = 0x0409, IReadOnlyList<MonitorDef>? monitors = null, bool audio = true, CancellationToken cancellationToken = default, string? serverName = null)
    {
        var client = new RdpClient(transport, credentials, keyboardLayout) { monitors = monitors, audioWanted = audio, serverName = string.IsNullOrWhiteSpace(serverName) ? trustKey : serverName };
        try { await client.ConnectSequenceAsync(trustKey, confirmCertificate, trust ?? new CertificateTrust(null), cancellationToken).ConfigureAwait(false); }
        catch (Exception e)
        {
            // Disposing ends the session and closes the transport before the error is passed to
            // the caller.
            client.Dispose();
            if (e is RdpException or OperationCanceledException)
            {
                // Cancellations, including a certificate the user refused, are passed on
                // unchanged.
                throw;
            }

            var message = e switch
            {
                AuthenticationException => "The TLS handshake with the server failed: " + e.Message + " (this client needs TLS 1.2, and a server that offers TLS)",
                EndOfStreamException => client.errorInfo ?? "The server closed the connection while connecting",
                IOException => client.errorInfo ?? e.Message,
                _ => "The connection failed: " + e.Message,
            };
            throw new RdpException(message, e);
        }
        return client;
    }

    /// <summary>A client that reads recorded server frames from a stream, with licensing treated as done, so a session can be replayed without a server.</summary>
    internal static RdpClient ForReplay(Stream frames, int width, int height)
    {
        // For replay there is no TLS, so reads and writes go to the recorded stream directly.
        var client = new RdpClient(frames, new RdpCredentials("replay", string.Empty, null), 0x0409)
        {
            reader = new FrameReader(frames),
            licensingDone = true,
        };
        client.Resize(width, height);
        return client;
    }

    public void Dispose()
    {
        End(null);
        lock (this.audioLock) { this.audio?.Dispose(); this.audio = null; }
        this.authenticator?.Dispose();
        this.tls?.Dispose();
        this.transport.Dispose();
        this.stop.Dispose();
    }

    #endregion

    #region Connection sequence

    private async Task ConnectSequenceAsync(string trustKey, Func<CertificatePrompt, Task<bool>> confirmCertificate, CertificateTrust trust, CancellationToken cancellationToken)
    {
        var (selected, nla) = await NegotiateAsync(trust, trustKey, cancellationToken).ConfigureAwait(false);

        // ---- TLS ----
        var targetHost = HostNameFor(this.serverName);
        var (tls, rawCertificate) = await StartTlsAsync(targetHost, cancellationToken).ConfigureAwait(false);
        // The certificate is disposed when this method ends. The fingerprint and public key are
        // taken from it before that.
        using var certificate = new X509Certificate2(rawCertificate);

        var accepted = await ConfirmTrustAsync(certificate, trust, trustKey, confirmCertificate, nla).ConfigureAwait(false);

        if (nla)
        {
            // Only selected protocol 8 (HYBRID_EX) is followed by the 4-byte early user
            // authorization result.
            await AuthenticateNlaAsync(tls, certificate, targetHost, selected == X224.ProtocolHybridEx, cancellationToken).ConfigureAwait(false);

            // The identity is remembered only once NLA has succeeded with it
            if (accepted is not null)
            {
                trust.Remember(trustKey, accepted, true);
            }
            else
            {
                trust.RememberNla(trustKey); // already known; NLA has now succeeded with it
            }
        }
        else if (accepted is not null)
        {
            trust.Remember(trustKey, accepted, false);
        }

        // From here on, frames are read through TLS.
        this.reader = new FrameReader(tls); // every byte from here travelled inside TLS
        await ActivateAsync(selected, nla, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The X.224 connection request and confirm: which security protocol the server chose out of those this client offered.
    /// </summary>
    private async Task<(uint Selected, bool Nla)> NegotiateAsync(CertificateTrust trust, string trustKey, CancellationToken cancellationToken)
    {
        await this.transport.WriteAsync(X224.ConnectionRequest(this.credentials.User, RequestedProtocols), cancellationToken).ConfigureAwait(false);
        await this.transport.FlushAsync(cancellationToken).ConfigureAwait(false);

        var negotiation = new FrameReader(this.transport);
        var frame = await negotiation.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Anything past the confirm would have been read outside TLS
        if (!negotiation.IsEmpty) { throw new RdpException("The server sent data before TLS started"); }

        var selected = X224.ConnectionConfirm(frame.Body.Span);
        if (selected != X224.ProtocolSsl && selected != X224.ProtocolHybrid && selected != X224.ProtocolHybridEx) // TLS, CredSSP, CredSSP with early user authorization
        {
            throw new RdpException(selected == X224.ProtocolRdp
                ? "The server only speaks the old standard RDP security, without TLS. Turn on TLS or NLA on the server."
                : $"The server chose a security protocol this client did not offer ({selected})");
        }
        var nla = selected is X224.ProtocolHybrid or X224.ProtocolHybridEx;
        Trace($"selected protocol {selected}, nla={nla}");

        // An identity remembered from a server that used NLA is not given up because this one does not
        if (!nla && trust.UsedNla(trustKey))
        {
            throw new RdpException("This server used Network Level Authentication before, and now does not. That can mean someone between here and the server is answering for it, so the password was not sent. If NLA was turned off on purpose, forget this server's remembered identity and connect again.");
        }

        return (selected, nla);
    }

    private async Task<(SslStream Tls, X509Certificate RawCertificate)> StartTlsAsync(string targetHost, CancellationToken cancellationToken)
    {
        X509Certificate? serverCertificate = null;
        SslStream tls;
        this.tls = tls = new SslStream(this.transport, leaveInnerStreamOpen: false);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            EnabledSslProtocols = SslProtocols.Tls12,
            // The certificate is not judged here: RDP servers usually present self-signed certificates, so it is checked after the handshake against the remembered fingerprint, and the user is asked about one not seen before.
            RemoteCertificateValidationCallback = (_, cert, _, _) =>
            {
                serverCertificate = cert;
                return true;
            },
        }, cancellationToken).ConfigureAwait(false);
        // The handshake may have finished without the callback capturing a certificate, so the
        // stream's own remote certificate is used instead.
        serverCertificate ??= tls.RemoteCertificate;
        return serverCertificate is null ? throw new RdpException("The server did not present a certificate") : (tls, serverCertificate);
    }

    #endregion

    #region Security: the server's certificate, and NLA (CredSSP)

    /// <summary>
    /// The certificate fingerprint to remember once the server has authenticated, or null if it is already remembered.
    /// </summary>
    private static async Task<string?> ConfirmTrustAsync(X509Certificate2 certificate, CertificateTrust trust, string trustKey, Func<CertificatePrompt, Task<bool>> confirmCertificate, bool nla)
    {
        var fingerprint = CertificateTrust.Fingerprint(certificate);
        var (state, previous) = trust.Check(trustKey, fingerprint);
        if (state == TrustState.Known)
        {
            return null;
        }

        if (!await confirmCertificate(new CertificatePrompt(trustKey, fingerprint, state, previous, Printable(certificate.Subject), Printable(certificate.Issuer), certificate.NotAfter, nla)).ConfigureAwait(false))
        {
            throw new OperationCanceledException("The server's certificate was not accepted");
        }

        return fingerprint;
    }

    /// <summary>
    /// A certificate name as it may be shown: control, separator and format characters become spaces, and a long one is cut short.
    /// </summary>
    internal static string Printable(string name)
    {
        var shown = new StringBuilder(Math.Min(name.Length, MaxNameShown + 1));
        foreach (var c in name)
        {
            if (shown.Length > MaxNameShown)
            {
                break;
            }

            var hidden = char.IsControl(c) || char.GetUnicodeCategory(c) is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format;
            shown.Append(hidden ? ' ' : c);
        }

        // A name is cut once it passes MaxNameShown characters. It shows the first 200 followed by
        // "...".
        return shown.Length <= MaxNameShown ? shown.ToString() : shown.ToString(0, MaxNameShown) + "...";
    }

    private async Task AuthenticateNlaAsync(SslStream tls, X509Certificate2 certificate, string targetHost, bool hybridEx, CancellationToken cancellationToken)
    {
        var publicKey = certificate.PublicKey.EncodedKeyValue.RawData;
        var spn = "TERMSRV/" + targetHost;
        // Plain NTLM tokens rather than SPNEGO: Windows takes either, FreeRDP 2 servers only these
        this.authenticator = new NegotiateAuthenticator(this.credentials, spn, "NTLM");
        await CredSsp.AuthenticateAsync(tls, this.authenticator, this.credentials, publicKey, cancellationToken).ConfigureAwait(false);

        // Only with HYBRID_EX does the server send the early user authorization result
        if (!hybridEx)
        {
            return;
        }

        var result = await ReadEarlyUserAuthAsync(tls, cancellationToken).ConfigureAwait(false);
        if (result == 5)
        {
            throw new RdpException("The account logged on, but may not use this desktop remotely now: it is not in Remote Desktop Users, or the computer allows one session and it is in use");
        }

        if (result != 0)
        {
            throw new RdpException($"The server did not authorize the account (early user authorization result {result})");
        }
    }

    private static async Task<uint> ReadEarlyUserAuthAsync(Stream tls, CancellationToken cancellationToken)
    {
        var buffer = new byte[4];
        await tls.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return BinaryPrimitives.ReadUInt32LittleEndian(buffer);
    }

    /// <summary>
    /// The host name the certificate is checked against: a tunnel address is
    /// tunnel:&lt;id&gt;/&lt;host&gt;, a host may carry a port or sit in
    /// brackets; anything else is used as found.
    /// </summary>
    internal static string HostNameFor(string name)
    {
        name = name.Trim();
        if (name.StartsWith("tunnel:", StringComparison.Ordinal))
        {
            // Everything after the last slash is taken. A tunnel address with no slash is returned
            // whole.
            return name[(name.LastIndexOf('/') + 1)..];
        }

        if (name.StartsWith('['))
        {
            var close = name.IndexOf(']', StringComparison.Ordinal);
            // For a bracketed name with no closing bracket, or with empty brackets, the name is
            // returned as given.
            return close > 1 ? name[1..close] : name; // [::1]:3389 -> ::1
        }

        var colon = name.IndexOf(':', StringComparison.Ordinal);
        // A name with only one colon is host:port. A name with two or more colons is taken as a
        // bare IPv6 address and kept whole.
        return colon > 0 && name.IndexOf(':', colon + 1) < 0 ? name[..colon] : name; // host:port -> host; a bare IPv6 address stays whole
    }

    #endregion

    #region The activation sequence (MS-RDPBCGR 1.3.1.1)

    private async Task ActivateAsync(uint selectedProtocol, bool nla, CancellationToken cancellationToken)
    {
        // These option bits mark the channel as initialised, encrypted, compressed and
        // show-protocol.
        var channels = new List<(string Name, uint Options)> { ("cliprdr", 0xC0A0_0000) }; // initialised, encrypted, compressed, show protocol
        if (this.audioWanted)
        {
            channels.Add(("rdpsnd", 0xC000_0000)); // initialised, encrypted
        }

        // With more than one monitor the desktop is the union of them all
        int createWidth = 1024, createHeight = 768;
        IReadOnlyList<MonitorDef>? normalized = null;
        // A single monitor keeps the default 1024x768 request. For several monitors, the size of
        // their union is kept between 200 and MaxSide.
        if (this.monitors is { Count: > 1 })
        {
            var (bounds, width, height) = MonitorData.Normalize(this.monitors);
            normalized = bounds;
            createWidth = Math.Clamp(width, 200, MaxSide);
            createHeight = Math.Clamp(height, 200, MaxSide);
        }
        var conference = Gcc.ConferenceCreateRequest(Gcc.ClientData(createWidth, createHeight, Environment.MachineName, this.keyboardLayout, selectedProtocol, channels.ToArray(), normalized));

        await SendTpktAsync(Mcs.ConnectInitial(conference), cancellationToken).ConfigureAwait(false);

        var answer = await this.reader!.ReadAsync(cancellationToken).ConfigureAwait(false);
        var server = Gcc.ConferenceCreateResponse(Mcs.ConnectResponse(X224.DataPayload(answer.Body.Span)));
        // The server echoes the protocols it was asked for. A value other than 0 that differs from
        // what this client sent means the request was changed on the way. The value 0 is allowed.
        if (server.RequestedProtocols != 0 && server.RequestedProtocols != RequestedProtocols)
        {
            throw new RdpException("The connection request reached the server changed (it asked for other security than this client did). Something between here and the server may be tampering with the connection");
        }
        this.ioChannel = server.IoChannel;
        // This decides whether slow-path PDUs after licensing carry a 4-byte security header.
        // HandleSlowPath strips that header whenever this flag is set.
        this.headerOnShare = server.EncryptionLevel != 0 || server.EncryptionMethod != 0;
        if (server.Channels.Length > 0)
        {
            // Server channel IDs come back in the order the channels were requested: cliprdr
            // first, then rdpsnd if it was asked for.
            this.clipboardChannel = server.Channels[0];
        }
        if (this.audioWanted && server.Channels.Length > 1)
        {
            this.audioChannel = server.Channels[1];
        }

        // erect domain, attach user, and a join for the user channel, the I/O channel and every virtual channel
        await SendTpktAsync(Mcs.ErectDomainRequest(), cancellationToken).ConfigureAwait(false);
        await SendTpktAsync(Mcs.AttachUserRequest(), cancellationToken).ConfigureAwait(false);
        var attach = await this.reader!.ReadAsync(cancellationToken).ConfigureAwait(false);
        this.userChannel = Mcs.AttachUserConfirm(X224.DataPayload(attach.Body.Span));
        await JoinAsync(this.userChannel, cancellationToken).ConfigureAwait(false);
        await JoinAsync(this.ioChannel, cancellationToken).ConfigureAwait(false);
        foreach (var channel in server.Channels)
        {
            await JoinAsync(channel, cancellationToken).ConfigureAwait(false);
        }

        // the client info; it carries the password only without NLA, and its buffers are cleared once sent
        var info = ClientInfo.Build(this.credentials, !nla, "0.0.0.0", this.audioChannel != 0);
        var mcs = Mcs.SendDataRequest(this.userChannel, this.ioChannel, info);
        var tpkt = X224.Data(mcs);
        try { await WriteAsync(tpkt, cancellationToken).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(info); CryptographicOperations.ZeroMemory(mcs); CryptographicOperations.ZeroMemory(tpkt); }
        Trace($"channels joined (io={this.ioChannel}, clip={this.clipboardChannel}); client info sent (password in it={!nla})");

        await LicenseAndActivateAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task JoinAsync(ushort channel, CancellationToken cancellationToken)
    {
        await SendTpktAsync(Mcs.ChannelJoinRequest(this.userChannel, channel), cancellationToken).ConfigureAwait(false);
        var confirm = await this.reader!.ReadAsync(cancellationToken).ConfigureAwait(false);
        Mcs.ChannelJoinConfirm(X224.DataPayload(confirm.Body.Span), channel);
    }

    private async Task LicenseAndActivateAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var frame = await this.reader!.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (frame.FastPath)
            {
                Trace($"activation: fast-path frame ({frame.Body.Length} bytes) - ignored");
                continue; // the server may start sending screen before the client is done
            }

            var (channel, data) = SendDataIndication(frame);
            // Virtual channel traffic is handled once licensing is over, and dropped before
            if (channel != this.ioChannel)
            {
                if (channel == this.clipboardChannel || channel == this.audioChannel)
                {
                    if (!this.licensingDone)
                    {
                        continue;
                    }

                    HandleVirtualChannel(channel, data.Span);
                    continue;
                }
            }

            // Until licensing is done every PDU carries a security header; after it, only when the server encrypts
            var encrypted = !this.licensingDone || this.headerOnShare;
            var pdu = data.Span;
            if (encrypted)
            {
                var flags = SecurityHeader.Read(data.Span, out var payload);
                Trace($"activation: channel {channel}, {data.Length} bytes, flags=0x{flags:X4}");
                if ((flags & SecurityHeader.LicensePkt) != 0) // licensing PDU
                {
                    this.licensing ??= new Licensing(this.credentials.User, Environment.MachineName);
                    this.licensingDone = this.licensing.Handle(payload, out var reply);

                    if (reply is not null)
                    {
                        var writer = new PduWriter(reply.Length + SecurityHeader.Length);
                        SecurityHeader.Write(writer, SecurityHeader.LicensePkt);
                        writer.Bytes(reply);
                        await SendChannelAsync(this.ioChannel, writer.Written, cancellationToken).ConfigureAwait(false);
                    }
                    Trace($"activation: licensing PDU handled, done={this.licensingDone}");
                    continue;
                }

                pdu = payload;
            }

            var read = ShareControl.TryRead(pdu, out var controlPdu);
            Trace($"activation: share control read={read}, type={(read ? controlPdu.Type.ToString() : "-")}");
            if (read && controlPdu.Type == PduType.DemandActive)
            {
                var capabilities = Capabilities.ReadDemandActive(controlPdu.Body);
                await ConfirmActiveAsync(capabilities, cancellationToken).ConfigureAwait(false);
                Trace("activation: confirm active sent");
                // Activation ends with the first Demand Active. Anything that arrives after it is
                // handled by RunAsync.
                return;
            }
            if (read && controlPdu.Type == PduType.ServerRedirect)
            {
                throw new RdpException(RedirectRefusal); // connection broker: unsupported
            }
            // anything else during activation is not needed to show a screen, except data PDUs such as error info
            if (read && controlPdu.Type == PduType.Data)
            {
                HandleData(controlPdu.Body);
            }
        }
    }

    private async Task ConfirmActiveAsync(ServerCapabilities caps, CancellationToken cancellationToken)
    {
        this.shareId = caps.ShareId;
        // Resize checks the server's size against MaxSide and throws if it is zero or too big,
        // before any buffer is allocated for it.
        Resize(caps.Width, caps.Height);
        var confirm = Capabilities.ConfirmActive(this.shareId, caps.Width, caps.Height, this.keyboardLayout);
        await SendChannelAsync(this.ioChannel, ShareControl.Control(PduType.ConfirmActive, this.userChannel, confirm), cancellationToken).ConfigureAwait(false);
        await SendDataAsync(DataPduType.Synchronize, ClientInfo.Synchronize(this.ioChannel), cancellationToken).ConfigureAwait(false);
        await SendDataAsync(DataPduType.Control, ClientInfo.Control(ClientInfo.ControlCooperate), cancellationToken).ConfigureAwait(false); // cooperate
        await SendDataAsync(DataPduType.Control, ClientInfo.Control(ClientInfo.ControlRequest), cancellationToken).ConfigureAwait(false); // request control
        await SendDataAsync(DataPduType.FontList, ClientInfo.FontList(), cancellationToken).ConfigureAwait(false);
        await SendDataAsync(DataPduType.SuppressOutput, SuppressOutput(caps.Width, caps.Height), cancellationToken).ConfigureAwait(false);
        await SendDataAsync(DataPduType.RefreshRect, RefreshRect(caps.Width, caps.Height), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A refresh of the whole screen, asked for once the activation completes: some servers otherwise leave a blank rectangle until the
    /// first change. The range is inclusive in RDP.
    /// </summary>
    private static byte[] RefreshRect(int width, int height)
        => WholeScreenPdu(1, width, height);

    /// <summary>
    /// Allows display updates over the whole screen: the same inclusive rectangle, after a flag saying output may flow.
    /// </summary>
    private static byte[] SuppressOutput(int width, int height)
        => WholeScreenPdu(1, width, height);

    private static byte[] WholeScreenPdu(byte first, int width, int height)
    {
        var w = new PduWriter(12);
        w.U8(first); w.U8(0); w.U8(0); w.U8(0); // number of areas, or allow display updates; 3 pad
        w.U16(0); w.U16(0);
        // RDP rectangles are inclusive, so the right and bottom edges are one less than the size.
        // For a 1920x1080 screen they are 1919 and 1079.
        w.U16((ushort)(width - 1));
        w.U16((ushort)(height - 1));
        return w.ToArray();
    }
    #endregion

    #region Running the session
    public async Task RunAsync()
    {
        var writing = WriteLoopAsync();
        string? why = null;
        try
        {
            while (!this.stop.IsCancellationRequested)
            {
                var frame = await this.reader!.ReadAsync(this.stop.Token).ConfigureAwait(false);
                if (frame.FastPath)
                {
                    HandleFastPath(frame.Body.Span);
                }
                else
                {
                    HandleSlowPath(frame);
                }

                // Reactivation happens on the read loop itself, so no screen frame is handled
                // between the Deactivate All and the new Demand Active.
                if (this.reactivate)
                {
                    this.reactivate = false;
                    await LicenseAndActivateAsync(this.stop.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (this.stop.IsCancellationRequested)
        {
            why = null; // our own disposal: this session ended, and said why when it did
        }
        catch (EndOfStreamException)
        {
            why = this.errorInfo ?? "The server closed the connection";
        }
        catch (RdpException e) { why = e.Message; }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            why = this.errorInfo ?? (e is ObjectDisposedException ? "The connection was closed" : e.Message);
            // This return takes effect only after the finally block, so End still runs.
            return;
        }
        catch (Exception e)
        {
            why = "The connection failed inside this client: " + e.Message;
        }
        finally
        {
            End(why);
            // The write loop has already seen the cancel or the completed queue. Waiting for it
            // here means nothing is still writing when RunAsync returns.
            try { await writing.ConfigureAwait(false); } catch (Exception) { } // the end of this session already said why
        }
    }
    #endregion

    #region Screen
    private void HandleFastPath(ReadOnlySpan<byte> body)
        => FastPath.ForEachUpdate(body, this.reassembly, this.onUpdate ??= OnFastPathUpdate);

    private void OnFastPathUpdate(FastPathUpdate update)
    {
        switch (update.Code)
        {
            case FastPath.UpdateBitmap: // bitmap
                {
                    var r = new PduReader(update.Body, "a bitmap update");
                    if (r.U16() != 1)
                    {
                        throw new RdpException("The server sent a fast-path bitmap update that is not a bitmap update");
                    }

                    ApplyBitmap(r.Rest);
                }
                break;
            case FastPath.UpdateLargePointer: // large pointer
                {
                    var r = new PduReader(update.Body, "a large pointer");
                    CursorChanged?.Invoke(this.pointers.Large(ref r));
                }
                break;
            case FastPath.UpdatePointerColor: // colour pointer
                {
                    var r = new PduReader(update.Body, "a colour pointer");
                    CursorChanged?.Invoke(this.pointers.Color(ref r));
                }
                break;
            case FastPath.UpdatePointerNew: // new pointer
                {
                    var r = new PduReader(update.Body, "a pointer");
                    CursorChanged?.Invoke(this.pointers.New(ref r));
                }
                break;
            case FastPath.UpdatePointerCached: // cached pointer
                {
                    var r = new PduReader(update.Body, "a cached pointer");
                    CursorChanged?.Invoke(this.pointers.Cached(r.U16()));
                }
                break;
            case FastPath.UpdatePointerHidden: // hidden pointer
                CursorChanged?.Invoke(null);
                break;
            case FastPath.UpdatePointerDefault: // default pointer
                CursorChanged?.Invoke(RemoteCursor.DefaultArrow);
                break;
        }
    }

    private void HandleSlowPath(Frame frame)
    {
        var (channel, data) = SendDataIndication(frame);
        if (HandleVirtualChannel(channel, data.Span))
        {
            return;
        }

        var pdu = data.Span;
        if (this.headerOnShare)
        {
            if (pdu.Length < SecurityHeader.Length)
            {
                // A PDU too short to hold the security header is skipped instead of throwing, and
                // the session carries on.
                return; // too short to hold a security header
            }

            pdu = pdu[SecurityHeader.Length..];
        }
        if (!ShareControl.TryRead(pdu, out var controlPdu))
        {
            return;
        }

        switch (controlPdu.Type)
        {
            case PduType.Data:
                HandleData(controlPdu.Body);
                break;
            case PduType.DeactivateAll:
                this.reactivate = true; // a fresh demand active follows, answered as during activation
                break;
            case PduType.ServerRedirect:
                throw new RdpException(RedirectRefusal);
        }
    }

    private bool HandleVirtualChannel(ushort channel, ReadOnlySpan<byte> payload)
    {
        if (this.clipboardChannel != 0 && channel == this.clipboardChannel)
        {
            HandleClipboardChannel(payload);
            return true;
        }

        if (this.audioChannel != 0 && channel == this.audioChannel)
        {
            HandleAudioChannel(payload);
            return true;
        }

        return false;
    }

    private void HandleData(ReadOnlySpan<byte> body)
    {
        var type = ShareControl.ReadData(body, out var pdu);
        switch (type)
        {
            case DataPduType.Update:
                {
                    var r = new PduReader(pdu, "an update");
                    var updateType = r.U16();
                    if (updateType == 1) // bitmap
                    {
                        ApplyBitmap(r.Rest);
                    }
                }
                break;
            case DataPduType.SetErrorInfo:
                {
                    var r = new PduReader(pdu, "an error info PDU");
                    var code = r.U32();
                    this.errorInfo = code == 0 ? null : ErrorInfo.Explain(code);
                }
                break;
            case DataPduType.Pointer:
                HandlePointerPdu(pdu);
                break;
        }
    }

    private void HandlePointerPdu(ReadOnlySpan<byte> body)
    {
        var r = new PduReader(body, "a pointer update");
        var messageType = r.U16();
        r.U16(); // pad
        switch (messageType)
        {
            case 1: // system pointer: 0 hides it
                CursorChanged?.Invoke(r.U32() == 0 ? null : RemoteCursor.DefaultArrow);
                break;
            case 6: // colour pointer
                CursorChanged?.Invoke(this.pointers.Color(ref r));
                break;
            case 7: // cached pointer
                CursorChanged?.Invoke(this.pointers.Cached(r.U16()));
                break;
            case 8: // new pointer
                CursorChanged?.Invoke(this.pointers.New(ref r));
                break;
        }
    }

    private void ApplyBitmap(ReadOnlySpan<byte> body)
    {
        this.blit ??= BlitAndReport; // built once: the delegate would otherwise be allocated every frame

        var at = Stopwatch.GetTimestamp();
        // Clamping to at least 1 keeps the decoder's bounds above zero before the first Resize.
        BitmapUpdate.ForEach(body, Math.Max(this.Width, 1), Math.Max(this.Height, 1), this.blit);
        var ms = Stopwatch.GetElapsedTime(at).TotalMilliseconds;
        // This is an exponential average that gives each new frame a weight of 0.1. The first
        // frame sets the average directly. For example, an average of 10 ms followed by a 20 ms
        // frame gives 11 ms.
        this.decodeMs = this.frames == 0 ? ms : this.decodeMs * 0.9 + ms * 0.1;
        Interlocked.Increment(ref this.frames);
    }

    private void BlitAndReport(DecodedRect rect)
    {
        lock (this.FrameLock)
        {
            Blit(rect);
        }

        Updated?.Invoke(rect.X, rect.Y, rect.DestWidth, rect.DestHeight);
    }
    #endregion

    #region Pixels

    /// <summary>Copies a decoded rectangle into the screen, clipped to it.</summary>
    private void Blit(DecodedRect rect)
    {
        // The width and height are clipped to the screen. The source row stride stays rect.Width *
        // 4, because the clipped width may be narrower than the decoded row.
        var w = Math.Min(rect.DestWidth, this.Width - rect.X);
        var h = Math.Min(rect.DestHeight, this.Height - rect.Y);
        if (w <= 0 || h <= 0)
        {
            return;
        }

        for (var row = 0; row < h; row++)
        {
            rect.Bgra.AsSpan(row * (rect.Width * 4), w * 4).CopyTo(this.pixels.AsSpan((rect.Y + row) * (this.Width * 4) + rect.X * 4));
        }
    }

    private void Resize(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide)
        {
            throw new RdpException($"The server's screen is {width}x{height}: more than this client shows, or nothing");
        }

        bool changed;
        lock (this.FrameLock)
        {
            changed = width != this.Width || height != this.Height;
            // A size that has not changed but has no buffer yet still gets one, so the first
            // activation at the default size has pixels to draw into.
            if (changed || this.pixels.Length == 0)
            {
                this.Width = width;
                this.Height = height;
                // A resize replaces the array. A reader that holds the old reference outside
                // FrameLock keeps seeing the old size.
                this.pixels = GC.AllocateArray<byte>(width * height * 4, pinned: true);
            }
        }

        if (changed)
        {
            Resized?.Invoke();
        }
    }

    #endregion

    #region Input

    public void Pointer(int x, int y, int buttons)
    {
        // Only buttons that changed get an event. A button held through a move sends nothing
        // again.
        var changed = buttons ^ this.buttons;
        if (changed == 0)
        {
            // Movement alone is coalesced: the newest position is what the server should see, and queueing one per touch event would only add latency
            Interlocked.Exchange(ref this.move, ((long)x << 32) | (uint)y);
            // Only the caller that sets the flag from 0 to 1 queues a marker. Later moves before
            // the write loop runs only overwrite the position.
            if (Interlocked.Exchange(ref this.movePending, 1) == 0 && this.ended == 0)
            {
                Enqueue(MoveMarker);
            }

            return;
        }

        // The position is stored here too, so that a queued move marker does not send an older
        // position after this button event.
        Interlocked.Exchange(ref this.move, ((long)x << 32) | (uint)y);
        var events = new PduWriter(16);
        byte count = 0;
        FastPath.Mouse(events, FastPath.PointerMove, x, y); // move
        count++;
        foreach (var (bit, flag) in PointerButtons)
        {
            if ((changed & bit) != 0)
            {
                // Each button event carries the move position, and the move event comes first, so
                // a press lands where the pointer now is.
                FastPath.Mouse(events, flag | ((buttons & bit) != 0 ? FastPath.PointerDown : 0), x, y); // 0x8000: pressed
                count++;
            }
        }

        this.buttons = buttons;
        SendInput(events, count);
    }

    public void Wheel(int x, int y, bool up)
    {
        // Wheel rotation is 120 in the low bits. Downward is written as 0x88 with the negative bit
        // 0x100, which makes 0x188.
        var flags = up ? 0x0078 : 0x0188; // 120, or -120 with the negative bit
        var events = new PduWriter(8);
        FastPath.Mouse(events, FastPath.PointerWheel | flags, x, y); // wheel
        SendInput(events, 1);
    }

    public void Key(RemoteKey key, bool down)
    {
        if (key.Scancode == 0)
        {
            if (key.KeySym == 0xFF13) // Pause: the extended-1 Ctrl then NumLock, sent whole on the press
            {
                if (!down)
                {
                    return;
                }

                var complete = new PduWriter(8);
                FastPath.ScancodeExtended1(complete, 0x1D, true);
                FastPath.Scancode(complete, 0x45, true, false);
                FastPath.ScancodeExtended1(complete, 0x1D, false);
                FastPath.Scancode(complete, 0x45, false, false);
                SendInput(complete, 4);
                return;
            }

            var symbol = CodePointOf(key.KeySym);
            if (symbol <= 0)
            {
                return;
            }

            SendUnicode(symbol, down);
            return;
        }

        var events = new PduWriter(4);
        FastPath.Scancode(events, key.Scancode, down, key.Extended);
        SendInput(events, 1);
    }

    public void SyncLocks(bool capsLock, bool numLock, bool scrollLock)
    {
        var flags = (scrollLock ? 1 : 0) | (numLock ? 2 : 0) | (capsLock ? 4 : 0);
        var events = new PduWriter(2);
        FastPath.Sync(events, flags);
        SendInput(events, 1);
    }

    /// <summary>
    /// The code point behind a keysym the client could not name a key for: the Latin-1 range maps to itself, and the Unicode range carries one.
    /// </summary>
    private static int CodePointOf(uint keysym)
    {
        if (keysym is >= 0x20 and <= 0xFF and not 0x7F)
        {
            return (int)keysym;
        }
        if ((keysym & 0xFF000000) == 0x01000000)
        {
            var point = (int)keysym & 0xFFFFFF;
            // Surrogate code points and values past U+10FFFF return 0. ConvertFromUtf32 would
            // throw on them.
            return point is > 0 and < 0xD800 or > 0xDFFF and <= 0x10FFFF ? point : 0;
        }
        return 0;
    }

    /// <summary>
    /// A character the keyboard has no key for, sent as UTF-16 code units.
    /// </summary>
    private void SendUnicode(int codePoint, bool down)
    {
        var text = char.ConvertFromUtf32(codePoint);
        var events = new PduWriter(8);
        foreach (var code in text)
        {
            FastPath.Unicode(events, code, down);
        }

        // A code point above U+FFFF becomes two UTF-16 units, and so two events.
        SendInput(events, text.Length);
    }

    private void SendInput(PduWriter events, int count)
    {
        if (count == 0 || this.ended != 0)
        {
            return;
        }

        Enqueue(FastPath.InputPdu(events.Written, count));
    }
    #endregion

    #region Clipboard

    public void Clipboard(string? text)
    {
        lock (this.clipboardLock)
        {
            this.localClipboard = text ?? string.Empty;
            this.localClipboardResponse = null;
            if (this.clipboardReady)
            {
                SendClipboard(Cliprdr.TextFormatList());
            }
        }
    }

    private void HandleClipboardChannel(ReadOnlySpan<byte> payload)
    {
        // Clipboard PDUs are limited to a little over 8 MB. Larger ones are skipped without ending
        // the session.
        if (!Reassemble(payload, ref this.clipIn, ref this.clipInLength, ref this.clipDiscarding, 8 * 1024 * 1024 + 1024, out var complete) || !complete)
        {
            return;
        }

        ProcessClipboard(this.clipIn.AsSpan(0, this.clipInLength));
        this.clipInLength = 0;
    }

    private void ProcessClipboard(ReadOnlySpan<byte> pdu)
    {
        if (!Cliprdr.TryRead(pdu, out var type, out var flags, out var data))
        {
            return;
        }

        switch (type)
        {
            case 1: // monitor ready
                lock (this.clipboardLock)
                {
                    SendClipboard(Cliprdr.Capabilities());
                    // The server is told about text only once a local clipboard has been set.
                    // Until then it gets an empty format list.
                    SendClipboard(this.localClipboard is not null ? Cliprdr.TextFormatList() : Cliprdr.EmptyFormatList());
                    this.clipboardReady = true;
                }
                break;
            case 2: // format list
                SendClipboard(Cliprdr.FormatListOk());
                if (Cliprdr.OffersText(data))
                {
                    // Only a response that follows this client's own request is passed on. An
                    // unrequested response is dropped, and the flag is cleared by any response.
                    this.clipboardRequested = true;
                    SendClipboard(Cliprdr.RequestText());
                }
                break;
            case 4: // format data request
                {
                    byte[] response;
                    lock (this.clipboardLock)
                    {
                        response = this.localClipboard is not null
                            ? (this.localClipboardResponse ??= Cliprdr.TextResponse(this.localClipboard))
                            : Cliprdr.TextResponseFail();
                    }
                    SendClipboard(response);
                }
                break;
            case 5: // format data response
                if (this.clipboardRequested && Cliprdr.IsOk(flags))
                {
                    ClipboardReceived?.Invoke(Cliprdr.TextFromResponse(data));
                }
                this.clipboardRequested = false;
                break;
        }
    }

    private void SendClipboard(byte[] message)
        => SendOnChannel(this.clipboardChannel, message);

    #endregion

    #region Sound

    private void HandleAudioChannel(ReadOnlySpan<byte> payload)
    {
        // Sound PDUs are limited to a little over 4 MB.
        if (!Reassemble(payload, ref this.audioIn, ref this.audioInLength, ref this.audioDiscarding, Rdpsnd.MaxMessageBytes, out var complete) || !complete)
        {
            return;
        }

        if (this.rdpsnd.Handle(this.audioIn.AsSpan(0, this.audioInLength), out var reply, out var block))
        {
            if (reply is not null)
            {
                SendOnChannel(this.audioChannel, reply);
            }
            if (block is { } played)
            {
                Play(played);
            }
        }
        this.audioInLength = 0;
    }

    private void Play(AudioBlock block)
    {
        IAudioSink sink;
        lock (this.audioLock)
        {
            // Checking ended inside audioLock means Dispose, which clears the sink under the same
            // lock, never races with a new sink being created here.
            if (this.ended != 0)
            {
                return;
            }

            sink = this.audio ??= AudioSink.Create(null);
        }

        // Playback happens outside the lock, so a slow device never blocks Dispose.
        try { sink.Play(block); }
        catch (Exception) { } // a sound device that fails leaves the session running
    }

    #endregion

    #region Virtual channels

    /// <summary>
    /// Joins the chunks of a virtual channel PDU. A PDU longer than <paramref name="max"/> is skipped up to its last chunk.
    /// </summary>
    private static bool Reassemble(ReadOnlySpan<byte> payload, ref byte[] buffer, ref int length, ref bool discarding, int max, out bool complete)
    {
        complete = false;
        // Eight bytes are the total length and the flags that come before every chunk. Anything
        // shorter is ignored.
        if (payload.Length < 8)
        {
            return false;
        }

        var r = new PduReader(payload, "a virtual channel PDU");
        var total = r.U32();
        var flags = r.U32();
        var chunk = r.Rest;
        if ((flags & ChannelFlagFirst) != 0)
        {
            // A first chunk always starts a new PDU, and any half-built one before it is dropped.
            length = 0;
            // The total comes from the server. It is compared with max before it sizes the buffer,
            // so a PDU that announces a huge length never gets an allocation that big.
            discarding = total > max;
            if (!discarding && buffer.Length < total)
            {
                buffer = new byte[(int)total];
            }
        }

        // The first chunk of an oversized PDU sets discarding, and every chunk up to and including
        // the last one is thrown away. When the last chunk arrives, discarding is cleared so the
        // next PDU starts fresh. If the chunks add up to more than max even though the declared
        // total was within it, the PDU is dropped in the same way.
        if (discarding || length + chunk.Length > max)
        {
            discarding = (flags & ChannelFlagLast) == 0;
            length = 0;
            return false;
        }

        if (length + chunk.Length > buffer.Length)
        {
            // The buffer grows by doubling but never past max. For example, with a 4096-byte
            // buffer and 5000 bytes needed, it becomes 8192 bytes, or max if that is smaller.
            Array.Resize(ref buffer, (int)Math.Min(max, Math.Max(length + chunk.Length, buffer.Length * 2L)));
        }

        chunk.CopyTo(buffer.AsSpan(length));
        length += chunk.Length;
        complete = (flags & ChannelFlagLast) != 0;
        return true;
    }

    /// <summary>
    /// Queues a message on a virtual channel, in chunks each carrying the whole length and the first and last flags.
    /// </summary>
    private void SendOnChannel(ushort channel, byte[] message)
    {
        if (this.ended != 0 || channel == 0)
        {
            return;
        }

        // The lock keeps the chunks of one message next to each other in the queue, so the
        // receiver never sees two messages mixed together.
        lock (this.channelSendLock)
        {
            var offset = 0;
            do
            {
                var size = Math.Min(ChannelChunk, message.Length - offset);
                // A message that fits in one chunk carries both the first and last flags (3). An
                // empty message still goes out as one chunk of that kind, because the loop runs at
                // least once.
                var flags = (offset == 0 ? ChannelFlagFirst : 0) | (offset + size == message.Length ? ChannelFlagLast : 0);
                var w = new PduWriter(size + 8);
                w.U32((uint)message.Length);
                w.U32(flags);
                w.Bytes(message.AsSpan(offset, size));
                Enqueue(X224.Data(Mcs.SendDataRequest(this.userChannel, channel, w.Written)));
                offset += size;
            }
            while (offset < message.Length);
        }
    }

    #endregion

    #region Sending

    private ValueTask SendTpktAsync(ReadOnlySpan<byte> mcs, CancellationToken cancellationToken)
        => WriteAsync(X224.Data(mcs), cancellationToken);

    private ValueTask SendChannelAsync(ushort channel, ReadOnlySpan<byte> data, CancellationToken cancellationToken)
        => WriteAsync(X224.Data(Mcs.SendDataRequest(this.userChannel, channel, data)), cancellationToken);

    private ValueTask SendDataAsync(DataPduType type, ReadOnlySpan<byte> body, CancellationToken cancellationToken)
        => SendChannelAsync(this.ioChannel, ShareControl.Data(this.shareId, this.userChannel, type, body), cancellationToken);

    /// <summary>
    /// One PDU written whole and flushed, under the same lock as the write loop, so nothing lands in the middle of it.
    /// </summary>
    private async ValueTask WriteAsync(byte[] pdu, CancellationToken cancellationToken)
    {
        // The write loop takes this same lock, so a PDU written during activation or reactivation
        // never lands in the middle of a batch.
        await this.writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Before TLS starts, tls is null and writes go straight to the transport. After that
            // they always go through TLS.
            var stream = this.tls ?? this.transport;
            await stream.WriteAsync(pdu, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { this.writeLock.Release(); }
    }

    /// <summary>
    /// The newest pointer position as an input PDU, or null if it was already sent.
    /// </summary>
    private byte[]? PendingMove()
    {
        // Clearing the pending flag before reading the position means a move stored after this
        // read sets the flag again and queues a fresh marker, so the newest position is never lost
        // between the read and the send.
        Interlocked.Exchange(ref this.movePending, 0); // re-armed only now, so the newest position is always one of the events written from here on
        var position = Interlocked.Read(in this.move);
        if (position == this.moveSent)
        {
            return null;
        }

        this.moveSent = position;
        var events = new PduWriter(8);
        FastPath.Mouse(events, FastPath.PointerMove, (int)(position >> 32), (int)position); // move
        return FastPath.InputPdu(events.Written, 1);
    }

    /// <summary>
    /// Sends whatever has been queued, batched into as few writes as fit, and flushes after each pass.
    /// </summary>
    private async Task WriteLoopAsync()
    {
        string? why = null;
        var batch = new byte[BatchSize];
        try
        {
            while (await this.outgoing.Reader.WaitToReadAsync(this.stop.Token).ConfigureAwait(false))
            {
                await this.writeLock.WaitAsync(this.stop.Token).ConfigureAwait(false);
                try
                {
                    var stream = this.tls ?? this.transport;
                    var used = 0;
                    while (this.outgoing.Reader.TryRead(out var message))
                    {
                        // The count is lowered when a message is taken off the queue. A marker
                        // that turns into a real move was counted as zero bytes, so the count
                        // stays balanced.
                        Interlocked.Add(ref this.queuedBytes, -message.Length);
                        // Movement is not copied in as it stands but re-read now: however far behind the link has fallen, there is one in
                        // the queue for what the pointer is doing now, not for every position it passed on the way
                        if (message == MoveMarker && (message = PendingMove()) is null)
                        {
                            continue;
                        }

                        // The batch is written out before it would overflow. A message bigger than
                        // the whole batch is written on its own, after any bytes already batched,
                        // so the order is kept.
                        if (used + message.Length > batch.Length && used > 0)
                        {
                            await stream.WriteAsync(new ReadOnlyMemory<byte>(batch, 0, used), this.stop.Token).ConfigureAwait(false);
                            used = 0;
                        }
                        if (message.Length > batch.Length)
                        {
                            await stream.WriteAsync(message, this.stop.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            message.CopyTo(batch, used);
                            used += message.Length;
                        }
                    }
                    if (used > 0)
                    {
                        await stream.WriteAsync(new ReadOnlyMemory<byte>(batch, 0, used), this.stop.Token).ConfigureAwait(false);
                    }
                    await stream.FlushAsync(this.stop.Token).ConfigureAwait(false);
                }
                finally { this.writeLock.Release(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (IOException e) { why = e.Message; }
        catch (Exception e) { why = "Sending to the server failed inside this client: " + e.Message; }

        if (why is not null)
        {
            End(why);
        }
    }

    private static void Trace(string message)
    {
        if (Tracing)
        {
            Console.Error.WriteLine("[rdp] " + message);
        }
    }

    private void Enqueue(byte[] message)
    {
        // The count goes up before the limit is checked. Once the session has ended, nothing
        // drains the queue again, so the overshoot does not matter.
        if (Interlocked.Add(ref this.queuedBytes, message.Length) > MaxQueuedBytes)
        {
            End("The server stopped taking what this client sends (more than 64 MB is waiting), so the session was ended");
            return;
        }

        // After End has completed the writer, TryWrite returns false and the message is dropped.
        this.outgoing.Writer.TryWrite(message);
    }

    private void End(string? why)
    {
        // Only the first caller ends the session. Its reason is the one reported, and later calls,
        // including the one from Dispose, report nothing more.
        if (Interlocked.Exchange(ref this.ended, 1) != 0)
        {
            return;
        }

        this.outgoing.Writer.TryComplete();
        this.stop.Cancel();
        Ended?.Invoke(why);
    }

    private static (ushort Channel, ReadOnlyMemory<byte> Data) SendDataIndication(Frame frame)
    {
        // The offset of the MCS payload is worked out as the frame length minus the length of the
        // X.224 payload.
        var mcsOffset = frame.Body.Length - X224.DataPayload(frame.Body.Span).Length; // the bytes in front of the MCS payload
        return Mcs.SendDataIndication(frame.Body, mcsOffset);
    }

    #endregion
}
