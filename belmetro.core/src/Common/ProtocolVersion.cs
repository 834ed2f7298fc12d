namespace belmetro.core.Common;

/// <summary>
/// The versions of the daemon-application protocol that this build speaks.
/// </summary>
public static class ProtocolVersion
{
    public const uint Major = 1;
    public const uint Minor = 0;
    /// <summary>
    /// Offered and Speaks use this as the lower bound of the range, so raising it drops every older
    /// major version from the range.
    /// </summary>
    public const uint OldestMajor = 1;

    /// <summary>Test seam: what <see cref="Offered"/> returns instead, or null for the real range. Never set in production.</summary>
    internal static (uint Minimum, uint Maximum)? OfferedForTests;

    /// <summary>The version of this build as major.minor.</summary>
    public static string Current => $"{Major}.{Minor}";

    /// <summary>The range of versions this build offers.</summary>
    public static (uint Minimum, uint Maximum) Offered => OfferedForTests ?? (OldestMajor, Major);

    /// <summary>
    /// The version named in the handshake, when the two sides speak a common one: the newest of this
    /// build's range that the peer's range also names. Null names no common version, and both sides
    /// must refuse to continue.
    /// </summary>
    public static uint? Choose(uint min, uint max)
    {
        // An inverted range from the peer names no version at all.
        if (min > max) return null;
        // Example: the peer offers 1 to 3 and this build's Major is 1, so the answer is 1; the
        // peer offers 2 to 3, so Math.Max(2, 1) is 2, which is above 1, and the answer is null.
        var newest = Math.Min(max, Major);
        return Math.Max(min, OldestMajor) <= newest ? newest : null;
    }

    /// <summary>True when this build speaks the given version.</summary>
    public static bool Speaks(uint version) => version >= OldestMajor && version <= Major;

    /// <summary>
    /// One sentence for the person who has to act: names the speaker's version range, ours, and the
    /// direction the difference lies. <paramref name="verified"/> is false until the peer has proven
    /// its identity, and says so.
    /// </summary>
    public static string Describe(uint min, uint max, string peer, bool verified = true)
    {
        // Only the peer's own range appears in the sentence; ours is always stated as Major alone.
        var speaks = min == max ? $"protocol {min}" : $"protocol {min} to {max}";
        var ours = $"protocol {Major}";
        // The branches are checked in this order: a 0..0 range means the peer sent no version,
        // before the inverted and newer-or-older checks, and the last branch covers ranges that
        // overlap ours.
        var reason = min == 0 && max == 0
            ? $"The {peer} does not state a protocol version, so it is older than this build ({ours}). Update the {peer}."
            : min > max
                ? $"The {peer} states a protocol version range this build ({ours}) does not understand."
                : min > Major
                    ? $"The {peer} speaks {speaks}, which is newer than this build ({ours}). Update this program."
                    : max < Major
                        ? $"The {peer} speaks {speaks}, which is older than this build ({ours}). Update the {peer}."
                        : $"The {peer} speaks {speaks}, as this build does ({ours}), yet the versions offered were refused.";
        // Until the peer is verified, its stated range could have been altered on the way, so the
        // sentence warns about that.
        return verified ? reason : reason + $" (The {peer} has not proven its identity, so this could not be checked; if it should be up to date, someone may be interfering with the connection.)";
    }
}
