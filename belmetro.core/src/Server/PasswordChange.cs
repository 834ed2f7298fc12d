/*
 * Holds a password change's outcome as three read-only values; the private constructor means
 * instances come only from Done, WrongCurrentPassword or Refused.
 */
namespace belmetro.core.Server;

/// <summary>
/// What a password change decided, kept apart from deciding it.
/// </summary>
public sealed class PasswordChange
{
    private PasswordChange(bool changed, bool currentPasswordWrong, string? message)
    {
        Changed = changed;
        CurrentPasswordWrong = currentPasswordWrong;
        Message = message;
    }

    public bool Changed { get; }
    public bool CurrentPasswordWrong { get; }
    public string? Message { get; }

    /// <summary>
    /// Refused keeps CurrentPasswordWrong false, so a rule-based refusal is told apart from a wrong
    /// current password, though both report Changed false.
    /// </summary>
    public static PasswordChange Refused(string reason) => new(changed: false, currentPasswordWrong: false, message: reason);
    public static PasswordChange Done { get; } = new(changed: true, currentPasswordWrong: false, message: "Password changed");
    public static PasswordChange WrongCurrentPassword { get; } =
        new(changed: false, currentPasswordWrong: true, message: "The current password is wrong");
}
