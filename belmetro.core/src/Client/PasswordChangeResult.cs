namespace belmetro.core.Client;

/// <summary>The server's word on a change of password, or why there was none.</summary>
public sealed record PasswordChangeResult(bool Changed, string Message);
