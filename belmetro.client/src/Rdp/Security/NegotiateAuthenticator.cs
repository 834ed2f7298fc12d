/*
 * Drives the platform's NegotiateAuthentication as a client for CredSSP. The constructor fixes the
 * account, the target name and the required protection. CredSsp then calls Step with each server
 * token until it reports done, and uses Wrap and Unwrap on the established context to seal and
 * verify the binding and the credentials. Every failure becomes an RdpException, worded from the
 * status code and the platform.
 */
using System.Buffers;
using System.Net;
using System.Net.Security;
using System.Security.Principal;

namespace belmetro.client.Rdp.Security;

/// <summary>
/// Kerberos or NTLMSSP through the platform's Negotiate support (SSPI on Windows, GSSAPI
/// elsewhere), for the Network Level Authentication of a Remote Desktop server
/// </summary>
internal sealed class NegotiateAuthenticator : IAuthenticator
{
    /// <summary>
    /// Holds the security state that Step builds up and that Wrap and Unwrap depend on, so one
    /// instance serves one authentication.
    /// </summary>
    private readonly NegotiateAuthentication _context;

    /// <summary>
    /// Kerberos or NTLMSSP, negotiated by the system unless a caller asks for one
    /// package in particular
    /// </summary>
    public NegotiateAuthenticator(RdpCredentials credentials, string target, string package = "Negotiate")
    {
        // EncryptAndSign is required so that Wrap can encrypt. The Identification level lets the
        // server learn who the client is, but not act as the client.
        _context = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
        {
            Package = package,
            Credential = new NetworkCredential(credentials.User, credentials.Password, credentials.Domain),
            TargetName = target,
            RequiredProtectionLevel = ProtectionLevel.EncryptAndSign,
            AllowedImpersonationLevel = TokenImpersonationLevel.Identification
        });
    }

    public byte[]? Step(ReadOnlySpan<byte> incoming, out bool done)
    {
        // The first call passes an empty span; later calls pass the server's last token.
        var blob = _context.GetOutgoingBlob(incoming, out var status);
        switch (status)
        {
            case NegotiateAuthenticationStatusCode.Completed:
                done = true;
                // An empty final blob becomes null, so TsRequest.Encode leaves negoTokens out of
                // the last request.
                return blob is { Length: > 0 } ? blob : null;
            case NegotiateAuthenticationStatusCode.ContinueNeeded:
                done = false;
                return blob;
            default:
                // Every status other than Completed and ContinueNeeded, failures included, ends
                // the login.
                throw new RdpException(Explain(status));
        }
    }

    public byte[] Wrap(ReadOnlySpan<byte> data)
    {
        // The initial capacity is a guess; the buffer grows if the sealed output is larger.
        var buffer = new ArrayBufferWriter<byte>(data.Length + 128);
        // Encryption is requested. A result that comes back only signed, not encrypted, is
        // refused, so nothing leaves in the clear.
        var status = _context.Wrap(data, buffer, true, out var encrypted);
        if (status != NegotiateAuthenticationStatusCode.Completed || !encrypted)
        {
            throw new RdpException($"Network Level Authentication could not seal its message ({status})");
        }
        return buffer.WrittenSpan.ToArray();
    }

    public byte[] Unwrap(ReadOnlySpan<byte> data)
    {
        var buffer = new ArrayBufferWriter<byte>(Math.Max(16, data.Length));
        // Any status other than Completed, such as an altered message or a failed signature check,
        // throws instead of returning data.
        var status = _context.Unwrap(data, buffer, out _);
        if (status != NegotiateAuthenticationStatusCode.Completed)
        {
            throw new RdpException($"The server's Network Level Authentication message did not verify ({status})");
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// On Windows, Unsupported and GenericFailure fall through to the generic text. Only other
    /// platforms get the hints about installing NTLM support for GSSAPI.
    /// </summary>
    private static string Explain(NegotiateAuthenticationStatusCode status) => status switch
    {
        NegotiateAuthenticationStatusCode.BadBinding or NegotiateAuthenticationStatusCode.UnknownCredentials
            => "The user name or password was not accepted",
        NegotiateAuthenticationStatusCode.CredentialsExpired
            => "The password has expired: change it on the server first",
        NegotiateAuthenticationStatusCode.TargetUnknown
            => "The server's name is not known to the domain (TERMSRV SPN)",
        NegotiateAuthenticationStatusCode.Unsupported when !OperatingSystem.IsWindows()
            => "Network Level Authentication needs NTLM, which this machine's GSSAPI does not have. " +
               (OperatingSystem.IsLinux() ? "Install the gss-ntlmssp package (apt install gss-ntlmssp, dnf install gssntlmssp)." : "Check the system's Kerberos (Heimdal) installation."),
        NegotiateAuthenticationStatusCode.GenericFailure when !OperatingSystem.IsWindows()
            => "Network Level Authentication failed on this machine. If it has no NTLM for GSSAPI, install the gss-ntlmssp package; otherwise the user name or password was not accepted",
        _ => $"Network Level Authentication failed ({status})"
    };

    public void Dispose() => _context.Dispose();
}
