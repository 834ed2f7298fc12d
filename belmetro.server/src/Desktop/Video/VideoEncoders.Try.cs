using System.Runtime.Versioning;
using belmetro.core.Utils;

namespace belmetro.server.Desktop.Video;

// The encoders VideoEncoders.Create tries: FFmpeg's by name, and VideoToolbox on a Mac. A name that
// failed to start once is not tried again in this process, since starting one can take a while.
public static partial class VideoEncoders
{
    private static IVideoEncoder? TryFfmpeg(string encoderName, VideoCodec codec, int width, int height, int framesPerSecond,
        List<string> tried, int qualityStep)
    {
        lock (FailedLock)
            if (Failed.Contains(encoderName))
            {
                tried.Add(encoderName);
                return null;
            }
        try
        {
            return new FfmpegVideoEncoder(encoderName, codec, width, height, framesPerSecond, qualityStep: qualityStep);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or DllNotFoundException or EntryPointNotFoundException)
        {
            // An odd size is this frame's, not the encoder's: only other failures are remembered.
            if (ex is not ArgumentException)
                lock (FailedLock) Failed.Add(encoderName);
            tried.Add(encoderName);
            return null;
        }
    }

    private static IVideoEncoder? TryVideoToolbox(VideoCodec codec, int width, int height, int framesPerSecond, List<string> tried, int qualityStep)
    {
        if (!OperatingSystem.IsMacOS()) return null;
        return Start(codec, width, height, framesPerSecond, tried, qualityStep);

        [SupportedOSPlatform("macos")]
        static IVideoEncoder? Start(VideoCodec codec, int width, int height, int framesPerSecond, List<string> tried, int qualityStep)
        {
            try { return new VideoToolboxEncoder(codec, width, height, framesPerSecond, qualityStep); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or DllNotFoundException or EntryPointNotFoundException)
            {
                tried.Add("VideoToolbox " + VideoCodecInfo.NameOf(codec));
                return null;
            }
        }
    }
}
