namespace belmetro.core.Utils;

/// <summary>
/// The video codecs both ends of the desktop channel know, in the order they are preferred, and
/// what one machine can do with each.
/// </summary>
public static class VideoCodecInfo
{
    /// <summary>Best first: AV1, then HEVC, then H.264.</summary>
    public static IReadOnlyList<VideoCodec> Codecs { get; } = [VideoCodec.Av1, VideoCodec.Hevc, VideoCodec.H264];

    /// <summary>The codec's name as people know it.</summary>
    public static string NameOf(VideoCodec codec) => codec switch
    {
        VideoCodec.Av1 => "AV1",
        VideoCodec.Hevc => "HEVC",
        VideoCodec.H264 => "H.264",
        _ => codec.ToString(),
    };

    /// <summary>Whether a machine codes <paramref name="Codec"/>, on its graphics card or not, and
    /// what with (or why not).</summary>
    public sealed record Capability(VideoCodec Codec, bool Available, bool Gpu, string Detail);
}
