using System;

namespace Rensaren.PowerPointDriver.Core
{
    /// A slide's text, in the form the model reads and writes it and in the form PowerPoint
    /// keeps it. What the model reads and writes is the text it would show — whatever line
    /// break a version of Office writes internally is not that text's.
    public static class SlideText
    {
        /// The text a slide holds, in the form the model is given it.
        public static string ForModel(string text)
        {
            // "\r\n" is replaced first so a Windows break becomes one newline, not two; vertical
            // tab (line break within a paragraph) becomes a newline too.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000B', '\n');
        }

        /// The form PowerPoint reads and writes text in: its own paragraph break.
        public static string ForPowerPoint(string text)
        {
            // Every line break, including one that came from a vertical tab, comes back as a
            // paragraph break, so a round trip can turn line breaks into paragraphs.
            return text.Replace("\r\n", "\r").Replace('\n', '\r');
        }

        /// The check an editor's quote gets: substring replacement, and a quote may not
        /// cross a paragraph — cross-boundary rewriting is set_text's job, not a quote's.
        public static void CheckQuote(string quote)
        {
            if (quote.Length == 0)
                throw new EditRefused(EditCodes.Invalid, "replace_text needs a quote of the text to change; use set_text for a whole shape");
            // Both newline characters are refused, because either form would cross a paragraph
            // once converted.
            if (quote.IndexOf('\n') >= 0 || quote.IndexOf('\r') >= 0)
                throw new EditRefused(EditCodes.Invalid, "A quote must stay within one paragraph");
        }
    }
}
