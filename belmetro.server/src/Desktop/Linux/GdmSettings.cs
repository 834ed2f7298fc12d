using System;
using System.Collections.Generic;

namespace belmetro.server.Desktop.Linux;

// GDM's settings file (custom.conf, or daemon.conf on Debian): keys of its [daemon] section, read and
// changed in the text, so every other line, comment and section stays as it was.
public static class GdmSettings
{
    private const string Section = "[daemon]";

    // The value of the key in [daemon], trimmed; null when the key is not set there (a line that is
    // commented out does not count).
    public static string? Get(string iniText, string key)
    {
        var lines = Lines(iniText);
        var at = Find(lines, key, out _);
        return at < 0 ? null : lines[at][(lines[at].IndexOf('=') + 1)..].Trim();
    }

    // The text with the key in [daemon] set to the value: its line replaced where it is set, else
    // added right under the section's header, else in a [daemon] section added at the end.
    public static string Set(string iniText, string key, string value)
    {
        var lines = Lines(iniText);
        var at = Find(lines, key, out var header);
        if (at >= 0)
        {
            lines[at] = key + "=" + value;
        }
        else if (header >= 0)
        {
            lines.Insert(header + 1, key + "=" + value);
        }
        else
        {
            // An empty last line is where the text's final line break was; the section goes before it.
            var end = lines.Count > 0 && lines[^1].Length == 0 ? lines.Count - 1 : lines.Count;
            lines.InsertRange(end, new[] { Section, key + "=" + value });
        }
        return string.Join("\n", lines) + (lines[^1].Length == 0 ? string.Empty : "\n");
    }

    private static List<string> Lines(string text) => new(text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'));

    // The line of the key in [daemon] (-1 if none), and the line of the [daemon] header (-1 if none).
    private static int Find(List<string> lines, string key, out int header)
    {
        header = -1;
        var inDaemon = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith('['))
            {
                inDaemon = line == Section;
                if (inDaemon && header < 0) header = i;
                continue;
            }
            if (!inDaemon || line.StartsWith('#') || line.StartsWith(';')) continue;
            var equals = line.IndexOf('=');
            if (equals > 0 && line[..equals].Trim() == key) return i;
        }
        return -1;
    }
}
