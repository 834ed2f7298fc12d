namespace belmetro.client.Rdp.Wire;

/// <summary>
/// More than one screen, asked for in the client's own terms.
/// </summary>
/// <remarks>
/// <para>
/// A multi-display session is asked for with a monitor block after the rest of the
/// client data. With one display or none, or with more than <see cref="MaxMonitors"/>,
/// no block is written.
/// </para>
/// </remarks>
public static class MonitorData
{
    /// <summary>How many monitors the session can aim at</summary>
    public const int MaxMonitors = 16;

    /// <summary>A monitor that takes the primary role onto itself</summary>
    private const uint MonitorPrimary = 0x1;

    /// <summary>CS_MONITOR, the client monitor data block's type</summary>
    private const ushort CsMonitor = 0xC005;

    /// <summary>
    /// Moves the displays so that the primary's corner is at zero, and measures the
    /// rectangle that bounds them all.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Positions stay signed: a display to the left of or above the primary keeps
    /// negative coordinates. When no display is marked primary, the first one is taken.
    /// </para>
    /// </remarks>
    public static (IReadOnlyList<MonitorDef> monitors, int width, int height) Normalize(
        IReadOnlyList<MonitorDef> monitors)
    {
        // An empty list gives a zero-sized desktop instead of reading a primary that is not there.
        if (monitors.Count == 0)
        {
            return ([], 0, 0);
        }

        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = int.MinValue;
        var bottom = int.MinValue;

        foreach (var monitor in monitors)
        {
            left = Math.Min(left, monitor.Left);
            top = Math.Min(top, monitor.Top);
            right = Math.Max(right, monitor.Right);
            bottom = Math.Max(bottom, monitor.Bottom);
        }

        // Only the first display marked primary counts; later ones lose the flag in the result.
        var primary = 0;

        for (var i = 0; i < monitors.Count; i++)
        {
            if (monitors[i].Primary)
            {
                primary = i;

                break;
            }
        }

        var originX = monitors[primary].Left;
        var originY = monitors[primary].Top;
        var normalized = new List<MonitorDef>(monitors.Count);

        for (var i = 0; i < monitors.Count; i++)
        {
            var monitor = monitors[i];

            normalized.Add(new(monitor.Left - originX, monitor.Top - originY,
                monitor.Right - originX, monitor.Bottom - originY, i == primary));
        }

        // The size is taken from the bounds before shifting; a shift moves every display alike, so
        // the span is the same either way.
        return (normalized, right - left, bottom - top);
    }

    /// <summary>
    /// The Client Monitor data block: the monitors in the order given, each with its
    /// inclusive bounds and whether it is the primary.
    /// </summary>
    public static byte[] Block(IReadOnlyList<MonitorDef> monitors)
    {
        // A single display needs no block; more than 16 are dropped whole rather than cut down.
        if (monitors.Count <= 1 || monitors.Count > MaxMonitors)
        {
            return [];
        }

        // Sixteen bytes of header and twenty per display, so three displays fill 76 bytes.
        var block = new PduWriter(16 + 20 * monitors.Count);

        block.U16(CsMonitor).U16(0);

        // flags, which are zero, then the monitor count.
        block.U32(0).U32((uint)monitors.Count);

        foreach (var monitor in monitors)
        {
            block.I32(monitor.Left).I32(monitor.Top)
                 .I32(monitor.Right - 1).I32(monitor.Bottom - 1)
                 .U32(monitor.Primary ? MonitorPrimary : 0);
        }

        // The patched length covers the whole block including its header.
        block.PatchU16(2, block.Length);

        return block.ToArray();
    }
}
