using System;
using System.Text;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// Encoding of one large text file, detected from its first bytes, with the
/// per-encoding helpers the row layout needs: newline and carriage-return
/// tests, character starts, binary detection and lenient row decoding.
/// </summary>
public sealed class BigFileText
{
    private BigFileText(BigTextKind kind, long textStart, string name, Encoding encoding)
    {
        Kind = kind;
        TextStart = textStart;
        Name = name;
        Encoding = encoding;
    }

    /// <summary>BOMs win; else valid UTF-8 reads as UTF-8; else Latin-1, where
    /// every byte is a character and rendering can never fail.</summary>
    public static BigFileText Detect(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
            return new BigFileText(BigTextKind.Utf8, 3, "UTF-8 BOM", new UTF8Encoding(false));
        if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE)
            return new BigFileText(BigTextKind.Utf16Le, 2, "UTF-16 LE", new UnicodeEncoding(false, false));
        if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF)
            return new BigFileText(BigTextKind.Utf16Be, 2, "UTF-16 BE", new UnicodeEncoding(true, false));
        // The BOM checks come first; text without a BOM that fails the UTF-8 scan falls back to
        // Latin-1.
        if (!IsUtf8(head))
            return new BigFileText(BigTextKind.Latin1, 0, "Latin-1", Encoding.Latin1);
        return new BigFileText(BigTextKind.Utf8, 0, "UTF-8", new UTF8Encoding(false));
    }

    public BigTextKind Kind { get; }
    public long TextStart { get; }
    public string Name { get; }
    public Encoding Encoding { get; }
    public int Unit => Kind is BigTextKind.Utf16Le or BigTextKind.Utf16Be ? 2 : 1;

    /// <summary>Binary when a code unit is zero, or when more than a tenth of
    /// the code units are control characters that text files do not use.</summary>
    public bool LooksBinary(ReadOnlySpan<byte> sample)
    {
        int odd = 0, total = 0;
        if (Unit == 2)
        {
            // A trailing odd byte is ignored here; only whole code units are counted.
            for (int i = 0; i + 1 < sample.Length; i += 2)
            {
                int u = Kind == BigTextKind.Utf16Le
                    ? sample[i] | sample[i + 1] << 8
                    : sample[i] << 8 | sample[i + 1];
                if (u == 0)
                    return true;
                if (IsOddControl(u))
                    odd++;
                total++;
            }
        }
        else
        {
            foreach (byte b in sample)
            {
                if (b == 0)
                    return true;
                if (IsOddControl(b))
                    odd++;
                total++;
            }
        }
        // The tenth is strict: 10 odd controls out of 100 units is still text, 11 is binary. An
        // empty sample is never binary.
        return total > 0 && odd * 10 > total;
    }

    /// <summary>Controls that say binary — not the ones text files use.</summary>
    private static bool IsOddControl(int c) => c < 32 && c is not (9 or 10 or 12 or 13 or 27);

    /// <summary>The pattern as the file writes it; null when the encoding has
    /// no form of it (Latin-1 past 0xFF).</summary>
    public byte[] Encode(string pattern)
    {
        if (pattern.Length == 0)
            return null;
        // Latin-1 cannot hold chars above 0xFF, so the pattern has no byte form and the caller
        // gets null.
        if (Kind == BigTextKind.Latin1)
            foreach (char ch in pattern)
                if (ch > 0xFF) return null;
        return Encoding.GetBytes(pattern);
    }

    public bool IsNewline(ReadOnlySpan<byte> bytes, int i)
        => Kind switch
        {
            BigTextKind.Utf16Le => i + 1 < bytes.Length && bytes[i] == 0x0A && bytes[i + 1] == 0x00,
            BigTextKind.Utf16Be => i + 1 < bytes.Length && bytes[i] == 0x00 && bytes[i + 1] == 0x0A,
            _ => i < bytes.Length && bytes[i] == 0x0A,
        };

    public bool IsReturn(ReadOnlySpan<byte> bytes, int i)
        => Kind switch
        {
            BigTextKind.Utf16Le => i >= 0 && i + 1 < bytes.Length && bytes[i] == 0x0D && bytes[i + 1] == 0x00,
            BigTextKind.Utf16Be => i >= 0 && i + 1 < bytes.Length && bytes[i] == 0x00 && bytes[i + 1] == 0x0D,
            _ => i >= 0 && i < bytes.Length && bytes[i] == 0x0D,
        };

    /// <summary>The start of the character at or after `i` — UTF-8
    /// continuation bytes skipped, a low surrogate stepped over.</summary>
    public int CharStart(ReadOnlySpan<byte> bytes, int i)
    {
        switch (Kind)
        {
            case BigTextKind.Utf8:
                // At most three continuation bytes are skipped, the longest run a valid UTF-8
                // character can have.
                for (int skipped = 0; skipped < 3 && i < bytes.Length && (bytes[i] & 0xC0) == 0x80; i++, skipped++) { }
                break;
            case BigTextKind.Utf16Le:
            case BigTextKind.Utf16Be:
                if (i + 1 < bytes.Length)
                {
                    int u = Kind == BigTextKind.Utf16Le ? bytes[i] | bytes[i + 1] << 8 : bytes[i] << 8 | bytes[i + 1];
                    // A low surrogate is the second half of a pair, so the character starts at the
                    // next code unit.
                    if (u is >= 0xDC00 and <= 0xDFFF)
                        i += 2;
                }
                break;
        }
        return i;
    }

    /// <summary>Lenient decode: garbage is U+FFFD and never a failure.
    /// `byteOf` maps each char back to the byte it starts at; one extra entry
    /// closes the row.</summary>
    public BigFileRowText DecodeRow(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder(bytes.Length);
        var byteOf = new System.Collections.Generic.List<int>(bytes.Length + 1);
        // tabs advance to the next tab stop of 4, measured across the chars
        // already emitted
        int column = 0;
        void Put(char c, int at)
        {
            if (c == '\t')
            {
                // Tab width from the current column, e.g. at column 6 a tab emits 2 spaces and
                // each space maps back to the tab's byte.
                int w = 4 - column % 4;
                for (int i = 0; i < w; i++)
                {
                    text.Append(' ');
                    byteOf.Add(at);
                }
                column += w;
                return;
            }
            // other control characters show as their control pictures
            if (c < 32) c = (char)(0x2400 + c);
            else if (c == 0x7F) c = (char)0x2421;
            text.Append(c);
            byteOf.Add(at);
            column++;
        }
        switch (Kind)
        {
            case BigTextKind.Utf16Le:
            case BigTextKind.Utf16Be:
                for (int i = 0; i + 1 < bytes.Length; i += 2)
                {
                    char c = (char)(Kind == BigTextKind.Utf16Le
                        ? bytes[i] | bytes[i + 1] << 8
                        : bytes[i] << 8 | bytes[i + 1]);
                    // A high surrogate pairs only with a following low surrogate; a lone half of
                    // either kind falls through to U+FFFD.
                    if (char.IsHighSurrogate(c) && i + 3 < bytes.Length)
                    {
                        char lo = (char)(Kind == BigTextKind.Utf16Le
                            ? bytes[i + 2] | bytes[i + 3] << 8
                            : bytes[i + 2] << 8 | bytes[i + 3]);
                        if (char.IsLowSurrogate(lo))
                        {
                            text.Append(c).Append(lo);
                            byteOf.Add(i);
                            byteOf.Add(i);
                            // A surrogate pair takes two chars but one column, so later tab stops
                            // still line up with what is shown.
                            column++;
                            i += 2;
                            continue;
                        }
                    }
                    Put(char.IsSurrogate(c) ? '�' : c, i);
                }
                // A trailing odd byte cannot form a code unit, but still gets a char so every byte
                // of the row stays mapped.
                if (bytes.Length % 2 == 1)
                    Put('�', bytes.Length - 1);
                break;
            case BigTextKind.Latin1:
                for (int i = 0; i < bytes.Length; i++)
                    Put((char)bytes[i], i);
                break;
            default:
                for (int i = 0; i < bytes.Length;)
                {
                    byte b = bytes[i];
                    // Lead byte gives the sequence length; 0xC0, 0xC1 and 0xF5 and up can never
                    // start valid UTF-8, so they get 0 and fall to U+FFFD.
                    int n = b < 0x80 ? 1 : b is >= 0xC2 and < 0xE0 ? 2 : b is >= 0xE0 and < 0xF0 ? 3 : b is >= 0xF0 and < 0xF5 ? 4 : 0;
                    if (n == 1)
                    {
                        Put((char)b, i);
                        i++;
                        continue;
                    }
                    int code = n == 2 ? b & 0x1F : n == 3 ? b & 0x0F : b & 0x07;
                    bool ok = n > 0 && i + n <= bytes.Length;
                    for (int k = 1; ok && k < n; k++)
                        if ((bytes[i + k] & 0xC0) != 0x80) ok = false;
                        else code = code << 6 | bytes[i + k] & 0x3F;
                    // Overlong forms, encoded surrogates and code points past U+10FFFF are
                    // rejected even when the continuation bytes look right.
                    if (ok && (n == 3 && (code < 0x800 || code is >= 0xD800 and <= 0xDFFF) || n == 4 && (code < 0x10000 || code > 0x10FFFF)))
                        ok = false;
                    if (!ok)
                    {
                        // Only the lead byte is consumed, so a broken sequence costs one U+FFFD
                        // per bad byte and resyncs on the next one.
                        Put('�', i);
                        i++;
                        continue;
                    }
                    if (code >= 0x10000)
                    {
                        // both halves of the surrogate pair map to the character's first byte
                        text.Append(char.ConvertFromUtf32(code));
                        byteOf.Add(i);
                        byteOf.Add(i);
                        column++;
                    }
                    else
                        Put((char)code, i);
                    i += n;
                }
                break;
        }
        byteOf.Add(bytes.Length);
        return new BigFileRowText(text.ToString(), byteOf.ToArray());
    }

    /// <summary>Decodes the bytes with the file's encoding.</summary>
    public string Decode(byte[] bytes) => Encoding.GetString(bytes);

    /// <summary>Strict scan: no invalid lead bytes, no broken continuation
    /// bytes. A sequence cut off by the end of the sample still counts as
    /// valid.</summary>
    private static bool IsUtf8(ReadOnlySpan<byte> b)
    {
        int i = 0;
        while (i < b.Length)
        {
            byte c = b[i];
            int n = c < 0x80 ? 1 : c is >= 0xC2 and < 0xE0 ? 2 : c is >= 0xE0 and < 0xF0 ? 3 : c is >= 0xF0 and < 0xF5 ? 4 : 0;
            if (n == 0)
                return false;
            for (int k = 1; k < n; k++)
            {
                // A sequence running past the sample end is accepted, since the head read may cut
                // a character in half.
                if (i + k >= b.Length)
                    return true;
                if ((b[i + k] & 0xC0) != 0x80)
                    return false;
            }
            i += n;
        }
        return true;
    }
}
