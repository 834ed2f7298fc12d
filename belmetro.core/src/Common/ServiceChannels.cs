namespace belmetro.core.Common;

/// <summary>
/// The set of services a session carries: one object per identifier, pulled from an established
/// transport. Service 0 is the session's own, already reachable as the transport.
/// </summary>
internal sealed class ServiceChannels
{
    private readonly IMessageTransport _transport;
    private readonly Dictionary<ushort, ServiceChannel> _channels = [];

    /// <param name="transport">The established transport the services frame over.</param>
    public ServiceChannels(IMessageTransport transport) => _transport = transport;

    /// <summary>
    /// The channel for a service, created on first use and the same object ever after.
    /// </summary>
    /// <exception cref="ArgumentException">Service 0 is the session's own control traffic; no
    /// application sends on it.</exception>
    public ServiceChannel For(ushort serviceId)
    {
        // Service 0 is refused here, so callers cannot get a second object that frames control
        // traffic.
        if (serviceId == 0)
            throw new ArgumentException("Service 0 is the session's own control traffic; no application sends on it.", nameof(serviceId));
        // The lock keeps two threads asking first for the same id from creating two channels for
        // it.
        lock (_channels) return _channels.TryGetValue(serviceId, out var channel) ? channel : _channels[serviceId] = new ServiceChannel(_transport, serviceId);
    }
}
