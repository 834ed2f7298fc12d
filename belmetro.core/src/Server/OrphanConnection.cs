using System.Net;
using belmetro.core.Common;
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Server;

class OrphanConnection
{
    /// <summary>
    /// Volatile because it is written and read from different threads without a lock.
    /// </summary>
    public volatile bool HasSpoken;
    public required MessageSocket Connection { get; set; }
    public DateTime ActivityTime { get; set; }
    /// <summary>
    /// Local time, set once when the object is built. It is not comparable with the UTC times used
    /// by LoginThrottle.
    /// </summary>
    public DateTime ArrivalTime { get; } = DateTime.Now;
    public string? SessionId { get; set; }
    public RsaCrypto.RsaKeys? RsaKeys { get; set; }
    public string? ClientPublicRsaKey { get; set; }
    public byte[]? JoinChallenge { get; set; }
    public IReadOnlyDictionary<ushort, uint> Services { get; set; } = new Dictionary<ushort, uint>();

    public bool HandshakeStarted { get; set; }
    public bool CredentialsTried { get; set; }
    public IPAddress? RemoteAddress { get; set; }

    /// The login verdict asked for a password change.
    public bool MustChangePassword { get; set; }

    /// Which addresses count as one requester in the per-address pending limit.
    public required string AddressGroup { get; set; }
}
