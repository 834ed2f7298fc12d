/*
 * Video codecs, numbered in declaration order: Av1 0, Hevc 1, H264 2.
 */
namespace belmetro.core.Utils;

public enum VideoCodec
{
    Av1,
    Hevc,
    H264
}
