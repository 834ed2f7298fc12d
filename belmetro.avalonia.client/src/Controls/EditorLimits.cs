/*
 * Chooses how much of a file the editor handles, first from its byte size and then from its
 * longest line, and formats byte counts for display. ForText can only keep or raise the mode
 * ForSize gives.
 */
using System;

namespace belmetro.avalonia.client.Controls;

/// <summary>How much of a file the editor takes on, in rising order: the limits compare them.</summary>
public enum EditorMode
{
    Normal,
    Larger,
    Reduced,
    Viewer
}

public static class EditorLimits
{
    public const long NormalBytes = 5L * 1024 * 1024;
    public const long LargerBytes = 15L * 1024 * 1024;
    public const long FullLoadBytes = 25L * 1024 * 1024;
    public const int LongLineChars = 5000;
    public const int ExtremeLineChars = 1000000;
    public const int ReducedUndoSteps = 100;
    public const int ViewerChunkBytes = 256 * 1024;
    public const int ViewerMaxChunks = 4;
    public const int ViewerLineBreakChars = 4000;
    public const int BigFileRowChars = 8000;

    /// <summary>
    /// The thresholds are inclusive: exactly 5 MiB stays Normal, 10 MiB gives Larger, 20 MiB gives
    /// Reduced, and anything past 25 MiB gives Viewer.
    /// </summary>
    public static EditorMode ForSize(long size) =>
        size <= FullLoadBytes
            ? size <= LargerBytes ? (size <= NormalBytes ? EditorMode.Normal : EditorMode.Larger) : EditorMode.Reduced
            : EditorMode.Viewer;

    /// <summary>
    /// For example, a 6000-character line lifts Normal or Larger to Reduced, and a line past a
    /// million characters turns any mode into Viewer.
    /// </summary>
    public static EditorMode ForText(EditorMode bySize, int longestLine) =>
        longestLine <= ExtremeLineChars
            ? longestLine <= LongLineChars || bySize >= EditorMode.Reduced ? bySize : EditorMode.Reduced
            : EditorMode.Viewer;

    public static int LongestLine(string text)
    {
        int start = 0, maximum = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // A CRLF pair ends a line twice, but the empty span between the two characters
            // measures zero, so the maximum is unaffected.
            if (text[i] == '\n' || text[i] == '\r')
            {
                maximum = Math.Max(maximum, i - start);
                start = i + 1;
            }
        }
        // Counts the last line, which has no break after it; empty text gives 0.
        return Math.Max(maximum, text.Length - start);
    }

    /// <summary>
    /// For example, 1536 gives "1.5 KB", and values under 1024 print as whole bytes.
    /// </summary>
    public static string Size(long bytes) => bytes >= 1024 ? bytes >= 1024 * 1024 ? bytes >= 1024L * 1024 * 1024
        ? $"{bytes / 1024.0 / 1024.0 / 1024.0:0.##} GB" : $"{bytes / 1024.0 / 1024.0:0.#} MB"
        : $"{bytes / 1024.0:0.#} KB" : $"{bytes} bytes";
}
