/*
 * Exposes a delegate as a service: the id and version range are stored as given, and each Handle
 * call passes all four arguments straight to that delegate.
 */
using System;
using belmetro.core.Common;

namespace belmetro.core.Server;

/// <summary>A service whose handling is a delegate.</summary>
public sealed class ServerService : IServerService
{
    private readonly Action<Message, ServerSessionObject, ServiceChannel, uint> _handle;

    public ServerService(ushort serviceId, uint minVersion, uint maxVersion,
        Action<Message, ServerSessionObject, ServiceChannel, uint> handle)
    {
        ServiceId = serviceId;
        MinVersion = minVersion;
        MaxVersion = maxVersion;
        _handle = handle;
    }

    public ushort ServiceId { get; }
    public uint MinVersion { get; }
    public uint MaxVersion { get; }

    /// <summary>
    /// The version arrives as the caller passed it; nothing here compares it with MinVersion or
    /// MaxVersion.
    /// </summary>
    public void Handle(Message message, ServerSessionObject session, ServiceChannel channel, uint version) =>
        _handle(message, session, channel, version);
}
