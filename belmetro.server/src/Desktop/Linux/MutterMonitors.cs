using System.Runtime.Versioning;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// The monitors of the shared Wayland session, from Mutter's DisplayConfig.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class MutterMonitors
{
    private const string DisplayConfig = "org.gnome.Mutter.DisplayConfig";

    // GetCurrentState: serial, monitors [(connector, vendor, product, serial), modes
    // [(mode id, width, height, refresh, scale, scales, properties{is-current})], properties],
    // logicalMonitors [(x, y, scale, transform, primary, monitors [(connector, vendor, product, ser)],...)],
    // properties. A logical monitor's rectangle is its monitor's current mode size, rotated for the odd
    // transforms. {'layout-mode': 1} in the reply's properties divides that size by the scale.
    /// <summary>This session's monitors.</summary>
    public static IReadOnlyList<DesktopMonitor>? Read(DBusConnection bus)
    {
        object[] state = bus.Call(DisplayConfig, "/org/gnome/Mutter/DisplayConfig", DisplayConfig,
            "GetCurrentState", "");
        // Each monitor's current mode is the one flagged is-current, and carries the native size.
        var native = new Dictionary<string, (int Width, int Height)>();
        // Reply element 1 is the physical monitors; only each one's current mode is kept, keyed by
        // connector.
        foreach (object[] monitor in (List<object>)state[1])
        {
            string connector = (string)((object[])monitor[0])[0];
            foreach (object[] mode in (List<object>)monitor[1])
            {
                if (mode[6] is Dictionary<object, object> properties
                    && properties.TryGetValue("is-current", out object? current) && current is true)
                {
                    native[connector] = ((int)mode[1], (int)mode[2]);
                }
            }
        }
        // {'layout-mode': 1}: the logical size is the mode size divided by the scale
        bool logicalLayout = state.Length > 3 && state[3] is Dictionary<object, object> options && options.TryGetValue("layout-mode", out object? layout) && layout is 1u;
        var monitors = new List<DesktopMonitor>();
        foreach (object[] logical in (List<object>)state[2])
        {
            int x = (int)logical[0], y = (int)logical[1];
            double scale = (double)logical[2];
            uint transform = (uint)logical[3];
            bool primary = (bool)logical[4];
            var belonging = (List<object>)logical[5];
            // A logical monitor with no physical monitor has no size to report and is skipped.
            if (belonging.Count == 0)
            {
                continue;
            }
            // The first physical monitor's size stands for the logical monitor; mirrored ones
            // share its rectangle.
            string connector = (string)((object[])belonging[0])[0];
            if (!native.TryGetValue(connector, out (int Width, int Height) size))
            {
                continue;
            }
            int width = size.Width, height = size.Height;
            // Example: a 3840x2160 mode at scale 2 in layout-mode 1 gives 1920x1080; without it
            // the size stays 3840x2160.
            if (logicalLayout && scale > 0)
            {
                width = (int)Math.Round(width / scale);
                height = (int)Math.Round(height / scale);
            }
            // Odd transforms are the 90 and 270 degree turns, including flipped ones, so width and
            // height swap.
            if (transform % 2 == 1) // the quarter turns swap the axes
            {
                (width, height) = (height, width);
            }
            monitors.Add(new DesktopMonitor(Id(connector), new DesktopRect(x, y, width, height),
                (int)Math.Round(scale * 100), primary, connector));
        }
        return monitors;
    }

    /// Mutter names the connector and gives no id, so the id is a hash of the name
    private static int Id(string connector)
    {
        // FNV-1a over the connector's UTF-16 chars, so one name always maps to the same id across
        // calls.
        uint hash = 2166136261;
        foreach (char c in connector)
        {
            hash = (hash ^ c) * 16777619;
        }
        // The top bit is cleared so the id is never negative.
        return (int)(hash & 0x7fffffff);
    }
}
