namespace belmetro.avalonia.common;

/// <summary>
/// Names from a disk or a server as they can be shown: a name may hold line breaks, other control
/// characters or bidirectional overrides that would garble a row or disguise what it says.
/// </summary>
public static class DisplayText
{
    /// <summary>The name with each control or direction-changing character replaced by U+FFFD.</summary>
    public static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name) || !name.Any(Hidden))
        {
            return name;
        }

        return string.Concat(name.Select(c => Hidden(c) ? '\uFFFD' : c));
    }

    // U+200E/F are the direction marks, U+202A-202E the embeddings and overrides, U+2066-2069
    // the isolates.
    private static bool Hidden(char c) =>
        char.IsControl(c) || c is '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');
}
