namespace belmetro.client.Rdp;

/// <summary>What the user gave us for the session: who to be and how to prove it</summary>
public sealed class RdpCredentials
{
    public RdpCredentials(string user, string password, string? domain = null)
    {
        User = user;
        Password = password;
        Domain = domain ?? string.Empty;
    }

    public string User { get; }

    public string Domain { get; }

    public string Password { get; }

    /// <summary>
    /// Reads what the user typed at the prompt: a plain user name, or "DOMAIN\user",
    /// which is split into its domain and user when no domain was given separately.
    /// </summary>
    public static RdpCredentials Parse(string typed, string password, string? domain = null)
    {
        typed = typed.Trim();

        var slash = typed.IndexOf('\\', StringComparison.Ordinal);

        if (slash > 0 && slash < typed.Length - 1 && string.IsNullOrEmpty(domain))
        {
            // Only the first backslash splits, so "A\B\c" gives domain "A" and user "B\c".
            return new(typed[(slash + 1)..], password, typed[..slash]);
        }

        return new(typed, password, domain);
    }

    /// <summary>
    /// With no domain the plain user name is shown, never a leading backslash.
    /// </summary>
    public override string ToString() => Domain.Length > 0 ? Domain + "\\" + User : User;
}
