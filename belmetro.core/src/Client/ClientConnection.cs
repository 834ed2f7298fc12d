/*
 * Holds the state of one side of a tunnel connection: the MessageSocket that carries its messages,
 * validation and connection flags, a reconnection counter, connection and heartbeat times, the
 * local RSA key pair, the peer's public key, the pending tunnel request and a handshake-reply
 * flag. Every member is a settable property, so other code drives each state change.
 */
using System;
using belmetro.core.Common;
using belmetro.core.CommunicationObjects;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Client
{
    /// <summary>
    /// Working object of the server-side or client side. Holds the connection and all info about it.
    /// </summary>
    internal class ClientConnection
    {
        public MessageSocket ServerConnection { get; set; }

        public bool IsValidated { get; set; }

        public bool IsConnected { get; set; }

        public int ReconnectionAttempts { get; set; }

        public DateTime ConnectionTime { get; set; }

        public RsaCrypto.RsaKeys? ClientRsaKeys { get; set; }

        public string? ServerPublicRsaKey { get; set; }

        public bool HandshakeReplyTaken { get; set; }

        public TunnelInitObject? Request { get; set; }

        public DateTime HeartbeatSent { get; set; }

        public ClientConnection(int blockSize)
        {
            IsValidated = false;
            IsConnected = false;
            ConnectionTime = DateTime.MinValue;
            ServerConnection = new MessageSocket(blockSize, "Client");
        }

        /// <summary>
        /// Wraps a socket that already exists instead of creating one; the other properties keep
        /// their defaults.
        /// </summary>
        public ClientConnection(MessageSocket conn)
        {
            ServerConnection = conn;
            IsValidated = false;
        }
    }
}
