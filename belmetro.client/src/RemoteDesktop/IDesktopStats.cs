namespace belmetro.client.RemoteDesktop;

/// <summary>Per-frame stats exposed by a desktop backend, so one stats panel
/// can read any backend.</summary>
public interface IDesktopStats
{
    /// <summary>Frames rendered so far.</summary>
    long Frames { get; }
    /// <summary>Codec/format of the most recent frame.</summary>
    string Codec { get; }
    /// <summary>Last frame decode time in ms.</summary>
    double DecodeMs { get; }

    /// <summary>
    /// Null when unknown.
    /// </summary>
    double? PictureDelayMs { get; }

    /// <summary>
    /// Null when unknown.
    /// </summary>
    double? SoundDelayMs { get; }

    /// <summary>Null while unknown or when this backend doesn't know.</summary>
    double? ServerCodeMs => null;

    /// <summary>Null when unknown.</summary>
    double? ServerFrameAgeMs => null;
}
