namespace belmetro.server.hosting;

/// <summary>Something that was asked for does not exist.</summary>
public sealed class NotFoundException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is kept.
    /// </summary>
    public NotFoundException(string message) : base(message) { }
}
