using System;

namespace belmetro.client.Remote;

/// <summary>Thrown when a remote operation reports failure.</summary>
public sealed class RemoteOperationException : Exception
{
    /// <summary>
    /// Carries the remote side's failure message.
    /// </summary>
    public RemoteOperationException(string message) : base(message) { }
}

/// <summary>Thrown when the remote transfer has been lost mid-way.</summary>
public sealed class ConnectionLostException : Exception
{
    /// <summary>
    /// Kept separate from RemoteOperationException so callers can tell a dropped connection from a
    /// reported failure.
    /// </summary>
    public ConnectionLostException(string message) : base(message) { }
}
