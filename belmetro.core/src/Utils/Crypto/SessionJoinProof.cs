using System;
using System.Security.Cryptography;
using System.Text;

namespace belmetro.core.Utils.Crypto;

/// <summary>
/// Proves to the server that the connecting client knows the session secret, so a stranger who can reach the
/// port cannot establish a session without it. The server issues a fresh nonce per connection; the client
/// answers with an HMAC over the nonce and the session id under the session secret, compared in constant
/// time. The secret itself never crosses the wire.
/// </summary>
internal static class SessionJoinProof
{
    /// <summary>
    /// The trailing newline is part of the label, so both ends must use these exact bytes.
    /// </summary>
    private static readonly byte[] Label = Encoding.UTF8.GetBytes("belmetro session join v1\n");
    private const int ChallengeSize = 32;

    /// <summary>Random per-connection nonce, sent down so the HMAC cannot be replayed from an earlier exchange.</summary>
    public static byte[] NewChallenge() => RandomNumberGenerator.GetBytes(ChallengeSize);

    /// <summary>The client's answer: HMAC-SHA256 over the session id and the server's nonce, under the session secret.</summary>
    public static byte[] Compute(string sessionSecret, byte[] challenge, string? sessionId)
    {
        byte[] id = Encoding.UTF8.GetBytes(sessionId ?? string.Empty);
        // The buffer is the label, then the challenge, then the session id; the challenge has a
        // fixed length, so the fields cannot be shifted into one another.
        var buf = new byte[Label.Length + challenge.Length + id.Length];
        Buffer.BlockCopy(Label, 0, buf, 0, Label.Length);
        Buffer.BlockCopy(challenge, 0, buf, Label.Length, challenge.Length);
        Buffer.BlockCopy(id, 0, buf, Label.Length + challenge.Length, id.Length);
        return HMACSHA256.HashData(Key(sessionSecret), buf);
    }

    /// <summary>Server side: true when <paramref name="proof"/> is a valid answer to <paramref name="challenge"/> for this session, without revealing the secret.</summary>
    public static bool Verify(string sessionSecret, byte[]? challenge, string? sessionId, byte[]? proof)
    {
        // An empty secret, a challenge of the wrong size or a missing proof is refused before any
        // HMAC is computed.
        if (string.IsNullOrEmpty(sessionSecret) || challenge == null || challenge.Length != ChallengeSize || proof == null)
            return false;
        byte[] expected = Compute(sessionSecret, challenge, sessionId);
        // A proof of the wrong length simply fails to match.
        return CryptographicOperations.FixedTimeEquals(expected, proof);
    }

    /// <summary>The secret decoded from base64; anything that is not valid base64 is used as raw UTF-8.</summary>
    private static byte[] Key(string sessionSecret)
    {
        // A secret that happens to be valid base64 is always used in its decoded form, so both
        // ends must hold the same string.
        try { return Convert.FromBase64String(sessionSecret); }
        catch (FormatException) { return Encoding.UTF8.GetBytes(sessionSecret); }
    }
}
