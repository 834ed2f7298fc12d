namespace belmetro.core.Common.Udp;

/// <summary>
/// Byte values are the packet type on the wire and must not change.
/// </summary>
internal enum UdpPacketType : byte
{
    Syn     = 0x01,  // Client→Server: request connection
    SynAck  = 0x02,  // Server→Client: acknowledge, confirm session context
    Data    = 0x03,  // Either direction: reliable data packet
    Ack     = 0x04,  // Either direction: acknowledges receipt of a data packet
    Fin     = 0x05,  // Either direction: graceful disconnect
    Ping    = 0x06,  // Either direction: measure RTT without sending application data
}
