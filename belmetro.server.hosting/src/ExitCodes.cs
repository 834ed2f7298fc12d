namespace belmetro.server.hosting;

/// <summary>The codes a command ends with.</summary>
public static class ExitCodes
{
    /// <summary>
    /// Usage (2) means bad arguments; CannotStart (3) means the server failed while starting.
    /// </summary>
    public const int Ok = 0;
    public const int Failed = 1;
    public const int Usage = 2;
    public const int CannotStart = 3;
    public const int NotPrivileged = 4;
    public const int NotFound = 5;
}
