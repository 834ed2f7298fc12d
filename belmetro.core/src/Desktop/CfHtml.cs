using System.Buffers;
using System.Globalization;
using System.Text;

namespace belmetro.core.Desktop;

/// <summary>Windows HTML Format helpers shared by the transparency and legacy clipboard senders.</summary>
public static class CfHtml
{
    private const string StartMarker = "<!--StartFragment-->";
    private const string EndMarker = "<!--EndFragment-->";

    /// <summary>
    /// CF_HTML offsets are BYTE offsets. Put the Unicode HTML between the documented
    /// StartFragment/EndFragment markers and keep the offsets exact for the UTF-8 bytes placed
    /// on the clipboard.
    /// </summary>
    public static byte[] Encode(string fragment)
    {
        // The fragment is wrapped in a minimal HTML document. The markers lie outside the fragment
        // offsets.
        const string prefix = "<html><body>" + StartMarker;
        const string suffix = EndMarker + "</body></html>";

        var utf8 = Encoding.UTF8;
        // D10 pads every offset to ten digits, so the header's byte length does not depend on the
        // values. That lets it be measured with zeros before the real offsets are known.
        const string headerTemplate = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        var headerLength = utf8.GetByteCount(string.Format(CultureInfo.InvariantCulture, headerTemplate, 0, 0, 0, 0));
        var startHtml = headerLength;
        var startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
        // Offsets are UTF-8 byte counts, not string lengths. For example, "é" counts as 2 bytes.
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);

        var header = string.Format(
            CultureInfo.InvariantCulture,
            headerTemplate,
            startHtml,
            endHtml,
            startFragment,
            endFragment);

        return utf8.GetBytes(header + prefix + fragment + suffix);
    }

    /// <summary>
    /// Decode a received CF_HTML clipboard item into its HTML content. CF_HTML brackets the
    /// fragment with the StartFragment/EndFragment markers; the fragment is the content. Unknown
    /// bytes are replaced rather than failing the paste.
    /// </summary>
    public static string? Decode(ReadOnlySpan<byte> data)
    {
        // CF_HTML is NUL terminated.
        var nul = data.IndexOf((byte)0);
        // Everything after the first NUL is ignored.
        if (nul >= 0)
        {
            data = data[..nul];
        }

        // The offsets are explicit, but the official clipboard samples are additionally bracketed
        // by markers. Decode exactly the advertised fragment and keep the marker search only as a
        // compatibility fallback for producers with malformed offsets.
        const int headerProbeSize = 400;
        // Only the first 400 bytes are searched for the offset fields. A multibyte character split
        // at the cut is replaced, which leaves the ASCII field values unaffected.
        var header = Encoding.UTF8.GetString(data[..Math.Min(data.Length, headerProbeSize)]);
        var start = Offset(header, "StartFragment:");
        var end = Offset(header, "EndFragment:");

        // Also falls back when the offsets are missing, reversed or past the data. In the
        // fallback, text between the markers is taken, or null is returned if the markers are
        // missing.
        if (start < 0 || end < start || end > data.Length)
        {
            var text = Encoding.UTF8.GetString(data);
            var fragmentStart = text.IndexOf(StartMarker, StringComparison.Ordinal);
            var fragmentEnd = text.IndexOf(EndMarker, StringComparison.Ordinal);
            return fragmentStart >= 0 && fragmentEnd > fragmentStart
                ? text[(fragmentStart + StartMarker.Length)..fragmentEnd]
                : null;
        }

        return Encoding.UTF8.GetString(data[start..end]);
    }

    private static int Offset(string head, string name)
    {
        var index = head.IndexOf(name, StringComparison.Ordinal);
        if (index < 0)
        {
            return -1;
        }

        var begin = index + name.Length;
        var lineEnd = head.IndexOfAny(['\r', '\n'], begin);
        // NumberStyles.None rejects signs and spaces, so "-5" or " 5" give -1.
        return int.TryParse(head.AsSpan(begin, (lineEnd < 0 ? head.Length : lineEnd) - begin),
            NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : -1;
    }
}
