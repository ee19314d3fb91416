using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// Ids for the assistant's comments, kept as bookmarks that begin with a prefix of their own.
    /// </summary>
    public static class CommentId
    {
        /// <summary>What every id this driver makes begins with.</summary>
        public const string Prefix = "_RensarenC";

        /// <summary>A fresh id. Twelve hexadecimal digits are unique enough for the lifetime of one document.</summary>
        public static string New()
        {
            // The "N" format gives 32 hex digits without hyphens; only the first 12 are kept.
            return Prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>Whether a bookmark is ours, and not one the document already carried.</summary>
        public static bool IsOurs(string bookmark)
        {
            return bookmark != null && bookmark.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// The bookmark that marks each of the assistant's comments, when there is one.
        ///
        /// A comment is matched to its mark by where the two stand: a pairing is taken only when neither
        /// the comment nor the bookmark has another match at least as close; the rest get none.
        /// </summary>
        public static string[] Assign(IList<CommentAnchor> comments, IList<KeyValuePair<string, Span>> bookmarks, string ourAuthor)
        {
            string[] assigned = new string[comments.Count];
            // A null distance marks a pair that is not a candidate: the comment is not ours, the
            // bookmark lacks the prefix, or the two do not touch.
            int?[,] distances = new int?[comments.Count, bookmarks.Count];
            for (int c = 0; c < comments.Count; c++)
            {
                if (comments[c].Author != ourAuthor) continue;
                for (int b = 0; b < bookmarks.Count; b++)
                {
                    if (IsOurs(bookmarks[b].Key)) distances[c, b] = Distance(comments[c], bookmarks[b].Value);
                }
            }
            for (int c = 0; c < comments.Count; c++)
            {
                for (int b = 0; b < bookmarks.Count; b++)
                {
                    int? distance = distances[c, b];
                    if (distance == null) continue;
                    bool improvable = true;
                    for (int other = 0; other < bookmarks.Count && improvable; other++)
                    {
                        // A lifted comparison with null is false, so non-candidates never block.
                        // An equal distance does block, so a tie leaves both sides unassigned.
                        if (other != b && distances[c, other] <= distance) improvable = false;
                    }
                    for (int other = 0; other < comments.Count && improvable; other++)
                    {
                        if (other != c && distances[other, b] <= distance) improvable = false;
                    }
                    // At most one bookmark qualifies per comment, because a qualifying pair must
                    // be strictly closer than any other for that comment.
                    if (improvable) assigned[c] = bookmarks[b].Key;
                }
            }
            return assigned;
        }

        /// <summary>
        /// The assistant's own bookmarks that none of the assistant's comments answers to.
        /// </summary>
        public static List<string> Orphans(IList<CommentAnchor> comments, IList<KeyValuePair<string, Span>> bookmarks, string ourAuthor)
        {
            List<string> orphans = new List<string>();
            foreach (KeyValuePair<string, Span> candidate in bookmarks)
            {
                if (!IsOurs(candidate.Key)) continue;
                bool answered = false;
                foreach (CommentAnchor comment in comments)
                {
                    // Any overlap counts as an answer here, even where Assign gave that comment a
                    // different bookmark or none.
                    if (comment.Author == ourAuthor && Distance(comment, candidate.Value) != null) answered = true;
                }
                if (!answered) orphans.Add(candidate.Key);
            }
            return orphans;
        }

        /// <summary>The two spans together: where a comment covers its reference and where it covers its own text.</summary>
        public static Span Marked(Span scope, Span reference)
        {
            return new Span(Math.Min(scope.From, reference.From), Math.Max(scope.To, reference.To));
        }

        /// <summary>
        /// How far a bookmark stands from a comment, or null when it does not belong to that comment.
        ///
        /// A bookmark belongs to a comment when it meets the union of the comment's scope and reference;
        /// its distance is the smaller one to either.
        /// </summary>
        private static int? Distance(CommentAnchor comment, Span bookmark)
        {
            Span marked = Marked(comment.Scope, comment.Reference);
            // A collapsed bookmark matches anywhere inside the marked span, ends included. A
            // non-empty one must overlap, and merely touching does not count. With marked [10,20),
            // [20,20) matches but [20,25) does not.
            bool matches = bookmark.From == bookmark.To
                ? marked.From <= bookmark.From && bookmark.From <= marked.To
                : bookmark.From < marked.To && bookmark.To > marked.From;
            return matches ? (int?)Math.Min(Apart(bookmark, marked), Apart(bookmark, comment.Reference)) : null;
        }

        private static int Apart(Span one, Span other)
        {
            // This is the sum of both endpoint gaps: [12,18) against [10,20) is 2 + 2 = 4.
            return Math.Abs(one.From - other.From) + Math.Abs(one.To - other.To);
        }
    }

    /// <summary>
    /// Lists comments within a budget, with ids from the assistant's bookmarks.
    /// </summary>
    public static class CommentListing
    {
        /// <summary>
        /// What a listing entry costs beyond its two strings: the keys and the rest of the entry.
        /// </summary>
        private const int Overhead = 96;

        /// <summary>
        /// Describes the candidates in order and cuts the listing into the budget. At least one entry is
        /// always shown.
        /// </summary>
        public static List<IDictionary<string, object>> Describe<T>(
            IList<KeyValuePair<T, CommentAnchor>> found, IList<KeyValuePair<string, Span>> bookmarks,
            string ourAuthor, Func<T, IDictionary<string, object>> describe, int maxChars, ref bool truncated)
        {
            List<CommentAnchor> anchors = new List<CommentAnchor>(found.Count);
            foreach (KeyValuePair<T, CommentAnchor> pair in found) anchors.Add(pair.Value);
            string[] ids = CommentId.Assign(anchors, bookmarks, ourAuthor);
            List<IDictionary<string, object>> shown = new List<IDictionary<string, object>>();
            int used = 0;
            for (int i = 0; i < found.Count; i++)
            {
                IDictionary<string, object> described = describe(found[i].Key);
                // A candidate that describes to null is skipped. It uses no budget and takes no
                // id.
                if (described == null) continue;
                int cost = Length(described, "text") + Length(described, "scope") + Overhead;
                // The first shown entry is kept even when it alone exceeds the budget. After that,
                // the listing stops at the first entry that does not fit; later, smaller ones are
                // not tried.
                if (shown.Count > 0 && used + cost > maxChars)
                {
                    truncated = true;
                    break;
                }
                // The id goes in afterwards and is covered by the overhead.
                described["id"] = ids[i];
                used += cost;
                shown.Add(described);
            }
            return shown;
        }

        /// <summary>The length of a string entry in a description, 0 when it is not one.</summary>
        private static int Length(IDictionary<string, object> described, string key)
        {
            object value;
            return described.TryGetValue(key, out value) && value is string ? ((string)value).Length : 0;
        }
    }

    /// <summary>One comment, for matching the assistant's marks: its author, the span it
    /// reports and the span it is anchored to.</summary>
    public struct CommentAnchor
    {
        public CommentAnchor(string author, Span scope, Span reference)
        { Author = author; Scope = scope; Reference = reference; }

        public string Author { get; private set; }
        public Span Scope { get; private set; }
        public Span Reference { get; private set; }
    }

    /// <summary>
    /// The export's destination, free of every name that already exists.
    /// </summary>
    public static class PdfPath
    {
        /// <summary>How many numbered names are tried before the export gives up.</summary>
        private const int MaxAttempts = 99;

        /// <summary>The first free name in the given folder.</summary>
        /// <returns>The full path, or null when every candidate is taken.</returns>
        public static string Next(string folder, string name, Func<string, bool> exists)
        {
            for (int index = 1; index <= MaxAttempts; index++)
            {
                // The names tried are "name.pdf", then "name (2).pdf" up to "name (99).pdf".
                string file = index == 1 ? name + ".pdf" : name + " (" + index + ").pdf";
                string path = Path.Combine(folder, file);
                if (!exists(path)) return path;
            }
            return null;
        }
    }

    /// <summary>The first edit in a request the person's answer refuses, and the kind that refuses it.</summary>
    public sealed class ForbiddenOperation
    {
        public ForbiddenOperation(int index, string op) { Index = index; Op = op; }
        public int Index { get; private set; }
        public string Op { get; private set; }
    }

    /// <summary>
    /// A span of positions as Word counts them: characters from the beginning of the document, the
    /// beginning itself being position 0.
    /// </summary>
    public struct Span : System.IEquatable<Span>
    {
        /// <summary>A span from one position to another, the end not owned.</summary>
        public Span(int from, int to) { From = from; To = to; }

        public int From { get; private set; }
        public int To { get; private set; }

        public bool Equals(Span other)
        {
            return From == other.From && To == other.To;
        }

        public override bool Equals(object obj)
        {
            return obj is Span && Equals((Span)obj);
        }

        public override int GetHashCode()
        {
            return From * 397 ^ To;
        }

        public override string ToString()
        {
            return "[" + From + ", " + To + ")";
        }
    }

    /// <summary>How a reading ended.</summary>
    public sealed class Location
    {
        /// <summary>What happened, and how safely it may be used.</summary>
        public Located Outcome { get; set; }

        /// <summary>Where the text starts, when there is one to report.</summary>
        public int From { get; set; }

        /// <summary>Where it ends, positions.</summary>
        public int To { get; set; }
    }

    /// <summary>
    /// Finds expected text in a reading, with the hidden spans left out of the comparison.
    /// </summary>
    public static class TextLocator
    {
        /// <summary>Searches <paramref name="text"/> for <paramref name="expected"/>.</summary>
        /// <param name="text">The reading, positions counted by Word.</param>
        /// <param name="hidden">The spans left out of the comparison, as Word counts them.</param>
        /// <param name="expected">The text it was shown.</param>
        /// <returns>Exactly one place, and where it is, or the reason it cannot be used.</returns>
        public static Location Locate(string text, IList<Span> hidden, string expected)
        {
            StringBuilder matchable = new StringBuilder(text.Length);
            List<int> reportedAt = new List<int>(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // Each position is checked against every hidden span, which costs text length
                // times span count.
                if (Inside(hidden, i)) continue;
                matchable.Append(text[i]);
                reportedAt.Add(i);
            }
            string remaining = matchable.ToString();
            // An empty expected text matches only a reading with no text of its own. If the
            // reading's only text is hidden, the result is NotAlone.
            if (expected.Length == 0)
            {
                if (remaining.Length > 0) return new Location { Outcome = Located.NotEmpty };
                // Empty apart from hidden text: that is in the way.
                return new Location { Outcome = text.Length == 0 ? Located.Matched : Located.NotAlone, From = 0, To = 0 };
            }
            int at = remaining.IndexOf(expected, StringComparison.Ordinal);
            if (at < 0) return new Location { Outcome = Located.NotFound };
            // The second search starts one character later, so overlapping repeats count: "aa" in
            // "aaa" is Ambiguous.
            if (remaining.IndexOf(expected, at + 1, StringComparison.Ordinal) >= 0)
                return new Location { Outcome = Located.Ambiguous };
            int from = reportedAt[at];
            // The end maps back to one past the last matched character. With a 2-character
            // hidden span in the middle of a 5-character match, the result is from..from+7.
            int to = reportedAt[at + expected.Length - 1] + 1;
            // A match that spans hidden text is not alone.
            return new Location { Outcome = to - from == expected.Length ? Located.Matched : Located.NotAlone, From = from, To = to };
        }

        private static bool Inside(IList<Span> spans, int at)
        {
            foreach (Span span in spans)
            {
                if (at >= span.From && at < span.To) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// What a revision type number means, sorted into the kinds this driver distinguishes.
    /// </summary>
    public static class RevisionTypes
    {
        /// <summary>Insertions of every kind.</summary>
        private static readonly HashSet<int> Insertions = new HashSet<int> { 1, 15, 16, 20 };

        /// <summary>Deletions, including a table's and a cell's.</summary>
        private static readonly HashSet<int> Deletions = new HashSet<int> { 2, 14, 17, 21 };

        /// <summary>Changes to formatting and properties.</summary>
        private static readonly HashSet<int> Formatting = new HashSet<int> { 3, 4, 8, 10, 11, 12, 13, 18, 19 };

        /// <summary>Whether Word calls this kind an insertion.</summary>
        public static bool IsInsertion(int type) { return Insertions.Contains(type); }

        /// <summary>Whether Word calls this kind a deletion.</summary>
        public static bool IsDeletion(int type) { return Deletions.Contains(type); }

        /// <summary>Whether Word calls this kind a formatting change.</summary>
        public static bool IsFormatting(int type) { return Formatting.Contains(type); }
    }

    /// <summary>
    /// What an empty paragraph reads as, and why a read could not be settled.
    /// </summary>
    public static class EmptyParagraph
    {
        /// <summary>
        /// The approved text when it has any; an empty string when it is empty, the paragraph holds a
        /// single position and is not in a table; otherwise null.
        /// </summary>
        public static string Reading(string approved, int positions, Func<bool> inTable)
        {
            if (!string.IsNullOrEmpty(approved)) return approved;
            // The table test runs only when the approved text is empty and the paragraph holds one
            // position. A null approved text stays null.
            return approved != null && positions == 1 && !inTable() ? "" : null;
        }

        /// <summary>
        /// Why a read moves no marks, one word per cause, or null when nothing stands in the way.
        /// </summary>
        public static string Refusal(int positionsBeforeMark, bool inTable, bool markPending)
        {
            // Any position before the mark, or a table, means the document changed; this is
            // checked before a pending mark.
            if (positionsBeforeMark != 0 || inTable) return "document_changed";
            return markPending ? "revision_in_the_way" : null;
        }
    }

    /// <summary>What an edit added and removed, counted from where it began, and the revisions that were there when it began.</summary>
    public sealed class AppliedEdit
    {
        /// <summary>A change that removed none of its own insertions.</summary>
        public AppliedEdit(int start, int deleted, int inserted) : this(start, deleted, inserted, 0) { }
        public IList<RevisionFact> Existing { get; set; } = new List<RevisionFact>();

        /// <summary>A change that adds or removes text the document counts.</summary>
        /// <param name="deleted">What it removed.</param>
        /// <param name="inserted">What it added.</param>
        /// <param name="removed">What it removed by collapsing text it had inserted, which the document no longer counts anywhere.</param>
        public AppliedEdit(int start, int deleted, int inserted, int removed)
        {
            Start = start; Deleted = deleted; Inserted = inserted; Removed = removed;
        }

        /// <summary>Where it began, as Word counts it from where the document began.</summary>
        public int Start { get; private set; }

        /// <summary>What it removed.</summary>
        public int Deleted { get; private set; }

        /// <summary>What it added.</summary>
        public int Inserted { get; private set; }

        /// <summary>What it removed by collapsing text it had inserted.</summary>
        public int Removed { get; private set; }

        /// <summary>Whether it changed formatting, so that a formatting revision beside the edit may be its own.</summary>
        public bool Formats { get; set; }

        /// <summary>Where the changed part begins in the rewritten text.</summary>
        public int At { get; set; }
        /// <summary>How far the end moved relative to where the rewrite begins.</summary>
        public int Grown { get; set; }

        /// <summary>Whether the edit only changed formatting, so that no addition or deletion is its own.</summary>
        public bool FormatsOnly { get; set; }

        /// <summary>Whether a revision belongs to this edit: an addition or deletion of its own, or a formatting change it made.</summary>
        /// <param name="shift">How far later edits moved the revision's position.</param>
        public bool Reports(RevisionFact revision, int shift)
        {
            if (!revision.Formatting) return !FormatsOnly;
            if (!Formats) return false;
            // A formatting revision that was already there over the same place is only this edit's when
            // its description changed.
            var shifted = new RevisionFact(revision.Author, true, revision.Start - shift, revision.End - shift, revision.Description);
            foreach (RevisionFact before in Existing)
            {
                // The first matching earlier formatting revision decides. If either description is
                // missing, the revision is not this edit's.
                if (before.Formatting && FormattingDiff.Moved(before, shifted, At, Grown)) return shifted.Description != null && before.Description != null && shifted.Description != before.Description;
            }
            return true;
        }
    }

    /// <summary>Where each edit's revisions landed in the text after the whole batch.</summary>
    public static class FinalSpans
    {
        /// <summary>The spans of the revisions the edits made, counted in the resulting text.</summary>
        public static System.Collections.Generic.List<Span> Of(System.Collections.Generic.IList<AppliedEdit> applied)
        {
            var finals = new System.Collections.Generic.List<Span>();
            for (int i = 0; i < applied.Count; i++)
            {
                int start = applied[i].Start;
                for (int j = i + 1; j < applied.Count; j++)
                    if (applied[j].Start <= applied[i].Start) start += applied[j].Inserted - applied[j].Removed;
                // The span covers deleted and inserted text together, as both remain in the text
                // as revisions.
                finals.Add(new Span(start, start + applied[i].Deleted + applied[i].Inserted));
            }
            return finals;
        }
    }

    /// <summary>
    /// A revision that is in the document before an edit: its position, whether it was the assistant's
    /// own, and what kind of change it is.
    /// </summary>
    public struct PendingChange
    {
        public PendingChange(Span span, bool own, string kind)
        {
            Span = span; Own = own; Kind = kind;
        }

        public Span Span { get; private set; }
        public bool Own { get; private set; }

        /// <summary>insert, delete, move_from, move_to or format.</summary>
        public string Kind { get; private set; }

        /// <summary>Whether it adds text to the document.</summary>
        public bool Adds { get { return Kind == "insert" || Kind == "move_to"; } }

        /// <summary>Whether it removes text from the document.</summary>
        public bool Removes { get { return Kind == "delete" || Kind == "move_from"; } }

        /// <summary>Whether it is the assistant's own formatting.</summary>
        public bool OwnFormatting { get { return Own && Kind == "format"; } }

        /// <summary>Whether it reaches into the given range.</summary>
        public bool Overlaps(int from, int to)
        {
            // Ends are not owned, so a change ending exactly at from does not overlap.
            return Span.From < to && Span.To > from;
        }
    }

    /// <summary>
    /// Where the assistant's own text stands in a reading.
    /// </summary>
    public sealed class OwnLocation
    {
        /// <summary>Whether the text is there and is the assistant's own.</summary>
        public string Code { get; set; }

        /// <summary>Where it is now, Word's count, the end not owned.</summary>
        public int From { get; set; }
        public int To { get; set; }
    }
}
