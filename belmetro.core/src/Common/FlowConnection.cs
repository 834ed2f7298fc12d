/*
 * Pairs a message socket with optional RSA keys, the receiver's public key and a confirmation
 * flag.
 */
using belmetro.core.Utils.Crypto;

namespace belmetro.core.Common;

public class FlowConnection
{
    public required MessageSocket Connection { get; set; }
    public RsaCrypto.RsaKeys? RsaKeys { get; set; }
    public string? ReceiverPublicRsaKey { get; set; }
    public bool Confirmed { get; set; }
}
