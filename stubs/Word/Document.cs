// Stand-in for Word: a document and the objects Word hands out over it (paragraphs, ranges,
// revisions, comments, bookmarks, its window with the view and the selection), all reading and
// writing the document's Story.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Rensaren.WordStandIn {
    /// <summary>
    /// Holds a document as one Story of characters and builds new collection, paragraph, range,
    /// revision, comment, bookmark and window objects over it on every property read, so these
    /// objects read the current text rather than keeping copies. Most edits call Touch for undo
    /// first. Formatting goes through FormatChars or FormatParagraph, which record a tracked
    /// formatting change while TrackRevisions is on. What a range reads as text depends on the
    /// window's view settings and on which reviewers are hidden.
    /// </summary>
    public sealed class Doc : MarshalByRefObject {
        // WdProtectionType: none, or only tracked changes allowed.
        public const int NoProtection = -1, AllowOnlyRevisions = 0;
        public readonly WordApp App;
        public readonly Story Story = new Story();
        public readonly Win Window;
        private readonly string _name, _folder;
        private int _recorded = -1;
        public bool ShowHidden;

        public Doc(WordApp app, string name, string folder) {
            App = app; _name = name; _folder = folder ?? "";
            Window = new Win(this);
            ProtectionType = NoProtection;
        }

        public string Name { get { return _name; } }
        public object Application { get { return App; } }
        public object Bookmarks { get { return new BookmarksImpl(this); } }
        public object Tables { get { return new TablesImpl(this); } }
        public object Comments { get { return new CommentsImpl(this); } }
        public object Windows { get { return new Wins(Window); } }
        public object ActiveWindow { get { return Window; } }
        public object Paragraphs { get { return new Paras(this); } }
        public string Path { get { return _folder; } }
        public string FullName { get { return _folder.Length == 0 ? _name : System.IO.Path.Combine(_folder, _name); } }

        private bool _track;
        public bool TrackRevisions {
            get { return _track; }
            set {
                // A document that allows only tracked changes keeps tracking on.
                if (!value && ProtectionType == AllowOnlyRevisions)
                    throw new COMException("This method or property is not available because the document is protected.");
                _track = value;
            }
        }

        /// <summary>
        /// Here the protection is set directly; in Word, ProtectionType is read-only and changes
        /// only through Protect and Unprotect.
        /// </summary>
        public int ProtectionType { get; set; }
        public bool RemovePersonalInformation { get; set; }
        public object Revisions { get { return new RevisionsImpl(this, Runs()); } }

        public void Activate() { App.Activate(this); }

        public bool Undo(object Times) {
            int times = Times == null || Times == Type.Missing ? 1 : Convert.ToInt32(Times);
            bool undone = false;
            for (int i = 0; i < times; i++) undone |= Story.Undo();
            return undone;
        }

        public object Range(object Start, object End) {
            int start = Start == null || Start == Type.Missing ? 0 : Convert.ToInt32(Start);
            int end = End == null || End == Type.Missing ? Story.Length : Convert.ToInt32(End);
            if (start < 0 || end > Story.Length || start > end) throw new COMException("The range is out of the document.");
            return new TextRange(this, start, end);
        }

        public void ExportAsFixedFormat(string OutputFileName, int ExportFormat) {
            // The ExportFormat argument is ignored and PDF is always written, whereas Word uses it
            // to choose between PDF and XPS.
            Pdf.Write(OutputFileName, Printer.Lines(this, Window.ViewOf.MarkupMode == 2));
        }

        // ----- the rules the objects share ---------------------------------------------------

        /// <summary>One undo entry per change, or one for the whole of a custom undo record.</summary>
        public void Touch() {
            var record = App.Undo;
            if (record.IsRecordingCustomRecord) {
                if (_recorded == record.Serial) return;
                _recorded = record.Serial;
            }
            Story.PushUndo();
        }

        /// <summary>The revisions the view shows: a hidden reviewer's are left out.</summary>
        public List<RevRun> Runs() {
            return Story.Revisions().Where(r => !Window.ViewOf.Hidden.Contains(r.Rev.Author)).ToList();
        }

        /// <summary>Whether a character reads in the text under the window's view.</summary>
        public bool Reads(Ch ch) {
            var view = Window.ViewOf;
            if (view.RevisionsView == 1) return ch.Ins == null;
            if (ch.Del == null) return true;
            // Deleted text shows only with the markup shown and its author's changes visible.
            return view.ShowRevisionsAndComments && view.ShowInsertionsAndDeletions && !view.Hidden.Contains(ch.Del.Author);
        }

        /// <summary>Character formatting, tracked as a formatting change while tracking is on.</summary>
        public void FormatChars(int start, int end, Action<Look> change, string description) {
            var chars = Story.Chars.Skip(start).Take(end - start).ToList();
            // Writing a look that is already there changes nothing and leaves no change behind.
            if (chars.All(ch => { var look = ch.Look.Copy(); change(look); return Same(look, ch.Look); })) return;
            Touch();
            Rev rev = null;
            foreach (var ch in chars) {
                // The author's own insertion carries its look with it, with no change of its own.
                if (_track && !(ch.Ins != null && ch.Ins.Author == App.UserName)) {
                    if (ch.Format == null) {
                        ch.FormerLook = ch.Look.Copy();
                        ch.Format = rev ?? (rev = new Rev(App.UserName, 3, "Formatted: " + description));
                    } else if (!ch.Format.Description.Contains(description))
                        // Word folds a new change into the formatting change already there, whoever made it.
                        ch.Format.Description += ", " + description;
                }
                change(ch.Look);
            }
        }

        /// <summary>Paragraph formatting, tracked as a paragraph property change while tracking is on.</summary>
        public void FormatParagraph(Ch mark, Action<ParaLook> change, string description) {
            var look = mark.Para.Copy();
            change(look);
            if (Same(look, mark.Para)) return;
            Touch();
            if (_track) {
                if (mark.ParaRev == null) {
                    mark.FormerPara = mark.Para.Copy();
                    mark.ParaRev = new Rev(App.UserName, 10, "Formatted: " + description);
                } else if (!mark.ParaRev.Description.Contains(description)) mark.ParaRev.Description += ", " + description;
            }
            change(mark.Para);
        }

        private static bool Same(object one, object other) {
            return one.GetType().GetFields().All(f => Equals(f.GetValue(one), f.GetValue(other)));
        }
    }

    public sealed class Paras : MarshalByRefObject {
        private readonly Doc _doc;
        public Paras(Doc doc) { _doc = doc; }
        public IEnumerator GetEnumerator() { return _doc.Story.Marks().Select(m => new Para(_doc, m)).ToList().GetEnumerator(); }
        public int Count { get { return _doc.Story.Marks().Count; } }
        public object get_Item(int Index) {
            var marks = _doc.Story.Marks();
            if (Index < 1 || Index > marks.Count) throw new COMException("The requested member of the collection does not exist.");
            return new Para(_doc, marks[Index - 1]);
        }
    }

    public sealed class StyleImpl {
        public StyleImpl(string name) { NameLocal = name; }
        public string NameLocal { get; private set; }
        public override string ToString() { return NameLocal; }
    }

    public sealed class Para : MarshalByRefObject {
        private static readonly Dictionary<int, string> Builtin = new Dictionary<int, string> {
            { -1, "Normal" }, { -2, "Heading 1" }, { -3, "Heading 2" }, { -4, "Heading 3" },
            { -63, "Title" }, { -49, "List Bullet" }, { -50, "List Number" }, { -181, "Quote" }
        };
        private readonly Doc _doc;
        public readonly Ch Mark;
        public Para(Doc doc, Ch mark) { _doc = doc; Mark = mark; }

        public object Range { get { return new TextRange(_doc, _doc.Story.ParagraphStart(Mark), _doc.Story.Pos(Mark) + 1); } }

        public object Style {
            get { return new StyleImpl(Mark.Para.Style); }
            set {
                // Only the eight built-in style numbers in Builtin are known, so any other
                // WdBuiltinStyle value throws KeyNotFoundException. Word accepts every built-in
                // style.
                string name = value is string ? (string)value : Builtin[Convert.ToInt32(value)];
                _doc.FormatParagraph(Mark, p => { p.Style = name; p.Numbered = name.StartsWith("List", StringComparison.Ordinal); }, "Style: " + name);
            }
        }

        public int Alignment { get { return Mark.Para.Alignment; } set { _doc.FormatParagraph(Mark, p => p.Alignment = value, "Alignment " + value); } }
        public float FirstLineIndent { get { return Mark.Para.FirstLineIndent; } set { _doc.FormatParagraph(Mark, p => p.FirstLineIndent = value, "First line indent " + value); } }
        public float LeftIndent { get { return Mark.Para.LeftIndent; } set { _doc.FormatParagraph(Mark, p => p.LeftIndent = value, "Left indent " + value); } }
        public float LineSpacing { get { return Mark.Para.LineSpacing; } set { _doc.FormatParagraph(Mark, p => p.LineSpacing = value, "Line spacing " + value); } }
        public int LineSpacingRule { get { return Mark.Para.LineSpacingRule; } set { _doc.FormatParagraph(Mark, p => p.LineSpacingRule = value, "Line spacing rule " + value); } }
        public float SpaceBefore { get { return Mark.Para.SpaceBefore; } set { _doc.FormatParagraph(Mark, p => p.SpaceBefore = value, "Space before " + value); } }
        public float SpaceAfter { get { return Mark.Para.SpaceAfter; } set { _doc.FormatParagraph(Mark, p => p.SpaceAfter = value, "Space after " + value); } }

        /// <summary>Word takes the outline level from the heading styles; everything else is body text.</summary>
        public int OutlineLevel {
            get {
                string style = Mark.Para.Style;
                int level;
                if (style.StartsWith("Heading ", StringComparison.Ordinal) && int.TryParse(style.Substring(8), out level))
                    return level;
                return 10;
            }
        }
    }

    public sealed class TextRange : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly Comment _comment;
        private readonly int _start, _end;
        private readonly Retrieval _retrieval = new Retrieval();

        public TextRange(Doc doc, int start, int end) { _doc = doc; _start = start; _end = end; }

        /// <summary>A comment's own text, which lives in the comments story.</summary>
        public TextRange(Doc doc, Comment comment) { _doc = doc; _comment = comment; }

        private IEnumerable<Ch> Chars { get { return _doc.Story.Chars.Skip(_start).Take(_end - _start); } }

        public string Text {
            get {
                if (_comment != null) return _comment.Text;
                var text = new StringBuilder();
                foreach (var ch in Chars) if (_doc.Reads(ch)) text.Append(ch.C);
                return text.ToString();
            }
            set {
                _doc.Touch();
                _doc.Story.Replace(_start, _end, value ?? "", _doc.TrackRevisions, _doc.App.UserName);
            }
        }

        public int Start { get { return _start; } }
        public int End { get { return _comment != null ? _comment.Text.Length : _end; } }
        public object Font { get { return new FontImpl(_doc, _start, _end); } }
        public int StoryType { get { return _comment != null ? 4 : 1; } }

        private int Flag(Func<Look, bool> of) {
            var chars = Chars.Where(c => c.C != Story.Mark).ToList();
            if (chars.Count == 0) return 0;
            if (chars.All(c => of(c.Look))) return -1;
            return chars.Any(c => of(c.Look)) ? 9999999 : 0;
        }

        public int Bold { get { return Flag(l => l.Bold); } set { _doc.FormatChars(_start, _end, l => l.Bold = value != 0, value != 0 ? "Font: Bold" : "Font: Not Bold"); } }
        public int Italic { get { return Flag(l => l.Italic); } set { _doc.FormatChars(_start, _end, l => l.Italic = value != 0, value != 0 ? "Font: Italic" : "Font: Not Italic"); } }
        public int Underline {
            get {
                var chars = Chars.Where(c => c.C != Story.Mark).Select(c => c.Look.Underline).Distinct().ToList();
                return chars.Count == 0 ? 0 : chars.Count == 1 ? chars[0] : 9999999;
            }
            set { _doc.FormatChars(_start, _end, l => l.Underline = value, value != 0 ? "Underline" : "No underline"); }
        }

        public object Revisions {
            get {
                var runs = _comment != null ? new List<RevRun>()
                    : _doc.Runs().Where(r => r.Start < _end && r.End > _start || (_start == _end && r.Start <= _start && r.End > _start)).ToList();
                return new RevisionsImpl(_doc, runs);
            }
        }

        public int LanguageID {
            get { var first = Chars.FirstOrDefault(); return first == null ? 1049 : first.Look.Language; }
            set { _doc.FormatChars(_start, _end, l => l.Language = value, "Language " + value); }
        }

        public object ListFormat { get { return new ListFormatImpl(_doc, _doc.Story.MarkAt(_start)); } }
        public object TextRetrievalMode { get { return _retrieval; } }

        /// <summary>Range.Information; 12 is wdWithInTable, the one question the add-in asks.</summary>
        public object get_Information(int Type) {
            // Any other question throws here, while Word answers every WdInformation value.
            if (Type != 12) throw new COMException("The stand-in answers only wdWithInTable.");
            // A range lies in a table when a paragraph it touches is a table cell's.
            for (int i = _start; i <= Math.Min(_end, _doc.Story.Length - 1); i++)
                if (_doc.Story.MarkAt(i).Para.InTable) return true;
            return false;
        }
    }

    public sealed class Retrieval : MarshalByRefObject {
        public bool IncludeHiddenText { get; set; }
        public bool IncludeFieldCodes { get; set; }
    }

    public sealed class FontImpl : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly int _start, _end;
        public FontImpl(Doc doc, int start, int end) { _doc = doc; _start = start; _end = end; }
        private Look First { get { return _start < _doc.Story.Length ? _doc.Story.Chars[_start].Look : new Look(); } }
        public float Size { get { return First.Size; } set { _doc.FormatChars(_start, _end, l => l.Size = value, "Font: " + value + " pt"); } }
        public string Name { get { return First.Font; } set { _doc.FormatChars(_start, _end, l => l.Font = value, "Font: " + value); } }
    }

    public sealed class ListFormatImpl : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly Ch _mark;
        public ListFormatImpl(Doc doc, Ch mark) { _doc = doc; _mark = mark; }
        // 2 and 3 are Word's bulleted and outline-numbered list types.
        public int ListType { get { return !_mark.Para.Numbered ? 0 : (_mark.Para.Style == "List Bullet" ? 2 : 3); } }
        public void RemoveNumbers(object NumberType) { _doc.FormatParagraph(_mark, p => p.Numbered = false, "No numbering"); }
    }

    public sealed class Win : MarshalByRefObject {
        private readonly Doc _doc;
        public readonly ViewImpl ViewOf = new ViewImpl();
        public int SelStart, SelEnd;
        public Win(Doc doc) { _doc = doc; ViewOf.Document = doc; }
        public object Document { get { return _doc; } }
        public object Selection { get { return new Sel(_doc, this); } }
        public object View { get { return ViewOf; } }
        public void Activate() { _doc.App.Activate(_doc); }
    }

    public sealed class Wins : MarshalByRefObject {
        private readonly Win _window;
        public Wins(Win window) { _window = window; }
        /// <summary>
        /// Only the document's one window is listed, while Word lists every window opened on the
        /// document.
        /// </summary>
        public IEnumerator GetEnumerator() { return new[] { _window }.GetEnumerator(); }
    }

    public sealed class Sel : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly Win _window;
        public Sel(Doc doc, Win window) { _doc = doc; _window = window; }
        public int Start { get { return _window.SelStart; } }
        public int End { get { return _window.SelEnd; } }
        /// <summary>
        /// Always reports the main text story (1), while in Word the selection can lie in another
        /// story, such as comments or footnotes.
        /// </summary>
        public int StoryType { get { return 1; } }
        public object Range { get { return new TextRange(_doc, _window.SelStart, _window.SelEnd); } }
    }

    /// <summary>A window's view. Word opens documents with balloons and every reviewer shown.</summary>
    public sealed class ViewImpl : MarshalByRefObject {
        public readonly HashSet<string> Hidden = new HashSet<string>();
        public bool ShowRevisionsAndComments { get; set; } = true;
        public int RevisionsView { get; set; } = 0;
        public bool ShowInsertionsAndDeletions { get; set; } = true;
        public bool ShowComments { get; set; } = true;
        public int MarkupMode { get; set; } = 0;
        public Doc Document;
        public object Reviewers { get { return new ReviewersImpl(this, Document); } }
    }

    public sealed class ReviewersImpl : MarshalByRefObject {
        private readonly ViewImpl _view;
        private readonly Doc _doc;
        public ReviewersImpl(ViewImpl view, Doc doc) { _view = view; _doc = doc; }

        /// <summary>Everyone who made a change or a comment in the document.</summary>
        public IEnumerator GetEnumerator() {
            var story = _doc.Story;
            return story.Revisions().Select(r => r.Rev.Author).Concat(story.Comments.Select(c => c.Author))
                .Distinct().Select(n => new ReviewerImpl(_view, n)).ToList().GetEnumerator();
        }
    }

    public sealed class ReviewerImpl : MarshalByRefObject {
        private readonly ViewImpl _view;
        private readonly string _name;
        public ReviewerImpl(ViewImpl view, string name) { _view = view; _name = name; }
        public bool Visible {
            get { return !_view.Hidden.Contains(_name); }
            set { if (value) _view.Hidden.Remove(_name); else _view.Hidden.Add(_name); }
        }
    }

    public sealed class RevisionsImpl : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly List<RevRun> _runs;
        public RevisionsImpl(Doc doc, List<RevRun> runs) { _doc = doc; _runs = runs; }
        public IEnumerator GetEnumerator() { return _runs.Select(r => new RevisionImpl(_doc, r)).ToList().GetEnumerator(); }
        public int Count { get { return _runs.Count; } }
    }

    public sealed class RevisionImpl : MarshalByRefObject {
        private readonly Doc _doc;
        public readonly RevRun Run;
        public RevisionImpl(Doc doc, RevRun run) { _doc = doc; Run = run; }
        public string Author { get { return Run.Rev.Author; } }
        public int Type { get { return Run.Rev.Type; } }
        public object Range { get { return new TextRange(_doc, Run.Start, Run.End); } }
        public string FormatDescription { get { return Run.Rev.Description; } }

        public void Reject() {
            // A document that allows only tracked changes lets nobody accept or reject them.
            if (_doc.ProtectionType == Doc.AllowOnlyRevisions) throw new COMException("This command is not available because the document is protected.");
            _doc.Touch();
            _doc.Story.Reject(Run);
        }
    }

    public sealed class CommentsImpl : MarshalByRefObject {
        private readonly Doc _doc;
        public CommentsImpl(Doc doc) { _doc = doc; }
        public IEnumerator GetEnumerator() { return _doc.Story.Comments.Select(c => new CommentImpl(_doc, c)).ToList().GetEnumerator(); }
        public int Count { get { return _doc.Story.Comments.Count; } }

        /// <summary>The reference mark goes right after the text the comment is on.</summary>
        public object Add(TextRange Range, object Text) {
            _doc.Touch();
            var story = _doc.Story;
            var comment = new Comment { Author = _doc.App.UserName, Text = Text as string ?? "" };
            comment.First = Range.Start < Range.End ? story.Chars[Range.Start] : null;
            comment.Mark = new Ch { C = Story.CommentMark, Comment = comment, Look = story.Chars[Math.Max(0, Range.End - 1)].Look.Copy() };
            story.Chars.Insert(Range.End, comment.Mark);
            story.Comments.Add(comment);
            story.Comments.Sort((a, b) => story.Pos(a.Mark).CompareTo(story.Pos(b.Mark)));
            return new CommentImpl(_doc, comment);
        }
    }

    public sealed class CommentImpl : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly Comment _comment;
        public CommentImpl(Doc doc, Comment comment) { _doc = doc; _comment = comment; }
        public object Range { get { return new TextRange(_doc, _comment); } }
        public object Reference { get { int at = _doc.Story.Pos(_comment.Mark); return new TextRange(_doc, at, at + 1); } }
        public object Scope {
            get {
                int mark = _doc.Story.Pos(_comment.Mark);
                int first = _comment.First == null ? -1 : _doc.Story.Pos(_comment.First);
                return new TextRange(_doc, first < 0 || first > mark ? mark : first, mark);
            }
        }
        public string Author { get { return _comment.Author; } set { _comment.Author = value; } }
    }

    public sealed class BookmarksImpl : MarshalByRefObject {
        private readonly Doc _doc;
        public BookmarksImpl(Doc doc) { _doc = doc; }
        public IEnumerator GetEnumerator() {
            // Hidden bookmarks, whose names begin with an underscore, are listed only on request.
            return _doc.Story.Bookmarks.Where(b => _doc.ShowHidden || !b.Hidden).Select(b => new BookmarkImpl(_doc, b)).ToList().GetEnumerator();
        }
        public bool ShowHidden { get { return _doc.ShowHidden; } set { _doc.ShowHidden = value; } }
        public object Add(string Name, object Range) {
            var range = (TextRange)Range;
            var story = _doc.Story;
            _doc.Touch();
            // Any name is accepted here, while Word refuses bookmark names that break its naming
            // rules.
            story.Bookmarks.RemoveAll(b => b.Name == Name);
            var bookmark = new Bookmark { Name = Name };
            bookmark.StartAt = range.Start < story.Length ? story.Chars[range.Start] : null;
            bookmark.EndAt = range.End < story.Length ? story.Chars[range.End] : null;
            story.Bookmarks.Add(bookmark);
            return new BookmarkImpl(_doc, bookmark);
        }
    }

    public sealed class BookmarkImpl : MarshalByRefObject {
        private readonly Doc _doc;
        private readonly Bookmark _bookmark;
        public BookmarkImpl(Doc doc, Bookmark bookmark) { _doc = doc; _bookmark = bookmark; }
        public string Name { get { return _bookmark.Name; } }
        public int Start { get { return _doc.Story.Pos(_bookmark.StartAt); } set { _bookmark.StartAt = At(value); } }
        public int End { get { return _doc.Story.Pos(_bookmark.EndAt); } set { _bookmark.EndAt = At(value); } }
        /// <summary>
        /// Always reports the main text story (1), while Word reports the story the bookmark is in.
        /// </summary>
        public int StoryType { get { return 1; } }
        public void Delete() { _doc.Story.Bookmarks.Remove(_bookmark); }
        private Ch At(int position) { return position < _doc.Story.Length ? _doc.Story.Chars[position] : null; }
    }

    public sealed class TablesImpl : MarshalByRefObject {
        private readonly Doc _doc;
        public TablesImpl(Doc doc) { _doc = doc; }
        /// <summary>
        /// Enumerates no tables even when Count is above zero, whereas Word enumerates its Table
        /// objects.
        /// </summary>
        public IEnumerator GetEnumerator() { return new object[0].GetEnumerator(); }

        /// <summary>A table is a run of paragraphs in table cells.</summary>
        public int Count {
            get {
                int count = 0;
                bool inside = false;
                foreach (var mark in _doc.Story.Marks()) {
                    if (mark.Para.InTable && !inside) count++;
                    inside = mark.Para.InTable;
                }
                return count;
            }
        }
    }
}
