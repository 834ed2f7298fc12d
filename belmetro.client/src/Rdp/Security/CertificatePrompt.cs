namespace belmetro.client.Rdp.Security;

/// <summary>
/// The question put to the user about a server certificate not known yet, or changed: the
/// host it is remembered under, its SHA-256 fingerprint and what was remembered before, the
/// names and expiry shown, and whether the server uses Network Level Authentication.
/// </summary>
public sealed record CertificatePrompt(string Key, string Fingerprint, TrustState State, string? Remembered, string Subject, string Issuer, DateTime NotAfter, bool Nla);
