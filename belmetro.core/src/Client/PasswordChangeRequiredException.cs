/*
 * Defines the exception raised when the server demands a new password before allowing anything
 * else.
 */
namespace belmetro.core.Client;

public sealed class PasswordChangeRequiredException : InvalidOperationException
{
    public PasswordChangeRequiredException()
        : base("The server requires a new password before anything else: change it first.") { }
}
