/*
 * Wraps a message for sending, with its bytes held either in MessageData or in a pooled byte array
 * lease. The lease is reference-counted: SetLease starts the count at one, TryAcquireLease adds
 * holders and ReleaseLease drops them. The array goes back to the shared pool at zero. A static
 * counter tracks leases not yet returned.
 */
using System.Buffers;
using System.Threading;

namespace belmetro.core.Common;

public class CreatedMessage
{
    public byte[]? MessageData { get; set; }
    public required Message Msg { get; set; }
    public long Key { get; set; }
    public uint SendId { get; set; }
    public uint? MessageReference { get; set; }
    public bool HasKey { get; set; }
    public bool IsResend { get; set; }

    internal byte[]? Lease { get; private set; }
    internal int LeaseLength { get; private set; }

    /// <summary>
    /// A pooled array can be longer than its data, so leased messages report LeaseLength.
    /// </summary>
    public int Length => Lease != null ? LeaseLength : MessageData?.Length ?? 0;
    internal int CountedLength { get; set; }

    int _leaseRefs;
    int _leaseSent;

    static long _leasesOutstanding;
    public static long LeasesOutstanding => Interlocked.Read(ref _leasesOutstanding);

    internal void SetLease(byte[] lease, int length)
    {
        Interlocked.Increment(ref _leasesOutstanding);
        Lease = lease;
        LeaseLength = length;
        _leaseRefs = 1;
    }

    internal bool HasLease => Lease != null;

    /// <summary>
    /// The loop never raises a count that has reached zero, so a returned array is never reused.
    /// </summary>
    internal bool TryAcquireLease()
    {
        // Interlocked increment, but only while > 0
        int current;
        do
        {
            current = Volatile.Read(ref _leaseRefs);
            if (current <= 0) return false;
        }
        while (Interlocked.CompareExchange(ref _leaseRefs, current + 1, current) != current);
        return true;
    }

    internal void ReleaseLease()
    {
        if (Interlocked.Decrement(ref _leaseRefs) == 0)
        {
            ArrayPool<byte>.Shared.Return(Lease!);
            Interlocked.Decrement(ref _leasesOutstanding);
        }
    }

    internal void LeaseSent()
    {
        // The exchange lets only the first call drop the starting reference.
        if (Interlocked.Exchange(ref _leaseSent, 1) == 0)
            ReleaseLease();
    }
}
