/*
 * Applies a batch of edit operations to a Word document and builds the dictionary answer sent back
 * to the hub. Apply enters a Bracket, pins the reading view and sends each operation through Run
 * to one operation method. Most operation methods find their target through Locate or OwnQuote and
 * record an AppliedEdit with its result dictionary in the shared Batch, so that every reported
 * span can be recomputed once the whole batch has run. The first Refusal or exception stops the
 * loop: the undo record is closed and TakeBack undoes the batch once, comparing a snapshot of
 * text, revision count and comment count with the one taken before. Bracket.Leave runs in every
 * case, and any setting it could not put back is listed under notRestored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rensaren.WordDriver.Core;
using Word = Microsoft.Office.Interop.Word;

namespace Rensaren.WordDriver
{
    /// <summary>
    /// document.edit: the batch runs inside a bracket, every operation as the assistant's tracked
    /// change, and when one cannot be made the whole batch is taken back through Word's undo.
    /// </summary>
    internal static class Edits
    {
        /// <summary>
        /// Codes the hub sees in a failure's "code" field: Forbid is used only by Forbidden, Failed
        /// for unserved operations and unexpected exceptions, Changed when the document no longer
        /// fits the request, and InTheWay when a pending revision blocks the edit.
        /// </summary>
        private const string Forbid = "forbidden_by_product";
        private const string Failed = "editor_failed";
        private const string Changed = "document_changed";
        private const string InTheWay = "revision_in_the_way";
        /// <summary>
        /// Outline levels below this count as title-like: InsertParagraph compares the last
        /// paragraph's OutlineLevel with it.
        /// </summary>
        private const int BodyTextLevel = 10;
        // WdBuiltinStyle numbers: Normal, and the two list styles a request may ask for.
        private const int NormalStyle = -1;
        /// <summary>
        /// A requested style equal to either of these marks the new paragraph as a list item, which
        /// feeds NewParagraphStyle.Normal in InsertParagraph.
        /// </summary>
        private const int BulletList = -49;
        private const int NumberedList = -50;

        /// <summary>
        /// The driver's own folder under the local application data, for the journal and the bracket
        /// markers. Read at each call, so it follows the profile the process runs under.
        /// </summary>
        public static string MarkerDirectory
        {
            // Only the path is built here; nothing in this getter creates the folder.
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Rensaren", "WordDriver");
            }
        }

        /// <summary>The answer for a batch holding a kind the hub does not allow: nothing is run.</summary>
        public static IDictionary<string, object> Forbidden(ForbiddenOperation action)
        {
            // Nothing has run, so applied is 0 and results stay empty; the failure carries the
            // forbidden operation's index.
            return Answer("rolled_back", 0, Failure(action.Index, Forbid, action.Op + " is forbidden by the product"),
                new List<object>());
        }

        /// <summary>
        /// Runs every operation of the request in order inside one bracket, then either rewrites
        /// the reported spans to final positions or undoes the whole batch. Status is "applied",
        /// "rolled_back" or "rollback_failed".
        /// </summary>
        public static IDictionary<string, object> Apply(Word.Document document, EditRequest request)
        {
            Bracket bracket;
            // Enter can refuse before any edit; the exception carries a code and the settings it
            // could not restore.
            try { bracket = Bracket.Enter(document, request.UndoLabel, MarkerDirectory); }
            catch (BracketRefusedException refused)
            {
                // Nothing ran, so only settings the bracket could not put back can be left over.
                IDictionary<string, object> refusal = Answer(refused.Unrestored.Count == 0 ? "rolled_back" : "rollback_failed",
                    0, Failure(null, refused.Code, refused.Message), new List<object>());
                // A non-empty list means the refused entry left settings changed, which is why the
                // status above becomes rollback_failed.
                if (refused.Unrestored.Count > 0) refusal["notRestored"] = new List<object>(refused.Unrestored);
                return refusal;
            }

            // The Batch is the state every operation method shares: the document, the bracket, the
            // Wrote flag and the aligned Edits and Reports lists.
            Batch batch = new Batch { Document = document, Bracket = bracket };
            List<object> results = new List<object>();
            IDictionary<string, object> failed = null;
            string status = "applied";
            try
            {
                // Taken before any write, so TakeBack can tell whether the undo brought the
                // document back to exactly this state.
                string before = Snapshot(document);
                // The reads of every operation see the same view, whatever the person had on.
                using (new Reading.PinnedView(document))
                {
                    foreach (EditOperation operation in request.Operations)
                    {
                        // A Refusal keeps its own code; any other exception is reported as
                        // editor_failed with its message. A failed operation adds nothing to
                        // results.
                        try { results.Add(Run(batch, operation)); }
                        catch (Refusal refusal) { failed = Failure(operation.Index, refusal.Code, refusal.Message); }
                        catch (Exception error) { failed = Failure(operation.Index, Failed, error.Message); }
                        // Only the first failure is kept: later operations never run.
                        if (failed != null) break;
                    }
                }
                if (failed == null)
                {
                    // Where each edit's span stands once the whole batch has run, so that every position in
                    // the answer counts in the document as the batch left it.
                    List<Span> finals = FinalSpans.Of(batch.Edits);
                    // finals has one span per entry of batch.Edits, and Reported keeps Reports the
                    // same length, so index i matches in both lists.
                    for (int i = 0; i < finals.Count; i++)
                    {
                        // A null report is an edit that only shifts later text, such as a
                        // comment's reference mark, and has no result to rewrite.
                        if (batch.Reports[i] == null) continue;
                        batch.Reports[i]["start"] = (double)finals[i].From;
                        batch.Reports[i]["end"] = (double)finals[i].To;
                    }
                }
                else
                {
                    // The undo entry is closed first, so one undo takes back the whole batch.
                    bracket.EndRecord();
                    // TakeBack returns true only when the snapshot after the undo equals the one
                    // taken before the batch.
                    status = TakeBack(batch, before) ? "rolled_back" : "rollback_failed";
                }
            }
            finally
            {
                // In the finally block, so the bracket is left even when FinalSpans, the undo or
                // an operation throws past the catch blocks above.
                batch.Unrestored = bracket.Leave();
            }
            // Applied is 0 after a good rollback; otherwise it is the number of completed
            // operations. Example: three operations, the second refused and the undo fails:
            // applied is 1 and results are empty.
            IDictionary<string, object> answer = Answer(status, status == "rolled_back" ? 0 : results.Count, failed,
                status == "applied" ? results : new List<object>());
            // Unrestored starts as an empty list in Batch, so this check holds even if Leave
            // returned nothing to add.
            if (batch.Unrestored.Count > 0) answer["notRestored"] = new List<object>(batch.Unrestored);
            return answer;
        }

        /// <summary>
        /// Dispatches on the exact operation name; any name not listed here is refused with
        /// editor_failed.
        /// </summary>
        private static IDictionary<string, object> Run(Batch batch, EditOperation operation)
        {
            switch (operation.Op)
            {
                case "replace_text": return ReplaceText(batch, operation);
                case "insert_paragraph": return InsertParagraph(batch, operation);
                case "add_comment": return AddComment(batch, operation);
                case "export_pdf": return ExportPdf(batch, operation);
                case "format_paragraph": return FormatParagraph(batch, operation);
                case "format_text": return FormatText(batch, operation);
                case "rewrite_own": return RewriteOwn(batch, operation);
                case "revoke_own": return RevokeOwn(batch, operation);
            }
            throw new Refusal(Failed, operation.Op + " is not served by this Word driver");
        }

        // ----- the operations ----------------------------------------------------------------

        private static IDictionary<string, object> ReplaceText(Batch batch, EditOperation operation)
        {
            // Locate returns document positions of the single match, which Rewrite replaces as a
            // tracked change.
            Place place = Locate(batch.Document, operation);
            return Rewrite(batch, operation, place.From, place.To, operation.Replacement);
        }

        /// <summary>
        /// Inserts a new paragraph before or after the addressed one, then sets its style, font and
        /// requested format, untracked where FormatTracking allows it. The reported span covers the
        /// whole new paragraph, mark included.
        /// </summary>
        private static IDictionary<string, object> InsertParagraph(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            Place place = Locate(document, operation);
            Word.Range neighbour = place.Paragraph.Range;
            bool onlyTracked = OnlyTrackedChanges(document);
            // operation.Paragraph is zero-based, so the last paragraph is Count - 1.
            bool last = operation.Paragraph == document.Paragraphs.Count - 1;
            LastParagraphWay way = LastParagraphWay.AfterText;
            if (operation.After && last)
            {
                // After the last paragraph the new one would carry on a title's face.
                TitleLook look = TitleLookOf(place.Paragraph);
                // The first argument says whether the last paragraph is title-like; only the
                // Refuse outcome stops the insertion.
                way = LastParagraph.Decide(look.OutlineLevel < BodyTextLevel, true, onlyTracked);
                if (way == LastParagraphWay.Refuse)
                    throw new Refusal(Changed, "the document ends with a title, and only tracked changes may be made here");
            }
            // Style, list state and font are read before writing, so later comparisons are against
            // the neighbour as it stood.
            string style = StyleName(place.Paragraph);
            bool neighbourListed = neighbour.ListFormat.ListType != Word.WdListType.wdListNoNumbering;
            TextLook around = TextLookOf(neighbour);

            // Before a paragraph the new one brings its own mark; after one it is typed at the end of its
            // text, mark first, so that it carries that paragraph's look and stays where it stands.
            int at = operation.After ? neighbour.End - 1 : neighbour.Start;
            batch.Wrote = true;
            document.Range(at, at).Text = operation.After ? "\r" + operation.Text : operation.Text + "\r";
            // Zero-based index of the new paragraph; the +1 below converts to Word's one-based
            // Paragraphs collection.
            int index = operation.After ? operation.Paragraph + 1 : operation.Paragraph;
            Word.Paragraph added = document.Paragraphs[index + 1];
            Word.Range written = added.Range;

            // The look of the assistant's own new text may be set without tracking, where Word allows it.
            bool untracked = FormatTracking.Untracked(true, onlyTracked);
            bool numbered = operation.Format != null && (operation.Format.Style == BulletList || operation.Format.Style == NumberedList);
            // The new paragraph is reset to Normal with no numbering when the last-paragraph rule
            // asks for a fresh paragraph or when NewParagraphStyle.Normal decides so from both
            // list states and whether the style carried over from the neighbour.
            if (way == LastParagraphWay.NewParagraph
                || NewParagraphStyle.Normal(neighbourListed, numbered, StyleName(added) == style,
                    written.ListFormat.ListType != Word.WdListType.wdListNoNumbering))
            {
                Untracked(batch, untracked, delegate
                {
                    added.Style = NormalStyle;
                    object missing = Type.Missing;
                    // Type.Missing lets RemoveNumbers use its default for which numbering to
                    // remove.
                    added.Range.ListFormat.RemoveNumbers(ref missing);
                });
            }
            // Excludes the paragraph mark, so font fitting and text formatting touch only the
            // typed characters.
            Word.Range text = document.Range(written.Start, written.End - 1);
            // Compares the new text's font, size and language with the neighbour's captured before
            // the insert; only the properties the plan flags are written.
            FitPlan fit = Fitting.Plan(TextLookOf(text), around, onlyTracked);
            if (fit.Sets)
            {
                Untracked(batch, untracked, delegate
                {
                    if (fit.Font) text.Font.Name = around.Font;
                    if (fit.Size) text.Font.Size = around.Size;
                    if (fit.Language) text.LanguageID = around.Language;
                });
            }
            // Runs after the Normal reset and font fitting, so a requested style or format is the
            // last to be set.
            if (operation.Format != null && (operation.Format.HasParagraph || operation.Format.HasText))
                Untracked(batch, untracked, delegate { Format(added, text, operation.Format); });
            // The edit removes nothing at the insertion point and adds the paragraph's whole
            // length. Example: "New" plus its mark gives 4.
            return Reported(batch, Result(operation, written.Start, written.End), new AppliedEdit(at, 0, written.End - written.Start, 0));
        }

        /// <summary>
        /// Adds a Word comment over the located span and a bookmark over the same span, named by a
        /// fresh id returned in the result.
        /// </summary>
        private static IDictionary<string, object> AddComment(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            Place place = Locate(document, operation);
            Word.Range scope = document.Range(place.From, place.To);
            batch.Wrote = true;
            object text = operation.Text;
            document.Comments.Add(scope, ref text);
            // The hidden bookmark lets later reads tell the assistant's comment by its id.
            string id = CommentId.New();
            object range = document.Range(place.From, place.To);
            document.Bookmarks.Add(id, ref range);
            IDictionary<string, object> result = Result(operation, place.From, place.To);
            result["id"] = id;
            // The comment's reference mark moves what stands after it by one position.
            Reported(batch, null, new AppliedEdit(place.To, 0, 1, 0));
            return Reported(batch, result, new AppliedEdit(place.From, place.To - place.From, 0));
        }

        /// <summary>
        /// Writes a PDF next to the saved document. It changes nothing in the document, so it sets
        /// no Wrote flag, records no edit and its result has no start or end; the undo in TakeBack
        /// does not reach the file.
        /// </summary>
        private static IDictionary<string, object> ExportPdf(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            string folder = document.Path;
            if (string.IsNullOrEmpty(folder))
                throw new Refusal(Changed, "the document has never been saved, so it has no folder to export into");
            // PdfPath.Next checks candidate names with File.Exists and returns null when none is
            // free.
            string path = PdfPath.Next(folder, Path.GetFileNameWithoutExtension(document.Name), File.Exists);
            if (path == null) throw new Refusal(Failed, "every name for the PDF is taken in " + folder);
            // The PDF shows the changes and comments the way a printed page does.
            using (new Reading.PinnedView(document, true))
                document.ExportAsFixedFormat(path, Word.WdExportFormat.wdExportFormatPDF);
            return new Dictionary<string, object> { { "index", (double)operation.Index }, { "op", operation.Op }, { "path", path } };
        }

        /// <summary>
        /// Sets paragraph properties, tracked for the person's text and untracked where the whole
        /// paragraph is the assistant's own insertion. Verify then checks that the revisions
        /// changed only as intended.
        /// </summary>
        private static IDictionary<string, object> FormatParagraph(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            Place place = Locate(document, operation);
            Word.Paragraph paragraph = place.Paragraph;
            Word.Range range = paragraph.Range;
            int from = range.Start;
            int to = range.End;
            // True when the assistant's own insertions cover the paragraph's text from 0 to its
            // length, the mark excluded.
            bool own = OwnText.Covers(OwnInsertions(Reading.Changes(range)), 0, to - from - 1);
            List<RevisionFact> before = Facts(document);
            foreach (RevisionFact fact in before)
            {
                // The person's paragraph is given a tracked look only where no pending change of text,
                // and no other author's look, would be tangled up with it.
                if (!own && fact.End > from && fact.Start < to && TextInTheWay.Counts(fact.Formatting, fact.Author, Bracket.Author))
                    throw new Refusal(InTheWay, "a pending change stands in paragraph " + operation.Paragraph);
            }
            // The plan flags each property whose current value differs from the request.
            ParagraphPlan plan = FormatPlan.Paragraph(new ParagraphState
            {
                Alignment = paragraph.Alignment, FirstLineIndent = paragraph.FirstLineIndent, LeftIndent = paragraph.LeftIndent,
                SpaceBefore = paragraph.SpaceBefore, SpaceAfter = paragraph.SpaceAfter,
                LineSpacingRule = paragraph.LineSpacingRule, LineSpacing = paragraph.LineSpacing
            }, operation.Format);
            // Untracked only when the paragraph is the assistant's own text and protection allows
            // it.
            bool untracked = FormatTracking.Untracked(own, OnlyTrackedChanges(document));
            string style = StyleName(paragraph);
            // Only what differs is written, so an unchanged look leaves no change behind.
            FormatRequest wanted = new FormatRequest
            {
                Style = operation.Format.Style,
                Alignment = plan.Alignment ? operation.Format.Alignment : null,
                FirstLineIndentPoints = plan.FirstLineIndent ? operation.Format.FirstLineIndentPoints : null,
                LeftIndentPoints = plan.LeftIndent ? operation.Format.LeftIndentPoints : null,
                SpaceBefore = plan.SpaceBefore ? operation.Format.SpaceBefore : null,
                SpaceAfter = plan.SpaceAfter ? operation.Format.SpaceAfter : null,
                LineSpacing = plan.LineSpacing ? operation.Format.LineSpacing : null
            };
            if (wanted.HasParagraph)
            {
                // Set before the write, so that if Format throws part way, TakeBack still undoes
                // whatever got through.
                batch.Wrote |= plan.Any;
                Untracked(batch, untracked, delegate { Format(paragraph, null, wanted); });
            }
            // Catches a style change the plan cannot see by comparing the style name before and
            // after.
            bool changed = plan.Any || StyleName(paragraph) != style;
            // A style the paragraph already had writes nothing, so there is nothing for an undo to take back.
            batch.Wrote |= changed;
            // The tracked flag is the opposite of untracked: Verify expects a tracked revision
            // only when tracking stayed on.
            Verify(document, before, from, to, !untracked, changed);
            IDictionary<string, object> result = Result(operation, from, to);
            result["changed"] = changed;
            return Reported(batch, result, new AppliedEdit(from, to - from, 0));
        }

        /// <summary>
        /// Sets bold, italic or underline on expected text in a paragraph. OwnQuote returns an
        /// error code instead of throwing, and its positions count from the paragraph's start.
        /// </summary>
        private static IDictionary<string, object> FormatText(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            Word.Range range = ParagraphAt(document, operation.Paragraph).Range;
            int start = range.Start;
            string text = Reading.TrimMark(Reading.Plain(range));
            List<PendingChange> changes = Reading.Changes(range);
            OwnLocation where = OwnQuote.ForFormatting(text, changes, Reading.CommentMarks(text), operation.Expected);
            if (where.Code != null) throw new Refusal(where.Code, Explain(where.Code, operation));
            int from = start + where.From;
            int to = start + where.To;
            Word.Range target = document.Range(from, to);
            TextPlan plan = FormatPlan.Text(new TextState { Bold = target.Bold, Italic = target.Italic, Underline = target.Underline },
                operation.Format);
            // Untracked only when the assistant's own insertions cover the located span.
            bool untracked = FormatTracking.Untracked(OwnText.Covers(OwnInsertions(changes), where.From, where.To),
                OnlyTrackedChanges(document));
            List<RevisionFact> before = Facts(document);
            // Another author's formatting on the span is refused rather than layered over.
            if (FormatCheck.OthersFormatting(before, from, to, Bracket.Author))
                throw new Refusal(InTheWay, "another author's formatting stands on «" + operation.Expected + "»");
            if (plan.Any)
            {
                batch.Wrote = true;
                Untracked(batch, untracked, delegate
                {
                    // Only flagged properties are written; TextState.On is the value used for on,
                    // as in Format.
                    if (plan.Bold) target.Bold = operation.Format.Bold.Value ? TextState.On : 0;
                    if (plan.Italic) target.Italic = operation.Format.Italic.Value ? TextState.On : 0;
                    if (plan.Underline) target.Underline = operation.Format.Underline.Value ? 1 : 0;
                });
            }
            // Runs even when nothing was written, so a plan with no change is still checked
            // against the revisions.
            Verify(document, before, from, to, !untracked, plan.Any);
            IDictionary<string, object> result = Result(operation, from, to);
            result["changed"] = plan.Any;
            return Reported(batch, result, new AppliedEdit(from, to - from, 0));
        }

        /// <summary>
        /// Replaces text the assistant itself wrote. The last OwnQuote.Locate argument is false
        /// here and true in RevokeOwn; the replacement goes through the same Rewrite as
        /// ReplaceText.
        /// </summary>
        private static IDictionary<string, object> RewriteOwn(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            Word.Range range = ParagraphAt(document, operation.Paragraph).Range;
            int start = range.Start;
            string text = Reading.TrimMark(Reading.Plain(range));
            OwnLocation where = OwnQuote.Locate(text, Reading.Changes(range), Reading.CommentMarks(text), operation.Expected, false);
            if (where.Code != null) throw new Refusal(where.Code, Explain(where.Code, operation));
            return Rewrite(batch, operation, start + where.From, start + where.To, operation.Replacement);
        }

        /// <summary>
        /// Takes back the assistant's own changes over the expected text, widening the span to a
        /// paragraph mark when the whole paragraph was its own insertion. It refuses if another
        /// author's revision count changes or the paragraph does not come back empty.
        /// </summary>
        private static IDictionary<string, object> RevokeOwn(Batch batch, EditOperation operation)
        {
            Word.Document document = batch.Document;
            Word.Paragraph paragraph = ParagraphAt(document, operation.Paragraph);
            Word.Range range = paragraph.Range;
            int start = range.Start;
            int end = range.End;
            string text = Reading.TrimMark(Reading.Plain(range));
            List<PendingChange> changes = Reading.Changes(range);
            OwnLocation where = OwnQuote.Locate(text, changes, Reading.CommentMarks(text), operation.Expected, true);
            if (where.Code != null) throw new Refusal(where.Code, Explain(where.Code, operation));

            // A paragraph the assistant inserted whole goes with a paragraph mark of its own making.
            List<Span> ownInsertions = new List<Span>();
            foreach (Change change in Revisions(document))
                if (change.Own && change.Kind == "insert") ownInsertions.Add(new Span(change.Start, change.End));
            // True when the located span is an own insertion spanning the paragraph's whole text.
            bool whole = OwnQuote.WholeOwnInsertion(new Span(where.From, where.To), text.Length, changes);
            // True when some own insertion covers the paragraph's mark, the character at end - 1.
            bool markOwn = ownInsertions.Exists(span => span.From <= end - 1 && span.To >= end);
            // A paragraph inserted after another follows the mark it was typed with, whichever paragraph it is.
            MarkTaken mark = OwnQuote.Mark(whole, markOwn, OwnQuote.RunsOn(ownInsertions, start), true);
            int from = start + where.From;
            int to = start + where.To;
            // Example: paragraph 100–110. Own extends to to 110 to take this paragraph's mark;
            // Preceding moves from to 99 to take the previous paragraph's mark.
            if (mark == MarkTaken.Own) to = end;
            else if (mark == MarkTaken.Preceding) from = start - 1;

            // Protection, other authors' revision count and document length are read before
            // anything is taken back, for the checks and the reported removal below.
            bool locked = OnlyTrackedChanges(document);
            int others = Others(document);
            int length = Length(document);
            // Only own changes that overlap the span are taken.
            List<Change> taken = Revisions(document).FindAll(change => change.Own && change.Start < to && change.End > from);
            // Later changes first, so taking one back does not move the next.
            taken.Sort((a, b) => OwnTakeBack.Order(a.Start, a.Kind, b.Start, b.Kind));
            foreach (Change change in taken)
            {
                // The second argument says whether the change lies wholly inside the span.
                TakeBackWay way = OwnTakeBack.Way(change.Kind, change.Start >= from && change.End <= to, locked);
                if (way == TakeBackWay.Refuse)
                    throw new Refusal(InTheWay, "the assistant's change reaches past «" + operation.Expected + "»");
                if (way == TakeBackWay.Leave) continue;
                batch.Wrote = true;
                if (way == TakeBackWay.Reject) change.Revision.Reject();
                // Deleting the assistant's own insertion removes it outright.
                else document.Range(Math.Max(from, change.Start), Math.Min(to, change.End)).Text = "";
            }
            if (whole && mark == MarkTaken.None)
            {
                // The paragraph stays; it must now hold nothing but its mark.
                Word.Range left = ParagraphAt(document, operation.Paragraph).Range;
                // Refused unless the text left, mark excluded, passes EmptyParagraph's check
                // together with the table state and whether a pending change sits on the mark.
                string refusal = EmptyParagraph.Refusal(left.End - left.Start - 1, Reading.InTable(left),
                    Reading.Changes(document.Range(left.End - 1, left.End)).Count > 0);
                if (refusal != null) throw new Refusal(refusal, "paragraph " + operation.Paragraph + " did not come back empty");
            }
            // Compares other authors' revision counts before and after; a changed count means
            // their work was touched.
            string check = OwnTakeBack.Check(others, Others(document));
            if (check != null) throw new Refusal(check, "taking the assistant's change back touched another author's change");
            // The result is an empty span at from; the removal is the drop in document length.
            // Example: 500 before and 488 after report 12 removed.
            return Reported(batch, Result(operation, from, from), new AppliedEdit(from, 0, 0, length - Length(document)));
        }

        // ----- shared steps ------------------------------------------------------------------

        /// <summary>Puts text in place of a span as the assistant's tracked change.</summary>
        private static IDictionary<string, object> Rewrite(Batch batch, EditOperation operation, int from, int to, string replacement)
        {
            // Example: replacing 10 characters with 4 in a 1000-long document. If the old text
            // stays as a tracked deletion the length becomes 1004 and removed is 0; if it was the
            // assistant's own insertion the length becomes 994 and removed is 10.
            int length = Length(batch.Document);
            batch.Wrote = true;
            batch.Document.Range(from, to).Text = replacement;
            // Word removes the assistant's own insertions outright rather than marking them deleted.
            int removed = length + replacement.Length - Length(batch.Document);
            // These start and end values are provisional: Apply rewrites them from FinalSpans
            // after a successful batch.
            return Reported(batch, Result(operation, from, to + replacement.Length),
                new AppliedEdit(from, to - from - removed, replacement.Length, removed));
        }

        /// <summary>
        /// Adds to both lists together so their indexes stay aligned; a null result is an edit that
        /// only shifts positions.
        /// </summary>
        private static IDictionary<string, object> Reported(Batch batch, IDictionary<string, object> result, AppliedEdit edit)
        {
            batch.Edits.Add(edit);
            batch.Reports.Add(result);
            return result;
        }

        private static void Verify(Word.Document document, List<RevisionFact> before, int from, int to, bool tracked, bool changed)
        {
            // FormatCheck compares the revisions before and after within from–to, given whether a
            // tracked change and any change at all were expected.
            FormatFailure failure = FormatCheck.Verify(before, Facts(document), from, to, tracked, changed, Bracket.Author);
            if (failure != null) throw new Refusal(failure.Code, failure.Message);
        }

        private static string Explain(string code, EditOperation operation)
        {
            // Example: "ambiguous_text: «x» in paragraph 3".
            return code + ": «" + operation.Expected + "» in paragraph " + operation.Paragraph;
        }

        /// <summary>
        /// Index is zero-based; one past the last paragraph or more is refused as a changed
        /// document.
        /// </summary>
        private static Word.Paragraph ParagraphAt(Word.Document document, int index)
        {
            Word.Paragraphs paragraphs = document.Paragraphs;
            if (index >= paragraphs.Count)
                throw new Refusal(Changed, "the document has no paragraph " + index);
            return paragraphs[index + 1];
        }

        private static List<Span> OwnInsertions(List<PendingChange> changes)
        {
            List<Span> own = new List<Span>();
            foreach (PendingChange change in changes)
                if (change.Own && change.Adds) own.Add(change.Span);
            return own;
        }

        /// <summary>Every revision as the format checks read them: author, kind, extent and description.</summary>
        private static List<RevisionFact> Facts(Word.Document document)
        {
            // A format revision whose description cannot be read is kept with a null description.
            List<RevisionFact> facts = new List<RevisionFact>();
            foreach (Change change in Revisions(document))
            {
                string description = null;
                if (change.Kind == "format")
                {
                    try { description = change.Revision.FormatDescription; }
                    catch (Exception) { /* described as unknown */ }
                }
                facts.Add(new RevisionFact(change.Revision.Author, change.Kind == "format", change.Start, change.End, description));
            }
            return facts;
        }

        /// <summary>
        /// Lists every revision with its range as read now; positions can go stale once text is
        /// edited. Own means authored under Bracket.Author.
        /// </summary>
        private static List<Change> Revisions(Word.Document document)
        {
            List<Change> changes = new List<Change>();
            foreach (Word.Revision revision in document.Revisions)
            {
                Word.Range range = revision.Range;
                changes.Add(new Change
                {
                    Revision = revision, Start = range.Start, End = range.End,
                    Kind = Reading.Kind((int)revision.Type), Own = revision.Author == Bracket.Author
                });
            }
            return changes;
        }

        private static int Others(Word.Document document)
        {
            return Revisions(document).FindAll(change => !change.Own).Count;
        }

        /// <summary>
        /// A range with both ends missing spans the main text, so its End is the document length.
        /// </summary>
        private static int Length(Word.Document document)
        {
            object missing = Type.Missing;
            return document.Range(ref missing, ref missing).End;
        }

        /// <summary>
        /// The one place in the addressed paragraph where the expected text stands, with other
        /// authors' insertions and the comment marks left out of the comparison.
        /// </summary>
        private static Place Locate(Word.Document document, EditOperation operation)
        {
            // Other authors' insertions and comment marks are left out of the comparison, so the
            // expected text matches the text as it reads without them.
            Word.Paragraph paragraph = ParagraphAt(document, operation.Paragraph);
            Word.Range range = paragraph.Range;
            int start = range.Start;
            string text = Reading.TrimMark(Reading.Plain(range));
            List<PendingChange> changes = Reading.Changes(range);
            List<Span> left = new List<Span>();
            foreach (PendingChange change in changes)
                if (!change.Own && change.Adds) left.Add(change.Span);
            List<int> marks = Reading.CommentMarks(text);
            foreach (int mark in marks) left.Add(new Span(mark, mark + 1));
            // Positions are within the trimmed paragraph text; start converts them to document
            // positions on return.
            Location where = TextLocator.Locate(text, left, operation.Expected);
            switch (where.Outcome)
            {
                case Located.NotFound: throw new Refusal("expected_text_not_found", "«" + operation.Expected + "» is not in paragraph " + operation.Paragraph);
                case Located.Ambiguous: throw new Refusal("ambiguous_text", "«" + operation.Expected + "» stands more than once in paragraph " + operation.Paragraph);
                case Located.NotAlone:
                    // Names a comment mark when one falls inside the match, else another author's
                    // insertion.
                    throw new Refusal(InTheWay, (marks.Exists(mark => mark >= where.From && mark < where.To)
                        ? "a comment's mark" : "another author's insertion") + " stands in the expected text");
                case Located.NotEmpty: throw new Refusal(Changed, "paragraph " + operation.Paragraph + " is not empty");
            }
            foreach (PendingChange change in changes)
            {
                // Another author's deletion inside the text would be edited over.
                if (!change.Own && change.Overlaps(where.From, where.To))
                    throw new Refusal(InTheWay, "another author's change stands in the expected text");
            }
            return new Place { Paragraph = paragraph, From = start + where.From, To = start + where.To };
        }

        /// <summary>Runs a formatting step with tracking off where the look may be set untracked.</summary>
        private static void Untracked(Batch batch, bool untracked, Action step)
        {
            // Tracked steps run as they are; untracked ones switch tracking off only for the step.
            if (!untracked) { step(); return; }
            Word.Document document = batch.Document;
            bool tracking = document.TrackRevisions;
            // Leave puts the person's tracking back whatever this step leaves it at.
            batch.Bracket.RestoreTrackingOnLeave();
            document.TrackRevisions = false;
            try { step(); }
            finally { document.TrackRevisions = tracking; }
        }

        /// <summary>
        /// Writes only the fields that have values; a null text, as FormatParagraph passes, skips
        /// the character formatting.
        /// </summary>
        private static void Format(Word.Paragraph paragraph, Word.Range text, FormatRequest format)
        {
            if (format.Style.HasValue) paragraph.Style = format.Style.Value;
            if (format.Alignment.HasValue) paragraph.Alignment = format.Alignment.Value;
            if (format.FirstLineIndentPoints.HasValue) paragraph.FirstLineIndent = format.FirstLineIndentPoints.Value;
            if (format.LeftIndentPoints.HasValue) paragraph.LeftIndent = format.LeftIndentPoints.Value;
            if (format.SpaceBefore.HasValue) paragraph.SpaceBefore = format.SpaceBefore.Value;
            if (format.SpaceAfter.HasValue) paragraph.SpaceAfter = format.SpaceAfter.Value;
            if (format.LineSpacing.HasValue)
            {
                // The requested spacing is turned into a rule and points, and the rule is set
                // first.
                LineSpacing spacing = LineSpacing.Of(format.LineSpacing.Value);
                paragraph.LineSpacingRule = spacing.Rule;
                paragraph.LineSpacing = spacing.Points;
            }
            if (text == null) return;
            if (format.Bold.HasValue) text.Bold = format.Bold.Value ? TextState.On : 0;
            if (format.Italic.HasValue) text.Italic = format.Italic.Value ? TextState.On : 0;
            // 1 is a single underline.
            if (format.Underline.HasValue) text.Underline = format.Underline.Value ? 1 : 0;
        }

        private static bool OnlyTrackedChanges(Word.Document document)
        {
            // True when the document is protected so that only tracked changes can be made.
            return document.ProtectionType == Word.WdProtectionType.wdAllowOnlyRevisions;
        }

        private static TitleLook TitleLookOf(Word.Paragraph paragraph)
        {
            return new TitleLook(StyleName(paragraph), paragraph.Alignment, (int)paragraph.OutlineLevel);
        }

        private static TextLook TextLookOf(Word.Range range)
        {
            return new TextLook(range.Font.Name, range.Font.Size, range.LanguageID);
        }

        private static string StyleName(Word.Paragraph paragraph)
        {
            // Style comes back as a late-bound object, so its NameLocal is read by reflection; if
            // that fails its ToString is used.
            object style = paragraph.Style;
            if (style == null) return null;
            try { return (string)style.GetType().InvokeMember("NameLocal", System.Reflection.BindingFlags.GetProperty, null, style, null); }
            catch (Exception) { return style.ToString(); }
        }

        /// <summary>Takes the batch back with one undo, and says whether the document is as it was.</summary>
        private static bool TakeBack(Batch batch, string before)
        {
            // With nothing written the undo is skipped, so it never takes back the person's own
            // last step.
            if (!batch.Wrote) return true;
            try
            {
                object times = 1;
                batch.Document.Undo(ref times);
                // Any exception during the undo or the comparison counts as a failed rollback.
                return Snapshot(batch.Document) == before;
            }
            catch (Exception) { return false; }
        }

        // The document's text with its changes and comments counted, to compare before and after.
        private static string Snapshot(Word.Document document)
        {
            object missing = Type.Missing;
            // Text plus the revision and comment counts: a mismatch in any part means the undo did
            // not restore the document.
            return document.Range(ref missing, ref missing).Text + "\u0001" + document.Revisions.Count + "\u0001" + document.Comments.Count;
        }

        private static IDictionary<string, object> Result(EditOperation operation, int start, int end)
        {
            // Numbers go out as double, as in Failure and Answer.
            return new Dictionary<string, object>
            {
                { "index", (double)operation.Index }, { "op", operation.Op },
                { "start", (double)start }, { "end", (double)end }
            };
        }

        private static IDictionary<string, object> Failure(int? index, string code, string message)
        {
            // The index is null for failures not tied to an operation, such as a refused bracket.
            return new Dictionary<string, object>
            {
                { "index", index.HasValue ? (object)(double)index.Value : null }, { "code", code }, { "message", message }
            };
        }

        private static IDictionary<string, object> Answer(string status, int applied, IDictionary<string, object> failed, IList<object> results)
        {
            return new Dictionary<string, object>
            {
                { "status", status }, { "applied", (double)applied }, { "failed", failed }, { "results", results }
            };
        }

        /// <summary>
        /// State shared by every operation of one batch.
        /// </summary>
        private sealed class Batch
        {
            public Word.Document Document;
            public Bracket Bracket;
            // Whether anything was written, so that an undo never takes back the person's own last step.
            public bool Wrote;
            /// <summary>
            /// Filled from Bracket.Leave at the end of Apply.
            /// </summary>
            public IList<string> Unrestored = new List<string>();
            // Every edit that moves text or reports where it stands, in order, with the results that report
            // them; text that an edit leaves where it was counts as kept, as a deletion's does.
            public List<AppliedEdit> Edits = new List<AppliedEdit>();
            /// <summary>
            /// Parallel to Edits: entry i reports edit i, or is null when the edit only shifts
            /// text.
            /// </summary>
            public List<IDictionary<string, object>> Reports = new List<IDictionary<string, object>>();
        }

        /// <summary>
        /// A revision with its range as read when listed.
        /// </summary>
        private sealed class Change
        {
            public Word.Revision Revision;
            public int Start;
            public int End;
            public string Kind;
            public bool Own;
        }

        /// <summary>
        /// Document positions of a located match, with the paragraph it stands in.
        /// </summary>
        private sealed class Place
        {
            public Word.Paragraph Paragraph;
            public int From;
            public int To;
        }

        /// <summary>An operation that cannot be made, with the code the hub is told.</summary>
        private sealed class Refusal : Exception
        {
            /// <summary>
            /// Code goes into the failure's "code" field; the message into "message".
            /// </summary>
            public Refusal(string code, string message) : base(message) { Code = code; }
            public string Code { get; private set; }
        }
    }
}
