using System;
using System.Collections.Generic;
using System.Linq;
using belmetro.core.Utils;

namespace belmetro.server.Desktop.Video;

public static partial class VideoEncoders
{
    private static readonly Dictionary<VideoCodec, string[]> Hardware = new()
    {
        [VideoCodec.Av1] = ["av1_nvenc", "av1_qsv", "av1_amf", "av1_vaapi"],
        [VideoCodec.Hevc] = ["hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_vaapi"],
        [VideoCodec.H264] = ["h264_nvenc", "h264_qsv", "h264_amf", "h264_vaapi"],
    };
    /// <summary>
    /// Neither this set nor its lock is read anywhere in this file.
    /// </summary>
    private static readonly HashSet<string> Failed = new();
    private static readonly object FailedLock = new();

    /// <summary>
    /// Whether encoders on a graphics card are tried; on by default.
    /// </summary>
    public static bool UseHardware { get; set; } = true;

    /// <summary>
    /// Whether H.264 in software (libx264, libopenh264) is tried as a last resort; off by default.
    /// </summary>
    public static bool AllowSoftwareH264 { get; set; }
    private static readonly object ProbeLock = new();
    /// <summary>
    /// Stored together with the two settings it was probed under, so a change of either forces a
    /// new probe.
    /// </summary>
    private static (bool Hardware, bool H264, IReadOnlyList<VideoCodecInfo.Capability> Capabilities)? _probed;

    /// <summary>
    /// The first encoder that starts for a codec in <paramref name="viewerTakes"/>: each codec on a
    /// graphics card, then SVT-AV1, then H.264 in software when allowed. Each
    /// <paramref name="qualityStep"/> lowers the quality a rung. Null, with the reason in
    /// <paramref name="why"/>, when none starts.
    /// </summary>
    public static IVideoEncoder Create(IReadOnlyCollection<VideoCodec> viewerTakes, int width, int height,
        int framesPerSecond, int av1Quality, out string why, int qualityStep = 0)
    {
        var tried = new List<string>();
        if (UseHardware)
            foreach (var codec in VideoCodecInfo.Codecs)
                if (Contains(viewerTakes, codec))
                {
                    // On a Mac, VideoToolbox first for anything but AV1.
                    if (OperatingSystem.IsMacOS() && codec != VideoCodec.Av1
                        && TryVideoToolbox(codec, width, height, framesPerSecond, tried, qualityStep) is { } onMac)
                    {
                        why = null;
                        return onMac;
                    }
                    if (Ffmpeg.Loaded)
                        foreach (var name in Hardware[codec])
                            if (TryFfmpeg(name, codec, width, height, framesPerSecond, tried, qualityStep)
                                    is { } hardware)
                            {
                                why = null;
                                return hardware;
                            }
                }

        // AV1 in software, after every card.
        if (Contains(viewerTakes, VideoCodec.Av1) && SvtAv1Encoder.Version != null)
            try
            {
                why = null;
                // Each rung raises the quantiser by 6, up to AV1's 63.
                return new SvtAv1Encoder(width, height,
                    Math.Min(63, av1Quality + 6 * Math.Max(0, qualityStep)), framesPerSecond: framesPerSecond);
            }
            catch (InvalidOperationException)
            {
                tried.Add("SVT-AV1");
            }

        if (AllowSoftwareH264 && Ffmpeg.Loaded && Contains(viewerTakes, VideoCodec.H264))
            foreach (var name in new[] { "libx264", "libopenh264" })
                if (TryFfmpeg(name, VideoCodec.H264, width, height, framesPerSecond, tried, qualityStep) is { } software)
                {
                    why = null;
                    return software;
                }

        // Why nothing started.
        var skipped = new List<string>();
        // On a Mac VideoToolbox runs without FFmpeg, so its absence is not given as a reason
        // there.
        if (!Ffmpeg.Loaded && !OperatingSystem.IsMacOS())
            skipped.Add("no FFmpeg (libavcodec) for a graphics card's encoders");
        if (Contains(viewerTakes, VideoCodec.Av1) && SvtAv1Encoder.Version == null)
            skipped.Add("no SVT-AV1 2.0 or later");
        var triedText = tried.Count > 0 ? "tried " + string.Join(", ", tried) + ": none started" : string.Empty;
        why = string.Join("; ", new[] { triedText }.Concat(skipped).Where(part => part.Length > 0));
        // Reached when the viewer takes no codec this machine has any encoder for.
        if (why.Length == 0) why = "no encoder here for what the viewer decodes";
        return null;
    }

    /// <summary>
    /// The codecs this machine can send, found by trying <see cref="Create"/> for each one on its
    /// own at 1280x720 and 60 frames a second. Kept until the hardware or software H.264 setting
    /// changes.
    /// </summary>
    public static IReadOnlyList<VideoCodecInfo.Capability> Capabilities()
    {
        // Create is heavy and touches native encoders, so probes are serialised and only one runs
        // at a time.
        lock (ProbeLock)
        {
            if (_probed is { } recorded && recorded.Hardware == UseHardware && recorded.H264 == AllowSoftwareH264)
                return recorded.Capabilities;
            var probed = new List<VideoCodecInfo.Capability>();
            foreach (var codec in VideoCodecInfo.Codecs)
            {
                // Each codec alone, so a codec that fails is not hidden by a fallback to another.
                var encoder = Create(new[] { codec }, 1280, 720, 60, 30, out var why);
                try
                {
                    probed.Add(encoder == null
                        ? new VideoCodecInfo.Capability(codec, false, false, Short(why))
                        : new VideoCodecInfo.Capability(codec, true, encoder.Name.EndsWith("(GPU)", StringComparison.Ordinal),
                            encoder.Name));
                }
                finally
                {
                    encoder?.Dispose();
                }
            }
            _probed = (UseHardware, AllowSoftwareH264, probed);
            return probed;
        }
    }

    /// <summary>
    /// Cut to 200 characters so a long list of tried encoders stays short in the capability.
    /// </summary>
    private static string Short(string why) => string.IsNullOrEmpty(why) ? "none here" : why[..Math.Min(200, why.Length)];

    private static bool Contains(IReadOnlyCollection<VideoCodec> codecs, VideoCodec codec)
    {
        foreach (var candidate in codecs)
            if (candidate == codec) return true;
        return false;
    }
}
