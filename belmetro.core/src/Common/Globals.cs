namespace belmetro.core.Common;

public static class Globals
{
    /// <summary>
    /// Partition size unit, used as given; it is not tied to the socket buffer size.
    /// </summary>
    public const int PARTITION_SIZE = 200;

    /// <summary>
    /// Maximum number of connections allowed per belmetro session.
    /// </summary>
    public const int MaxConnectionsPerSession = 10;

    /// <summary>
    /// Default number of connections used when no count is specified.
    /// </summary>
    public const int DefaultConnectionsPerSession = 3;
}
