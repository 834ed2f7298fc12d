using System;
using belmetro.core.Utils.Crypto;

namespace belmetro.server.Hosting
{
    /// <summary>
    /// Configuration for embedding the relay server. Every property has a
    /// usable default; the caller is responsible for parsing command line or
    /// other settings into an instance, and this type never reads the environment.
    /// </summary>
    public sealed class ServerOptions
    {
        /// <summary>Listener port; null = the default.</summary>
        public int? FilePort { get; set; }

        /// <summary>Admin API port; null = the default.</summary>
        public int? AdminPort { get; set; }

        /// <summary>Whether the embedded admin API listens.</summary>
        public bool EnableAdmin { get; set; } = true;

        /// <summary>Server identity.</summary>
        public ServerIdentity? Identity { get; set; }

        /// <summary>Idle timeout; null = the default.</summary>
        public TimeSpan? IdleTimeout { get; set; }
    }
}
