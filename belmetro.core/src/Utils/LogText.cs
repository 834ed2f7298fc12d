using System.Text;

namespace belmetro.core.Utils
{
    /// <summary>Sanitises untrusted strings (remote peers, file names) before logging:
    /// bounded length and no raw control characters, so a hostile peer can neither flood
    /// the logs nor inject terminal escape sequences</summary>
    public static class LogText
    {
        /// <summary>
        /// The default number of characters kept before truncation.
        /// </summary>
        public const int DefaultMaxLength = 64;

        /// <param name="maxLength">Maximum number of characters kept from the input, counted in
        /// code units; an ellipsis is appended when the input is longer</param>
        public static string Safe(string? text, int maxLength = DefaultMaxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // The extra 1 reserves room for the ellipsis.
            StringBuilder sb = new(Math.Min(text.Length, maxLength) + 1);
            foreach (char c in text)
            {
                // Checked before appending, so exactly maxLength characters are kept and then the
                // ellipsis is added. Example: 100 characters with the default limit give 64
                // characters plus '…'. Exactly 64 characters give no ellipsis, and a maxLength of
                // 0 gives '…' alone.
                if (sb.Length >= maxLength)
                {
                    sb.Append('…');
                    break;
                }
                // Control characters, including ESC, CR and LF, become '?' so they cannot start
                // escape sequences or forge new log lines.
                sb.Append(char.IsControl(c) ? '?' : c);
            }
            return sb.ToString();
        }
    }
}
