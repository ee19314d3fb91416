using System.Collections.Generic;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// Revising the assistant's own revisions, as the Word driver does. An edit
    /// that reaches a place holding another author's revision is refused.
    /// </summary>
    public static class OwnQuote
    {
        /// <summary>
        /// Whether any of the changes is an insertion or a deletion of the
        /// assistant's own.
        /// </summary>
        public static bool HoldsOwnText(IList<PendingChange> changes)
        {
            foreach (PendingChange change in changes)
            {
                if (!change.Own)
                    continue;
                if (change.Adds || change.Removes)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The text and comment marks to keep from view while matching: the
        /// assistant's own deletions, other authors' insertions and every
        /// comment mark.
        /// </summary>
        public static List<Span> Hidden(IList<PendingChange> changes, IList<int> commentMarks)
        {

            List<Span> hidden = new List<Span>();
            foreach (PendingChange change in changes)
            {
                // An own change is hidden only when it deletes, and another author's only when it
                // inserts, so matching reads the text as it will stand once the assistant's
                // deletions apply and before others' insertions are accepted.
                if (change.Own ? change.Removes : change.Adds)
                    hidden.Add(change.Span);
            }

            foreach (int mark in commentMarks)
                hidden.Add(new Span(mark, mark + 1));
            return hidden;
        }

        /// <summary>
        /// A change over a whole paragraph that nothing describes. It is
        /// attributed to another author, so it can never be taken for an edit
        /// of the assistant's own.
        /// </summary>
        public static PendingChange Undescribed(int paragraphLength)
        {
            return new PendingChange(new Span(0, paragraphLength), false, "other");
        }

        /// <summary>
        /// Whether the text reads as empty only because the assistant's own
        /// deletions cover all of it, with no other author's change in it.
        /// </summary>
        public static bool ReadsEmpty(
            IList<PendingChange> changes, int textLength)
        {

            // Empty text is never reported as emptied, so an empty expected text cannot locate an
            // empty paragraph.
            if (textLength == 0)
                return false;

            bool emptied = false;
            foreach (PendingChange change in changes)
            {
                if (change.Own && change.Removes)
                    emptied = true;

                // Any other author's change in the text refuses at once, even when own deletions
                // also cover all of it.
                if (!change.Own && change.Overlaps(0, textLength))
                    return false;
            }

            if (!emptied)
                return false;

            // Comment marks are left out here, so only change spans count towards covering the
            // text.
            List<Span> gone = Hidden(changes, new int[0]);
            // Every offset has to lie in some hidden span; with deletions at 0-3 and 3-5, a text
            // of length 5 reads empty and one of length 6 does not.
            for (int offset = 0; offset < textLength; offset++)
            {
                if (!Covered(gone, offset))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The extent of a text within the body, or the refusal to say so. An
        /// empty expected text is only located when revoking a paragraph the
        /// assistant's own deletions have emptied.
        /// </summary>
        public static OwnLocation Locate(
            string text, IList<PendingChange> changes, IList<int> commentMarks,
            string expected, bool revoke)
        {

            int from;
            int to;
            if (expected.Length == 0)
            {
                // An empty expected text is refused unless revoking a paragraph that own deletions
                // have emptied, so an edit can never be aimed at nothing.
                if (!revoke || !ReadsEmpty(changes, text.Length))
                    return new OwnLocation { Code = "document_changed" };
                from = 0;
                to = text.Length;
            }
            else
            {
                Location where = TextLocator.Locate(
                    text, Hidden(changes, commentMarks), expected);
                if (where.Outcome == Located.NotFound)
                    return new OwnLocation { Code = "expected_text_not_found" };
                if (where.Outcome == Located.Ambiguous)
                    return new OwnLocation { Code = "ambiguous_text" };
                from = where.From;
                to = where.To;
                // Only a revocation grows the span, so that a deletion next to the match is taken
                // back whole rather than in part.
                if (revoke)
                {
                    Span taken = RevokeExtent(from, to, changes);
                    from = taken.From;
                    to = taken.To;
                }
            }

            // Comment marks are checked on the final extent, including any part that revoking
            // added.
            foreach (int mark in commentMarks)
            {
                if (mark >= from && mark < to)
                    return new OwnLocation { Code = "revision_in_the_way" };
            }

            bool ownText = false;
            foreach (PendingChange change in changes)
            {
                // Own formatting neither stands in the way nor counts as own text; only own
                // insertions or deletions make the span editable.
                if (!change.Overlaps(from, to) || change.OwnFormatting)
                    continue;
                if (!change.Own)
                    return new OwnLocation { Code = "revision_in_the_way" };
                ownText = true;
            }
            // A span with no own insertion or deletion in it is refused, so only the assistant's
            // revisions are ever revised.
            if (!ownText)
                return new OwnLocation { Code = "not_own_edit" };
            return new OwnLocation { From = from, To = to };
        }

        /// <summary>
        /// The extent for changing the character formatting of a text, refused
        /// where it overlaps a change that is neither the assistant's own
        /// insertion nor its own formatting.
        /// </summary>
        public static OwnLocation ForFormatting(
            string text, IList<PendingChange> changes, IList<int> commentMarks,
            string expected)
        {

            if (expected.Length == 0)
                return new OwnLocation { Code = "document_changed" };

            Location where = TextLocator.Locate(
                text, Hidden(changes, commentMarks), expected);
            if (where.Outcome == Located.NotFound)
                return new OwnLocation { Code = "expected_text_not_found" };
            if (where.Outcome == Located.Ambiguous)
                return new OwnLocation { Code = "ambiguous_text" };
            // Any outcome besides found, not found and ambiguous is refused as in the way.
            if (where.Outcome != Located.Matched)
                return new OwnLocation { Code = "revision_in_the_way" };

            foreach (PendingChange change in changes)
            {
                if (!change.Overlaps(where.From, where.To))
                    continue;
                // Only another change that is neither an own insertion nor own formatting refuses
                // the span; an own deletion inside it does refuse.
                if (!change.Own || !change.Adds)
                {
                    if (!change.OwnFormatting)
                        return new OwnLocation { Code = "revision_in_the_way" };
                }
            }
            return new OwnLocation { From = where.From, To = where.To };
        }

        /// <summary>
        /// The span extended over the whole of the assistant's own deletions
        /// that adjoin it, so that taking a change back does not leave part of
        /// it behind as though still deleted.
        /// </summary>
        public static Span RevokeExtent(
            int from, int to, IList<PendingChange> changes)
        {
            bool grew;
            // The loop repeats until nothing grows, so chained deletions are all taken in: with
            // 2-5, 5-8 and 8-10 and a start of 10, the start moves to 8 and then to 2.
            do
            {
                grew = false;
                foreach (PendingChange change in changes)
                {
                    if (!change.Own || !change.Removes)
                        continue;
                    // A deletion must end exactly at the start and reach before it; one that only
                    // overlaps is not followed.
                    if (change.Span.To == from && change.Span.From < from)
                    {
                        from = change.Span.From;
                        grew = true;
                    }
                    if (change.Span.From == to && change.Span.To > to)
                    {
                        to = change.Span.To;
                        grew = true;
                    }
                }
            }
            while (grew);
            return new Span(from, to);
        }

        /// <summary>
        /// Whether a span is the whole text and an insertion by the assistant
        /// that nothing else revised.
        /// </summary>
        public static bool WholeOwnInsertion(
            Span extent, int textLength, IList<PendingChange> changes)
        {

            // Only the exact whole text can qualify, and empty text never does.
            if (textLength == 0 || extent.From != 0 || extent.To != textLength)
                return false;

            List<Span> insertions = new List<Span>();
            foreach (PendingChange change in changes)
            {
                if (!change.Overlaps(0, textLength) || change.OwnFormatting)
                    continue;
                if (!change.Own || !change.Adds)
                    return false;
                insertions.Add(change.Span);
            }

            // Own insertions must leave no offset uncovered, so text with an unrevised gap is not
            // whole.
            for (int offset = 0; offset < textLength; offset++)
            {
                if (!Covered(insertions, offset))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Whether one of the assistant's own insertions runs on from before a
        /// paragraph into it.
        /// </summary>
        public static bool RunsOn(
            IList<Span> ownInsertions, int paragraphStart)
        {
            foreach (Span span in ownInsertions)
            {
                // The insertion must begin at least one position before the paragraph and reach
                // past its start, so one that merely ends at the start does not run on.
                if (span.From <= paragraphStart - 1 && span.To > paragraphStart)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The paragraph mark to take along with the assistant's own insertion:
        /// its own, the one before it, or none.
        /// </summary>
        public static MarkTaken Mark(
            bool wholeOwnInsertion, bool markOwn, bool precedingRunsOn,
            bool lastInPlace)
        {

            if (!wholeOwnInsertion)
                return MarkTaken.None;
            // The paragraph's own mark wins; the one before it is taken only where an insertion
            // runs on into this paragraph and the place is the last.
            if (markOwn)
                return MarkTaken.Own;
            if (precedingRunsOn && lastInPlace)
                return MarkTaken.Preceding;
            return MarkTaken.None;
        }

        private static bool Covered(IList<Span> spans, int at)
        {
            foreach (Span other in spans)
            {
                if (at >= other.From && at < other.To)
                    return true;
            }
            return false;
        }
    }
}
