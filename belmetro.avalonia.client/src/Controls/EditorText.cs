using System;
using System.Linq;
using System.Text;

namespace belmetro.avalonia.client.Controls;

// What the editor believes about a file's text, decided once at load. Loading a
// binary as UTF-8 would rewrite it on save, silently changing its meaning, and
// guessing Latin-1 for everything would turn native text into mojibake - so we pick
// a decoding up front.
public sealed class EditorText
{
	private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

	private EditorText(string text, Encoding encoding, byte[] preamble, string encodingName)
	{
		Text = text;
		Encoding = encoding;
		Preamble = preamble;
		EncodingName = encodingName;
	}

	public string Text { get; }
	public Encoding Encoding { get; }
	public byte[] Preamble { get; }
	public string EncodingName { get; }

	public static bool LooksBinary(byte[] content)
	{
		// UTF-16 text is full of NUL bytes, so a UTF-16 byte-order mark overrides the check.
		if (content.Length >= 2 && ((content[0] == 0xFF && content[1] == 0xFE) || (content[0] == 0xFE && content[1] == 0xFF)))
			return false;

		return Array.IndexOf(content, (byte)0) >= 0;
	}

	public static EditorText Decode(byte[] content)
	{
		if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
			return new EditorText(Encoding.UTF8.GetString(content, 3, content.Length - 3), new UTF8Encoding(false), content[..3], "UTF-8 BOM");

		if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
			return new EditorText(Encoding.Unicode.GetString(content, 2, content.Length - 2), new UnicodeEncoding(bigEndian: false, byteOrderMark: false), content[..2], "UTF-16 LE");

		if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
			return new EditorText(Encoding.BigEndianUnicode.GetString(content, 2, content.Length - 2), new UnicodeEncoding(bigEndian: true, byteOrderMark: false), content[..2], "UTF-16 BE");

		try
		{
			// Strict decoding throws on the first invalid sequence instead of substituting U+FFFD,
			// so a non-UTF-8 file lands in the Latin-1 fallback rather than being silently
			// altered.
			return new EditorText(StrictUtf8.GetString(content), new UTF8Encoding(false), [], "UTF-8");
		}
		catch (DecoderFallbackException)
		{
			// Latin-1 maps every byte to one char, so this decode never fails and re-encoding
			// returns the original bytes.
			return new EditorText(Encoding.Latin1.GetString(content), Encoding.Latin1, [], "Latin-1");
		}
	}

	public byte[] Encode(string text)
	{
		var bytes = Encoding.GetBytes(text);
		// The byte-order mark read at load is written back in front, so a file keeps its mark
		// exactly; an empty preamble returns the encoded bytes unchanged.
		return Preamble.Length == 0 ? bytes : [.. Preamble, .. bytes];
	}

	public bool CanHold(string text)
	{
		// Code page 28591 is Latin-1, the only encoding chosen here that cannot represent every
		// char; the others hold any string, so they pass without scanning.
		if (Encoding.CodePage != 28591)
			return true;

		return text.All(character => character <= 0xFF);
	}

	public static string LineEndings(string text)
	{
		var crlf = 0;
		var lf = 0;
		var cr = 0;

		for (var index = 0; index < text.Length; index++)
		{
			if (text[index] == '\r')
			{
				if (index + 1 < text.Length && text[index + 1] == '\n')
				{
					crlf++;
					// Skip the LF so a CRLF pair counts once, not also as a lone LF.
					index++;
				}
				else
				{
					cr++;
				}
			}
			else if (text[index] == '\n')
			{
				lf++;
			}
		}

		var kinds = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
		// Text with no line breaks reports "LF".
		return kinds > 1 ? "Mixed" : crlf > 0 ? "CRLF" : cr > 0 ? "CR" : "LF";
	}
}
