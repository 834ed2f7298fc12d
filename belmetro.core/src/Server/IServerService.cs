/*
 * Contract for a versioned server service that handles messages addressed to its ServiceId.
 */
using belmetro.core.Common;

namespace belmetro.core.Server;

public interface IServerService
{
    ushort ServiceId { get; }
    uint MinVersion { get; }
    uint MaxVersion { get; }
    void Handle(Message message, ServerSessionObject session, ServiceChannel channel, uint version);
}
