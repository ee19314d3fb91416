// Stand-in for Word: the text of a document as Word keeps it, one position a character, with the
// tracked changes, formatting, comments and bookmarks that sit on the characters, and its undo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Rensaren.WordStandIn {
    /// <summary>One tracked change on characters: who made it and what kind of change it is.</summary>
    public sealed class Rev {
        public Rev(string author, int type, string description) { Author = author; Type = type; Description = description; }
        public readonly string Author;
        /// <summary>The WdRevisionType number.</summary>
        public readonly int Type;
        public string Description;
    }

    /// <summary>The character formatting of one character.</summary>
    public sealed class Look {
        public bool Bold, Italic;
        public int Underline;
        public string Font = "Calibri";
        public float Size = 11;
        public int Language = 1049;
        public Look Copy() { return (Look)MemberwiseClone(); }
    }

    /// <summary>The paragraph formatting, kept on the paragraph mark as Word keeps it.</summary>
    public sealed class ParaLook {
        public string Style = "Normal";
        public int Alignment;
        public float FirstLineIndent, LeftIndent, SpaceBefore, SpaceAfter = 8, LineSpacing = 12;
        public int LineSpacingRule;
        public bool InTable, Numbered;
        public ParaLook Copy() { return (ParaLook)MemberwiseClone(); }
    }

    /// <summary>One position of the main text.</summary>
    public sealed class Ch {
        public char C;
        public Rev Ins, Del, Format, ParaRev;
        public Look Look = new Look();
        /// <summary>Only on a paragraph mark.</summary>
        public ParaLook Para;
        /// <summary>Only on a comment reference mark.</summary>
        public Comment Comment;

        /// <summary>The look before a tracked formatting change, for rejecting it.</summary>
        public Look FormerLook;
        public ParaLook FormerPara;

        public Ch Copy() {
            var copy = (Ch)MemberwiseClone();
            copy.Look = Look.Copy();
            if (Para != null) copy.Para = Para.Copy();
            return copy;
        }

        public void Set(Ch from) {
            C = from.C; Ins = from.Ins; Del = from.Del; Format = from.Format; ParaRev = from.ParaRev;
            Look = from.Look.Copy(); Para = from.Para == null ? null : from.Para.Copy(); Comment = from.Comment;
            FormerLook = from.FormerLook; FormerPara = from.FormerPara;
        }
    }

    /// <summary>A run of characters that Word reports as one revision.</summary>
    public sealed class RevRun {
        public Rev Rev;
        public int Start, End;
    }

    /// <summary>
    /// The main story. Edits go through here so that tracking, the undo stack and the anchors of
    /// comments and bookmarks follow Word's rules.
    /// </summary>
    public sealed class Story {
        public const char Mark = '\r';
        public const char CommentMark = '\x05';
        public List<Ch> Chars = new List<Ch>();
        public List<Comment> Comments = new List<Comment>();
        public List<Bookmark> Bookmarks = new List<Bookmark>();
        private readonly Stack<Memento> _undo = new Stack<Memento>();

        public int Length { get { return Chars.Count; } }

        public int Pos(Ch ch) { return ch == null ? Chars.Count : Chars.IndexOf(ch); }

        // ----- undo --------------------------------------------------------------------------

        private sealed class Memento {
            public List<Ch> Order;
            public List<Ch> Values;
            public List<Comment> Comments;
            public List<Bookmark> Bookmarks;
        }

        /// <summary>Records the state before a change, as one undo entry.</summary>
        public void PushUndo() {
            _undo.Push(new Memento {
                Order = new List<Ch>(Chars), Values = Chars.Select(c => c.Copy()).ToList(),
                Comments = new List<Comment>(Comments), Bookmarks = new List<Bookmark>(Bookmarks)
            });
        }

        public bool Undo() {
            if (_undo.Count == 0) return false;
            var memento = _undo.Pop();
            for (int i = 0; i < memento.Order.Count; i++) memento.Order[i].Set(memento.Values[i]);
            Chars = memento.Order;
            Comments = memento.Comments;
            Bookmarks = memento.Bookmarks;
            return true;
        }

        // ----- paragraphs --------------------------------------------------------------------

        public List<Ch> Marks() { return Chars.Where(c => c.C == Mark).ToList(); }

        /// <summary>The paragraph mark that ends the paragraph holding a position.</summary>
        public Ch MarkAt(int position) {
            for (int i = Math.Max(0, position); i < Chars.Count; i++) if (Chars[i].C == Mark) return Chars[i];
            return Chars[Chars.Count - 1];
        }

        public int ParagraphStart(Ch mark) {
            int i = Pos(mark) - 1;
            while (i >= 0 && Chars[i].C != Mark) i--;
            return i + 1;
        }

        // ----- editing -----------------------------------------------------------------------

        /// <summary>
        /// Puts text in place of a span. With tracking on, the old text stays as a deletion and the new
        /// text follows it as an insertion; the author's own insertions are removed outright.
        /// </summary>
        public void Replace(int start, int end, string text, bool track, string author) {
            int at = Delete(start, end, track, author);
            Insert(at, text, track, author);
        }

        /// <summary>Deletes a span; returns where text put in its place goes.</summary>
        public int Delete(int start, int end, bool track, string author) {
            var removed = new List<Ch>();
            Ch kept = null;
            Rev deletion = null;
            for (int i = start; i < end; i++) {
                var ch = Chars[i];
                if (track && !(ch.Ins != null && ch.Ins.Author == author)) {
                    // Text already deleted stays the earlier author's deletion.
                    if (ch.Del == null) ch.Del = deletion ?? (deletion = new Rev(author, 2, null));
                    kept = ch;
                } else removed.Add(ch);
            }
            foreach (var ch in removed) Remove(ch);
            return kept == null ? start : Chars.IndexOf(kept) + 1;
        }

        /// <summary>Removes a character for good, with whatever comment its mark carries.</summary>
        public void Remove(Ch ch) {
            int at = Chars.IndexOf(ch);
            if (at < 0) return;
            // A removed paragraph mark hands its formatting to the mark that now ends the paragraph.
            Chars.RemoveAt(at);
            if (ch.Comment != null) Comments.Remove(ch.Comment);
            if (Chars.Count == 0 || Chars[Chars.Count - 1].C != Mark) Chars.Add(new Ch { C = Mark, Para = ch.Para ?? new ParaLook() });
            else if (ch.C == Mark && at > 0 && Chars[at - 1].C != Mark) MarkAt(at).Para = ch.Para;
        }

        /// <summary>Inserts text; new characters take the look of the character before them.</summary>
        public int Insert(int at, string text, bool track, string author) {
            if (text.Length == 0) return at;
            var before = at > 0 ? Chars[at - 1] : Chars[0];
            var mark = MarkAt(at);
            var insertion = track ? new Rev(author, 1, null) : null;
            var added = new List<Ch>();
            foreach (char c in text) {
                var ch = new Ch { C = c, Ins = insertion, Look = before.Look.Copy() };
                // A new paragraph mark copies the formatting of the paragraph it is typed into.
                if (c == Mark) ch.Para = mark.Para.Copy();
                added.Add(ch);
            }
            Chars.InsertRange(at, added);
            return at + added.Count;
        }

        // ----- revisions ---------------------------------------------------------------------

        /// <summary>Every revision as Word lists them: runs of one kind by one author, in order.</summary>
        public List<RevRun> Revisions() {
            var runs = new List<RevRun>();
            Collect(runs, c => c.Ins);
            Collect(runs, c => c.Del);
            Collect(runs, c => c.Format);
            // A paragraph's formatting change covers the whole paragraph.
            foreach (var mark in Marks())
                if (mark.ParaRev != null)
                    runs.Add(new RevRun { Rev = mark.ParaRev, Start = ParagraphStart(mark), End = Pos(mark) + 1 });
            return runs.OrderBy(r => r.Start).ThenBy(r => r.Rev.Type == 2 ? 1 : 0).ToList();
        }

        private void Collect(List<RevRun> runs, Func<Ch, Rev> of) {
            RevRun run = null;
            for (int i = 0; i < Chars.Count; i++) {
                var rev = of(Chars[i]);
                // Adjacent changes of one kind by one author read as one revision.
                if (rev != null && run != null && run.End == i && run.Rev.Author == rev.Author) { run.End = i + 1; continue; }
                if (rev == null) { run = null; continue; }
                run = new RevRun { Rev = rev, Start = i, End = i + 1 };
                runs.Add(run);
            }
        }

        /// <summary>Takes a revision back: an insertion's text goes, a deletion's text stays.</summary>
        public void Reject(RevRun run) {
            var chars = Chars.Skip(run.Start).Take(run.End - run.Start).ToList();
            foreach (var ch in chars) {
                if (run.Rev.Type == 1 && ch.Ins != null) Remove(ch);
                else if (run.Rev.Type == 2) ch.Del = null;
                else if (run.Rev.Type == 3 && ch.Format != null) { ch.Format = null; ch.Look = ch.FormerLook ?? ch.Look; }
                else if (run.Rev.Type == 10 && ch.ParaRev != null) { ch.ParaRev = null; if (ch.FormerPara != null) ch.Para = ch.FormerPara; }
            }
        }
    }

    /// <summary>A comment: its author and text, the first character it covers and its reference mark.</summary>
    public sealed class Comment {
        public string Author, Text;
        public Ch First, Mark;
    }

    /// <summary>A bookmark, anchored to the characters at its ends; a null end is the end of the text.</summary>
    public sealed class Bookmark {
        public string Name;
        public Ch StartAt, EndAt;
        public bool Hidden { get { return Name.StartsWith("_", StringComparison.Ordinal); } }
    }
}
