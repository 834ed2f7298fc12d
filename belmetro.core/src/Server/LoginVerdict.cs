namespace belmetro.core.Server;

/// <summary>
/// What the account side decided about a login, kept apart from the
/// enforcement of what it decided.
/// </summary>
public sealed class LoginVerdict
{
    /// <summary>
    /// Built only through the factories below, so a refusal always comes with good credentials.
    /// </summary>
    private LoginVerdict(bool credentialsGood, string? refusal, bool mustChangePassword)
    {
        CredentialsGood = credentialsGood;
        Refusal = refusal;
        MustChangePassword = mustChangePassword;
    }

    /// The username and password were right. Kept separate from <see cref="Refusal"/>
    /// so a wrong password and an otherwise good one that cannot be honoured are
    /// told apart.
    public bool CredentialsGood { get; }

    /// Why a valid login is being turned away, or null.
    public string? Refusal { get; }

    /// The password has to be changed before the session is opened.
    public bool MustChangePassword { get; }

    /// Good credentials with no refusal.
    public bool IsAccepted => CredentialsGood && Refusal == null;

    /// <summary>
    /// Credentials are marked good here. The caller can tell a refused but correct login from a
    /// wrong password and count only the latter.
    /// </summary>
    public static LoginVerdict Refused(string reason) => new(credentialsGood: true, refusal: reason, mustChangePassword: false);
    public static LoginVerdict Accepted { get; } = new(credentialsGood: true, refusal: null, mustChangePassword: false);
    /// <summary>
    /// The accepted verdicts are shared instances, so they must stay immutable.
    /// </summary>
    public static LoginVerdict AcceptedMustChangePassword { get; } = new(true, null, mustChangePassword: true);
    public static LoginVerdict WrongCredentials { get; } = new(credentialsGood: false, refusal: null, mustChangePassword: false);
}
