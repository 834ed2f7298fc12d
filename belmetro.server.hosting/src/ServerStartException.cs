using System;

namespace belmetro.server.hosting;

/// <summary>
/// Marker exception for bounded startup failure of one control-plane host attempt.
/// </summary>
public sealed class ServerStartException : Exception
{
    /// <summary>
    /// The sole constructor, so each throw passes along its underlying cause.
    /// </summary>
    public ServerStartException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
