// Stand-in for Word: how a document is loaded from a small text file, how it prints with its
// revisions and comments, and the PDF that ExportAsFixedFormat writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Rensaren.WordStandIn {
    /// <summary>
    /// One paragraph a line. A line may begin with "# ", "## " or "### " (headings), "= " (title),
    /// "- " (bulleted list) or "| " (a table cell). Inside a line, {+Author|text} is another author's
    /// tracked insertion, {-Author|text} a tracked deletion and {!Author|text|comment} a comment on
    /// the text. A line beginning with "//" is a comment and no paragraph.
    /// </summary>
    public static class Loader {
        private static readonly Regex Markup = new Regex(@"\{([+\-!])([^|{}]*)\|([^|{}]*)(?:\|([^{}]*))?\}");

        /// <summary>
        /// Unlike Word, which opens its own file formats, this reads only the line markup described
        /// above, and any other text loads as plain paragraphs, one per line.
        /// </summary>
        public static void Load(Doc doc, IEnumerable<string> lines) {
            var story = doc.Story;
            foreach (string raw in lines) {
                if (raw.StartsWith("//", StringComparison.Ordinal)) continue;
                string line = raw;
                var para = new ParaLook();
                string[][] prefixes = {
                    new[] { "### ", "Heading 3" }, new[] { "## ", "Heading 2" }, new[] { "# ", "Heading 1" },
                    new[] { "= ", "Title" }, new[] { "- ", "List Bullet" }
                };
                foreach (var prefix in prefixes)
                    if (line.StartsWith(prefix[0], StringComparison.Ordinal)) {
                        para.Style = prefix[1];
                        para.Numbered = prefix[1] == "List Bullet";
                        line = line.Substring(prefix[0].Length);
                        break;
                    }
                if (line.StartsWith("| ", StringComparison.Ordinal)) { para.InTable = true; line = line.Substring(2); }
                int at = 0;
                foreach (Match match in Markup.Matches(line)) {
                    Add(story, line.Substring(at, match.Index - at), null, null);
                    string kind = match.Groups[1].Value, author = match.Groups[2].Value, text = match.Groups[3].Value;
                    if (kind == "+") Add(story, text, new Rev(author, 1, null), null);
                    else if (kind == "-") Add(story, text, null, new Rev(author, 2, null));
                    else {
                        int first = story.Length;
                        Add(story, text, null, null);
                        var comment = new Comment { Author = author, Text = match.Groups[4].Value };
                        comment.First = text.Length > 0 ? story.Chars[first] : null;
                        comment.Mark = new Ch { C = Story.CommentMark, Comment = comment };
                        story.Chars.Add(comment.Mark);
                        story.Comments.Add(comment);
                    }
                    at = match.Index + match.Length;
                }
                Add(story, line.Substring(at), null, null);
                story.Chars.Add(new Ch { C = Story.Mark, Para = para });
            }
            if (story.Length == 0) story.Chars.Add(new Ch { C = Story.Mark, Para = new ParaLook() });
        }

        private static void Add(Story story, string text, Rev ins, Rev del) {
            foreach (char c in text) story.Chars.Add(new Ch { C = c, Ins = ins, Del = del });
        }
    }

    /// <summary>A document as it stands, one line a paragraph, in the markup the loader reads.</summary>
    public static class Printer {
        public static List<string> Lines(Doc doc, bool markup) {
            var lines = new List<string>();
            var story = doc.Story;
            var text = new StringBuilder();
            int index = 0;
            Rev open = null;
            string openKind = null;
            string look = "";
            var chars = story.Chars;
            for (int i = 0; i < chars.Count; i++) {
                var ch = chars[i];
                string kind = null;
                Rev rev = null;
                if (markup && ch.Del != null) { kind = "-"; rev = ch.Del; }
                else if (markup && ch.Ins != null) { kind = "+"; rev = ch.Ins; }
                else if (markup && ch.Format != null) { kind = "~"; rev = ch.Format; }
                if (!markup && ch.Del != null) continue;
                bool same = open != null && rev != null && kind == openKind && rev.Author == open.Author;
                if (open != null && !same) {
                    if (openKind == "~") text.Append("|" + open.Description);
                    text.Append("}");
                    open = null;
                }
                if (ch.C == Story.Mark) {
                    // A tracked paragraph mark shows as a pilcrow inside its change.
                    if (rev != null && open == null) text.Append("{" + kind + rev.Author + "|");
                    if (rev != null) text.Append("\u00b6");
                    if (open != null || rev != null) text.Append("}");
                    open = null;
                    foreach (char tag in look.Reverse()) text.Append("</" + tag + ">");
                    look = "";
                    lines.Add(Head(index++, ch) + text + (markup && ch.ParaRev != null ? "  {~" + ch.ParaRev.Author + "|" + ch.ParaRev.Description + "}" : ""));
                    text.Clear();
                    continue;
                }
                // Bold, italic and underline show as tags around the text that carries them.
                string tags = (ch.Look.Bold ? "b" : "") + (ch.Look.Italic ? "i" : "") + (ch.Look.Underline != 0 ? "u" : "");
                if (tags != look) {
                    foreach (char tag in look.Reverse()) text.Append("</" + tag + ">");
                    foreach (char tag in tags) text.Append("<" + tag + ">");
                    look = tags;
                }
                if (rev != null && open == null) { text.Append("{" + kind + rev.Author + "|"); open = rev; openKind = kind; }
                if (ch.C == Story.CommentMark) {
                    if (markup) text.Append("[" + ch.Comment.Author + ": " + ch.Comment.Text + "]");
                } else text.Append(ch.C);
            }
            if (markup) {
                foreach (var bookmark in story.Bookmarks)
                    lines.Add("bookmark " + bookmark.Name + " [" + story.Pos(bookmark.StartAt) + ", " + story.Pos(bookmark.EndAt) + ")");
            }
            return lines;
        }

        private static string Head(int index, Ch mark) {
            var p = mark.Para;
            string look = p.Style;
            if (p.Alignment != 0) look += ", align " + p.Alignment;
            if (p.LeftIndent != 0) look += ", left " + p.LeftIndent.ToString("0.#", CultureInfo.InvariantCulture);
            if (p.FirstLineIndent != 0) look += ", first " + p.FirstLineIndent.ToString("0.#", CultureInfo.InvariantCulture);
            if (p.SpaceBefore != 0 || p.SpaceAfter != 8) look += ", space " + p.SpaceBefore + "/" + p.SpaceAfter;
            if (p.LineSpacingRule != 0) look += ", lines " + p.LineSpacingRule + "/" + p.LineSpacing.ToString("0.#", CultureInfo.InvariantCulture);
            if (p.InTable) look += ", table";
            return index + " (" + look + ") ";
        }
    }

    /// <summary>A one-page PDF with the document's lines in a standard font.</summary>
    public static class Pdf {
        /// <summary>
        /// Unlike Word's export, which lays the document out page by page, this writes every line
        /// onto a single A4 page with a fixed 12-point line step. A long document therefore runs
        /// off the bottom of the page, and no formatting carries over.
        /// </summary>
        public static void Write(string path, IList<string> lines) {
            var content = new StringBuilder("BT /F1 10 Tf 50 800 Td 12 TL\n");
            foreach (string line in lines) {
                var escaped = new StringBuilder();
                // The standard font has no Cyrillic; anything outside Latin-1 prints as a question mark.
                foreach (char c in line) escaped.Append(c == '(' || c == ')' || c == '\\' ? "\\" + c : c > 255 ? "?" : c.ToString());
                content.Append("(" + escaped + ") Tj T*\n");
            }
            content.Append("ET");
            string[] objects = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++) {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.GetEncoding("ISO-8859-1"));
        }
    }
}
