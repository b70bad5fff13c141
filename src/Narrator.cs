using System.Text.RegularExpressions;

namespace Ducking
{
    // Prepares text for the big speak panel. It trims the text and caps it at 4000
    // chars. Code-heavy text becomes a short spoken note, and markdown is stripped.
    // Returns "" for empty / whitespace-only input.
    public static class Narrator
    {
        /// <summary>
        /// These symbols count as "structure" in the code-density test below.
        /// </summary>
        static readonly Regex CodeChars = new Regex(@"[{}();=<>\[\]\\|]");

        public static string Prepare(string raw)
        {
            raw = (raw ?? "").Trim();
            if (raw.Length == 0) return "";

            // Above 4000 chars nobody's reading along in real time: truncate (no error).
            if (raw.Length > 4000) raw = raw[..4000];

            if (LooksLikeCode(raw)) return "This looks like code, so there's nothing to read out.";

            return Clean(raw);
        }

        // Mostly structure (more than 8% code symbols in 24+ chars) reads badly aloud.
        private static bool LooksLikeCode(string s)
        {
            if (s.Length < 24) return false;
            int hits = CodeChars.Matches(s).Count;
            // For example, 100 chars with 9 symbols gives 0.09, which counts as code. With 8
            // symbols it gives 0.08, which does not, because the test is strictly greater than
            // 0.08.
            return (double)hits / s.Length > 0.08;
        }

        private static string Clean(string s)
        {
            // Fenced blocks must go before inline code, or the backtick rule would split their
            // fences.
            s = Regex.Replace(s, @"```[\s\S]*?```", " ");              // fenced code
            s = Regex.Replace(s, @"`([^`]*)`", "$1");                  // inline code
            s = Regex.Replace(s, @"https?://\S+", "a link");           // urls
            // The pipe is stripped here too, so table borders don't get read out.
            s = Regex.Replace(s, @"[*_#>~|]", " ");                    // emphasis/heading/list/table symbols → space
            s = Regex.Replace(s, @"[ \t]+", " ");
            // Blank-line runs collapse into one newline, so there are no long pauses between
            // paragraphs.
            s = Regex.Replace(s, @"\n{2,}", "\n");
            return s.Trim();
        }
    }
}
