using belmetro.core.Utils;

namespace belmetro.client.Desktop;

/// <summary>The video this machine decodes: AV1 through dav1d, and H.264 and HEVC through
/// VideoToolbox on a Mac.</summary>
public static class VideoDecoders
{
    /// <summary>The codecs there is a decoder for here, best first.</summary>
    public static IReadOnlyList<VideoCodec> Available =>
        VideoCodecInfo.Codecs.Where(codec => Describe(codec) is not null).ToList();

    /// <summary>What would decode <paramref name="codec"/> here, or null when nothing does.</summary>
    public static string? Describe(VideoCodec codec)
    {
        if (codec == VideoCodec.Av1) return Dav1dDecoder.Available(out _) ? $"dav1d {Dav1dDecoder.Version} (CPU)" : null;
        return OperatingSystem.IsMacOS() && VideoToolboxDecoder.Available(codec, out _) ? "VideoToolbox" : null;
    }

    /// <summary>A decoder for <paramref name="codec"/>, or null with the reason.</summary>
    public static IVideoDecoder? Create(VideoCodec codec, out string why)
    {
        try
        {
            if (codec == VideoCodec.Av1)
            {
                if (!Dav1dDecoder.Available(out var missing)) { why = missing ?? "no AV1 decoder"; return null; }
                why = string.Empty;
                return new Dav1dDecoder();
            }
            if (OperatingSystem.IsMacOS())
            {
                if (VideoToolboxDecoder.Available(codec, out why)) return new VideoToolboxDecoder(codec);
                return null;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            why = ex.Message;
            return null;
        }
        why = $"no {VideoCodecInfo.NameOf(codec)} decoder here";
        return null;
    }
}
