using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace belmetro.core.Server;

/// <summary>
/// Slows guessing. Failures are counted for the address and, separately, for
/// the user being signed in to. The first stops one machine walking a list. The
/// second holds an attacker who changes address on every attempt. A lockout on
/// either side turns the attempt away. The counts are kept in memory only.
/// </summary>
public sealed class LoginThrottle
{
    private sealed class Entry
    {
        public int Failures;
        public DateTime LastFailure;
        public DateTime LockedUntil;
        public int InFlight;

        /// Until when this entry is worth keeping. A held lockout may be later
        /// than the attempt that earned it, so it counts from the later of the
        /// two rather than from the failure alone.
        public DateTime Expires(TimeSpan window) =>
            (LastFailure > LockedUntil ? LastFailure : LockedUntil) + window;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// How many failures go unpunished.
    public int FreeFailures { get; set; } = 5;

    /// The wait after the first punished failure; each one after it doubles.
    public TimeSpan FirstLockout { get; set; } = TimeSpan.FromSeconds(30);

    /// The ceiling on a held lockout, so the account still comes back without
    /// anyone's help.
    public TimeSpan MaxLockout { get; set; } = TimeSpan.FromMinutes(15);

    /// A quiet stretch this long forgives everything.
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(15);

    /// Bounds memory if the address keys are ever spread across an IPv6 subnet.
    public int MaxEntries { get; set; } = 50000;

    /// <summary>
    /// Returns false when the address or the user has to wait. Call this before
    /// reading the account at all, so the answer costs the attacker nothing.
    /// </summary>
    public bool TryBegin(IPAddress address, string user) => TryBegin(address, user, out _);

    /// <summary>
    /// Reports whether the address or the user is held by a lockout. An attempt
    /// made during a lockout counts as another failure for the address.
    /// </summary>
    public bool TryBegin(IPAddress address, string user, out bool lockedOut)
    {
        // Every entry's times are measured from this one reading, so they all agree within a call.
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // Trimmed before the lookups, so the two entries fetched next cannot be evicted under
            // this call.
            KeepBounded(now);
            var addr = Current(AddressKey(address), now);
            var acct = Current(UserKey(user), now);

            // A lockout on either side blocks the attempt, but only the address is charged for it.
            // Attempts aimed at a locked user therefore never push that user's lockout further
            // out.
            lockedOut = addr.LockedUntil > now || acct.LockedUntil > now;
            if (lockedOut)
            {
                Count(addr, now);
                return false;
            }
            // Caps parallel attempts, so a burst sent at once cannot get more guesses through than
            // the failures left before a lockout.
            if (!HasRoom(addr, now) || !HasRoom(acct, now))
            {
                return false;
            }
            // Each true return takes one draw on both entries. The caller must release it through
            // Finish or Abandon, or HasRoom stays short.
            addr.InFlight++;
            acct.InFlight++;
            return true;
        }
    }

    /// No more attempts may be in flight at once than there are failures left
    /// before a lockout, but always at least one.
    private bool HasRoom(Entry entry, DateTime now)
    {
        if (entry.LockedUntil > now)
        {
            return false;
        }
        var left = FreeFailures - entry.Failures;
        // With FreeFailures 5 and 3 failures, 2 attempts may be in flight. At 7 failures, outside
        // a lockout, it is still 1.
        return entry.InFlight < Math.Max(1, left);
    }

    /// <summary>
    /// Releases every draw this attempt took without counting anything.
    /// </summary>
    public void Abandon(IPAddress address, string user)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            var addr = Current(AddressKey(address), now);
            var acct = Current(UserKey(user), now);
            // Floored at zero so an extra release cannot make room for later attempts.
            addr.InFlight = Math.Max(0, addr.InFlight - 1);
            acct.InFlight = Math.Max(0, acct.InFlight - 1);
        }
    }

    /// <summary>
    /// Records the outcome. Success clears the account's count but leaves the
    /// address's own record to be forgiven by time. Only an attempt that reached
    /// the account is counted; the caller decides that.
    /// </summary>
    public void Finish(IPAddress address, string user, bool succeeded)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            var addr = Current(AddressKey(address), now);
            var acct = Current(UserKey(user), now);
            addr.InFlight = Math.Max(0, addr.InFlight - 1);
            acct.InFlight = Math.Max(0, acct.InFlight - 1);

            if (succeeded)
            {
                acct.Failures = 0;
                acct.LockedUntil = DateTime.MinValue;
            }
            else
            {
                Count(addr, now);
                Count(acct, now);
            }
            // Trimmed after counting, since new failures may have added entries.
            KeepBounded(now);
        }
    }

    private Entry Current(string key, DateTime now)
    {
        // An entry with attempts in flight is never replaced, so its count and draws survive an
        // expiry in the middle of an attempt.
        if (!_entries.TryGetValue(key, out var entry) ||
            (entry.InFlight == 0 && now > entry.Expires(Window)))
        {
            _entries[key] = entry = new Entry();
        }
        return entry;
    }

    private void Count(Entry entry, DateTime now)
    {
        entry.Failures++;
        entry.LastFailure = now;
        if (entry.Failures >= FreeFailures)
        {
            // Doubling from the first lockout, capped both by the tenth
            // doubling and by MaxLockout itself. The exponent is small enough
            // that Pow cannot overflow, which is why there is no limit on how
            // many failures have gone by.
            var steps = Math.Min(entry.Failures - FreeFailures, 10);
            // With the defaults the fifth failure holds 30 s, the sixth 60 s and the ninth 480 s.
            // The tenth would be 960 s and is cut to the 900 s MaxLockout.
            var held = Math.Min(FirstLockout.TotalSeconds * Math.Pow(2, steps),
                                MaxLockout.TotalSeconds);
            entry.LockedUntil = now + TimeSpan.FromSeconds(held);
        }
    }

    private void KeepBounded(DateTime now)
    {
        // Prune runs only once the cap is reached, so the full scan is not paid on every call.
        if (_entries.Count < MaxEntries) return;
        Prune(now);
        // Evict the soonest to expire first, skipping entries with attempts in
        // flight. What is evicted may still be inside its lockout.
        if (_entries.Count < MaxEntries) return;
        // Cuts down to three quarters of the cap. With 50000 it removes up to 12500 entries. When
        // Take gets zero or less, nothing is removed.
        foreach (var stale in _entries.Where(pair => pair.Value.InFlight == 0)
                                      .OrderBy(pair => pair.Value.Expires(Window))
                                      .Take(_entries.Count - MaxEntries * 3 / 4)
                                      .Select(pair => pair.Key).ToList())
        {
            _entries.Remove(stale);
        }
    }

    private void Prune(DateTime now)
    {
        var stale = new List<string>();
        foreach (var pair in _entries)
        {
            if (pair.Value.InFlight == 0 && now > pair.Value.Expires(Window))
            {
                stale.Add(pair.Key);
            }
        }
        foreach (var key in stale)
        {
            _entries.Remove(key);
        }
    }

    private static string AddressKey(IPAddress address) => "ip:" + AddressGroup.Of(address);

    private static string UserKey(string user)
    {
        // Trimmed and lower-cased, so " Bob" and "bob" share one count, and null counts as the
        // empty name. Only the hash is kept as the key.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((user ?? string.Empty).Trim().ToLowerInvariant()));
        return "user:" + Convert.ToHexString(bytes);
    }
}
