using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Rensaren.WordDriver.Core;
using Word = Microsoft.Office.Interop.Word;

namespace Rensaren.WordDriver {
  /// <summary>
  /// The read side of the document. Everything here returns plain values.
  ///
  /// Every reader pins the view before it starts and keeps it pinned through the read
  /// (PinnedView), restoring the user's own settings afterwards.
  /// </summary>
  internal static class Reading {
    // The main text story, and the level at which body text begins.
    const int MainTextStory = 1;
    const int BodyTextLevel = 10;

    // Per-item caps. A clever document could otherwise make one answer enormous.
    const int MaxRevisionText = 200;
    const int MaxAuthor = 256;
    const int MaxSelectionText = 2000;
    const int ParagraphOverhead = 24;
    const int WithinTable = 12;

    /// <summary>
    /// The comment reference mark inside document text; it is removed from what is read.
    /// </summary>
    internal const char CommentMark = '\x05';

    // The whole document's text, paragraph by paragraph, from the start. maxChars is the
    // answer's approximate length in characters; the last paragraph that does not fit is
    // cut at the limit and the answer is marked incomplete.
    public static IDictionary<string, object> Text(Word.Document document, int maxChars) {
      using (var view = new PinnedView(document)) {
        var paragraphs = new List<object>();
        var used = 0;
        var complete = true;

        foreach (Word.Paragraph paragraph in document.Paragraphs) {
          var range = paragraph.Range;
          // Paragraphs the shared rule leaves out come back as null.
          var text = EmptyParagraph.Reading(
              Approved(document, range), range.End - range.Start, () => InTable(range));
          if (text == null) continue;

          // The first paragraph always gets the full maxChars, so even a small limit returns some
          // text. After that each earlier paragraph costs its length plus ParagraphOverhead. For
          // example, with maxChars 100, a 50-character first paragraph leaves 100 - 74 = 26 for
          // the next.
          int room = paragraphs.Count == 0 ? maxChars : maxChars - used;
          if (room <= 0) { complete = false; break; }

          // The cut is in characters, so it can fall inside a word.
          if (text.Length > room) { text = text.Substring(0, room); complete = false; }

          paragraphs.Add(new Dictionary<string, object> {
            ["start"] = (double)range.Start,
            ["text"] = text
          });
          used += text.Length + ParagraphOverhead;
          // A paragraph cut short ends the answer, so the caller sees only a prefix of the
          // document.
          if (!complete) break;
        }

        return new Dictionary<string, object> {
          ["paragraphs"] = paragraphs,
          ["complete"] = complete,
          ["viewPinned"] = view.Pinned
        };
      }
    }

    // The document's text as seen under the assistant's own tracked changes
    // ("ИИ-ассистент"). Paragraphs holding the assistant's own text are flagged "own".
    public static IDictionary<string, object> Own(Word.Document document, int maxChars) {
      using (var view = new PinnedView(document)) {
        var paragraphs = new List<object>();
        var used = 0;
        var complete = true;
        foreach (Word.Paragraph paragraph in document.Paragraphs) {
          var range = paragraph.Range;
          bool holdsOwn;
          var text = EmptyParagraph.Reading(
              OwnView(document, range, out holdsOwn), range.End - range.Start, () => InTable(range));
          // A paragraph that is wholly the assistant's own and reads empty is kept as an
          // empty entry rather than left out.
          if (text == null && holdsOwn
            && OwnQuote.ReadsEmpty(Changes(range), range.End - range.Start - 1))
            text = "";
          if (text == null) continue;

          // Same budgeting as Text: the first paragraph is always given the whole limit.
          int room = paragraphs.Count == 0 ? maxChars : maxChars - used;
          if (room <= 0) { complete = false; break; }
          if (text.Length > room) { text = text.Substring(0, room); complete = false; }

          var entry = new Dictionary<string, object> {
            ["start"] = (double)range.Start,
            ["text"] = text
          };
          if (holdsOwn) entry["own"] = true;
          paragraphs.Add(entry);
          used += text.Length + ParagraphOverhead;
          if (!complete) break;
        }
        return new Dictionary<string, object> {
          ["paragraphs"] = paragraphs,
          ["complete"] = complete,
          ["viewPinned"] = view.Pinned
        };
      }
    }

    // Just the headings, skimmable at a glance. A heading is a paragraph whose outline
    // level is below the body text level.
    public static IDictionary<string, object> Outline(Word.Document document, int maxChars) {
      using (var view = new PinnedView(document)) {
        var headings = new List<object>();
        var used = 0;
        bool truncated = false;

        foreach (Word.Paragraph paragraph in document.Paragraphs) {
          var level = (int)paragraph.OutlineLevel;
          // Outline levels at or above BodyTextLevel are body text. Only lower levels count as
          // headings.
          if (level >= BodyTextLevel) continue;

          var range = paragraph.Range;
          var text = Approved(document, range);
          if (string.IsNullOrEmpty(text)) continue;

          // The first heading is always kept, even past maxChars. The 16 added below is the
          // per-heading overhead.
          if (headings.Count > 0 && used + text.Length > maxChars) {
            truncated = true;
            break;
          }
          used += text.Length + 16;
          headings.Add(new Dictionary<string, object> {
            ["level"] = (double)level,
            ["text"] = text,
            ["start"] = (double)range.Start
          });
        }

        return new Dictionary<string, object> {
          ["headings"] = headings,
          ["truncated"] = truncated,
          ["viewPinned"] = view.Pinned
        };
      }
    }

    // Every tracked change in the main text, with its author.
    public static IDictionary<string, object> Revisions(Word.Document document, int maxChars) {
      using (var view = new PinnedView(document)) {
        var revisions = new List<object>();
        var used = 0;
        bool truncated = false;

        try {
          foreach (Word.Revision revision in document.Revisions) {
            var entry = Describe(revision);
            // Revisions outside the main text, or ones that vanished while being described, come
            // back null and are skipped without using any budget.
            if (entry == null) continue;

            // The fixed 64 covers each entry's other fields. As with headings, the first revision
            // is kept whatever its cost.
            var cost = ((string)entry["text"]).Length + ((string)entry["author"]).Length + 64;
            if (revisions.Count > 0 && used + cost > maxChars) {
              truncated = true;
              break;
            }
            used += cost;
            revisions.Add(entry);
          }
        } catch (COMException) {
          // Word can pull a tracked change out from under the enumerator. Keep what was
          // described and report the list as incomplete.
          truncated = true;
        }

        return new Dictionary<string, object> {
          ["revisions"] = revisions,
          ["truncated"] = truncated,
          ["viewPinned"] = view.Pinned
        };
      }
    }

    // What the user is pointing at. A collapsed point (a caret) has no text; a range does.
    // Only the beginning of a long selection is returned.
    public static IDictionary<string, object> Selection(Word.Document document, string key) {
      var selection = document.ActiveWindow.Selection;
      // Outside the main text the offsets would belong to another story, so start and end are
      // reported as 0 and no text is read.
      var inMainText = selection.StoryType == Word.WdStoryType.wdMainTextStory;
      var excerpt = "";

      // A caret has no extent and yields an empty excerpt. No view is pinned in that case.
      if (inMainText && selection.End > selection.Start) {
        using (new PinnedView(document)) {
          excerpt = Clip(Approved(document, selection.Range) ?? "", MaxSelectionText);
        }
      }

      return new Dictionary<string, object> {
        ["key"] = key,
        ["inMainText"] = inMainText,
        ["start"] = (double)(inMainText ? selection.Start : 0),
        ["end"] = (double)(inMainText ? selection.End : 0),
        ["text"] = excerpt
      };
    }

    // The range's text with its tracked insertions left out, without comment marks or the
    // trailing paragraph mark. Null when insertions leave nothing.
    static string Approved(Word.Document document, Word.Range range) {
      var start = range.Start;
      var end = range.End;
      var spans = Inserted(range);
      // Without insertions the result can be an empty string rather than null, so callers must
      // treat both as empty.
      if (spans.Count == 0) return WithoutCommentMarks(TrimMark(Plain(range)));

      var text = new StringBuilder();
      var position = start;
      foreach (Span span in spans) {
        // Spans can overlap. Taking the maximum keeps position from moving backwards, so
        // overlapping text is never appended twice.
        if (span.From > position) text.Append(Plain(document.Range(position, span.From)));
        position = Math.Max(position, span.To);
      }
      if (position < end) text.Append(Plain(document.Range(position, end)));

      var result = WithoutCommentMarks(TrimMark(text.ToString()));
      return result.Length == 0 ? null : result;
    }

    // The range's text with the spans OwnQuote hides left out; `own` tells whether the
    // paragraph holds the assistant's own text.
    static string OwnView(Word.Document document, Word.Range range, out bool own) {
      var start = range.Start;
      var end = range.End;
      var changes = Changes(range);
      own = OwnQuote.HoldsOwnText(changes);
      var hidden = new List<Span>();
      // Spans from OwnQuote are relative to the paragraph start and are made absolute here. They
      // are sorted below, because the gap walk needs them in document order.
      foreach (Span revision in OwnQuote.Hidden(changes, new int[0]))
        hidden.Add(new Span(start + revision.From, start + revision.To));
      if (hidden.Count == 0) return WithoutCommentMarks(TrimMark(Plain(range)));
      hidden.Sort((a, b) => a.From.CompareTo(b.From));

      var text = new StringBuilder();
      var position = start;
      foreach (Span span in hidden) {
        if (span.From > position) text.Append(Plain(document.Range(position, span.From)));
        position = Math.Max(position, span.To);
      }
      if (position < end) text.Append(Plain(document.Range(position, end)));

      var result = WithoutCommentMarks(TrimMark(text.ToString()));
      return result.Length == 0 ? null : result;
    }

    // The paragraph's revisions as spans relative to the paragraph start, with whether
    // the assistant made them. A revision that cannot be read is reported as undescribed
    // rather than skipped.
    internal static List<PendingChange> Changes(Word.Range range) {
      var start = range.Start; var end = range.End;
      var changes = new List<PendingChange>();
      // Counting first avoids enumerating revisions, which costs a COM call per part, for a
      // paragraph that has none.
      if (range.Revisions.Count == 0) return changes;
      foreach (Word.Revision revision in range.Revisions) {
        try {
          var overlap = revision.Range;
          var from = Math.Max(start, overlap.Start); var to = Math.Min(end, overlap.End);
          // Clipping to the paragraph means a revision that spans several paragraphs contributes
          // only its part here.
          if (from >= to) continue;   // touching boundary, not a member here
          changes.Add(new PendingChange(new Span(from - start, to - start),
            revision.Author == Bracket.Author, Kind((int)revision.Type)));
        } catch (COMException) {
          // The undescribed entry covers the whole paragraph, from 0 to its length. This ensures
          // an unreadable revision is never mistaken for the absence of one.
          changes.Add(OwnQuote.Undescribed(end - start));
        }
      }
      return changes;
    }

    // The offsets of the comment marks within this text.
    internal static List<int> CommentMarks(string text) {
      var offsets = new List<int>();
      for (var i = 0; i < text.Length; i++)
        if (text[i] == CommentMark) offsets.Add(i);
      return offsets;
    }

    // Whether a range lies in a table. An unreadable answer reads as a table.
    internal static bool InTable(Word.Range range) {
      try {
        return Convert.ToBoolean(range[Word.WdInformation.wdWithInTable]);
      } catch (Exception) {
        // Any failure counts as in-table, so the more cautious table handling wins.
        return true;
      }
    }

    static string WithoutCommentMarks(string text) {
      return text.IndexOf(CommentMark) < 0 ? text : text.Replace(CommentMark.ToString(), "");
    }

    // ----- comments ---------------------------------------------------------------------

    // The comments in the main text, with the text each one marks, capped like the
    // revisions.
    public static IDictionary<string, object> Comments(Word.Document document, int maxChars) {
      using (new PinnedView(document)) return PinnedComments(document, maxChars);
    }

    // The same listing under a view that is already pinned.
    static IDictionary<string, object> PinnedComments(Word.Document document, int maxChars) {
      bool truncated, skipped;
      var anchors = CommentAnchors(document, out truncated, out skipped);
      var comments = CommentListing.Describe(anchors, OurCommentBookmarks(document),
        Bracket.Author, Describe, maxChars, ref truncated);
      return new Dictionary<string, object> {
        ["comments"] = comments, ["truncated"] = truncated
      };
    }

    static IDictionary<string, object> Describe(Word.Comment comment) {
      try {
        var scope = comment.Scope;
        return new Dictionary<string, object> {
          // id is null here: CommentListing.Describe stamps it.
          ["id"] = null,
          ["author"] = Clip(comment.Author ?? "", MaxAuthor),
          ["text"] = Clip(comment.Range.Text ?? "", MaxRevisionText),
          ["scope"] = Clip(WithoutCommentMarks(Plain(scope)), MaxRevisionText),
          ["start"] = (double)scope.Start,
          ["end"] = (double)scope.End
        };
      } catch (COMException) { return null; }
    }

    // Our comments' bookmarks in the main text, hidden ones included.
    internal static List<KeyValuePair<string, Span>> OurCommentBookmarks(Word.Document document) {
      var marks = new List<KeyValuePair<string, Span>>();
      var bookmarks = document.Bookmarks;
      // Hidden bookmarks are made visible only for the duration of the listing. The finally
      // restores the user's setting even if enumeration fails partway.
      var was_shown = bookmarks.ShowHidden;
      try {
        bookmarks.ShowHidden = true;
        foreach (Word.Bookmark entry in bookmarks) {
          try {
            if (!CommentId.IsOurs(entry.Name) || entry.StoryType != Word.WdStoryType.wdMainTextStory)
              continue;
            marks.Add(new KeyValuePair<string, Span>(entry.Name,
              new Span(entry.Start, entry.End)));
          } catch (COMException) { }
        }
      } catch (COMException) {
      } finally {
        try { bookmarks.ShowHidden = was_shown; } catch (COMException) { }
      }
      return marks;
    }

    // The document's comments with their scope and reference ranges. `skipped` is set when
    // a comment could not be read, `stopped` when the listing itself failed.
    internal static List<KeyValuePair<Word.Comment, CommentAnchor>> CommentAnchors(Word.Document document,
        out bool stopped, out bool skipped) {
      stopped = false; skipped = false;
      var anchors = new List<KeyValuePair<Word.Comment, CommentAnchor>>();
      try {
        foreach (Word.Comment comment in document.Comments) {
          try {
            // Only comments whose scope lies in the main text are listed.
            var scope = comment.Scope;
            if (scope.StoryType != Word.WdStoryType.wdMainTextStory) continue;
            var reference = comment.Reference;
            var anchor = new CommentAnchor(comment.Author ?? "",
              new Span(scope.Start, scope.End),
              new Span(reference.Start, reference.End));
            anchors.Add(new KeyValuePair<Word.Comment, CommentAnchor>(comment, anchor));
          } catch (COMException) { skipped = true; }
        }
      } catch (COMException) { stopped = true; }
      return anchors;
    }

    // The tracked insertions within a range, clipped to it and in document order.
    internal static List<Span> Inserted(Word.Range range) {
      var rs = range.Start; var re = range.End;
      var spans = new List<Span>();
      if (range.Revisions.Count == 0) return spans;   // the hot path: no per-part COM
      foreach (Word.Revision revision in range.Revisions) {
        int from, to;
        try {
          if (!RevisionTypes.IsInsertion((int)revision.Type)) continue;
          var part = revision.Range;
          from = Math.Max(rs, part.Start); to = Math.Min(re, part.End);
        } catch (COMException) { continue; }   // one torn-down revision skips, not the reading
        if (from < to) spans.Add(new Span(from, to));
      }
      spans.Sort((a, b) => a.From.CompareTo(b.From));
      return spans;
    }

    // One revision in the main text, described for the model.
    internal static IDictionary<string, object> Describe(Word.Revision revision) {
      try {
        var range = revision.Range;
        if (range.StoryType != Word.WdStoryType.wdMainTextStory) return null;

        return new Dictionary<string, object> {
          ["type"] = Kind((int)revision.Type),
          ["author"] = Clip(revision.Author ?? "", MaxAuthor),
          ["text"] = Clip(Plain(range), MaxRevisionText),
          ["start"] = (double)range.Start,
          ["end"] = (double)range.End
        };
      } catch (COMException) {
        return null;   // the revision stopped existing between listing and describing
      }
    }

    // ----- shared per-item rules -------------------------------------------------------

    // The visible text of a range. Hidden text and field codes are switched off
    // explicitly rather than left to whatever the window happened to be showing last.
    internal static string Plain(Word.Range range) {
      // Both retrieval settings are forced on every call so the text does not depend on the
      // window's current display.
      range.TextRetrievalMode.IncludeHiddenText = false;
      range.TextRetrievalMode.IncludeFieldCodes = false;
      return range.Text ?? "";
    }

    // A range's text ends with its paragraph or cell mark (carriage return, U+0007), which
    // is not document text.
    internal static string TrimMark(string text) {
      // Trailing line feeds are also stripped, and any run of these marks at the end is removed,
      // not just one.
      return text.TrimEnd('\r', '\a', '\n');
    }

    internal static bool IsFormatting(int type) {
      return RevisionTypes.IsFormatting(type);
    }

    internal static string Kind(int type) {
      if (type == (int)Word.WdRevisionType.wdRevisionMovedTo) return "move_to";
      if (type == (int)Word.WdRevisionType.wdRevisionMovedFrom) return "move_from";
      if (RevisionTypes.IsInsertion(type)) return "insert";
      if (RevisionTypes.IsDeletion(type)) return "delete";
      // Anything that is neither a move, an insertion, a deletion nor formatting is reported as
      // "other".
      if (!RevisionTypes.IsFormatting(type)) return "other";
      return "format";
    }

    static string Clip(string value, int limit) {
      return value.Length <= limit ? value : value.Substring(0, limit);
    }

    // Pins the document's view for the duration of a read and restores it in Dispose,
    // whatever the read did.
    //
    // Pinned: revisions and comments shown, insertions and deletions shown, the final
    // view, the markup mode, every reviewer visible and the revisions filter set to all
    // markup. A property the host refuses is left as the user has it and clears Pinned.
    internal sealed class PinnedView : IDisposable {
      const int AllMarkup = 2;          // WdRevisionsMarkup.wdRevisionsMarkupAll

      // Mixed markup for print, inline markup for reading.
      readonly Word.WdRevisionsMode _markupMode;
      // The application behind the document, so its ScreenUpdating state can be put back.
      readonly Word.Application _word;
      readonly bool _screenUpdating;
      // Whether every view property could be pinned.
      public bool Pinned { get; private set; }

      readonly List<Action> _restore = new List<Action>();

      public PinnedView(Word.Document document, bool forPrint = false) {
        _markupMode = forPrint ? Word.WdRevisionsMode.wdMixedRevisions : Word.WdRevisionsMode.wdInlineRevisions;
        _word = document.Application;
        // Captured before it is switched off, so Dispose can restore the user's own setting rather
        // than a forced true.
        _screenUpdating = _word.ScreenUpdating;
        try {
          _word.ScreenUpdating = false;
          // Start optimistic; Set clears the flag when a property cannot be pinned.
          Pinned = true;
          // Every window onto the document is pinned, not just the active one.
          foreach (Word.Window window in document.Windows) Pin(window.View);
        } catch (Exception) {
          // Undo whatever was pinned before the failure, and turn screen updating back on, before
          // the exception leaves the constructor. Without this the user's view would stay altered.
          Dispose();
          throw;
        }
      }

      void Pin(Word.View view) {
        // Markup that is already on must stay on.
        Set(() => view.ShowRevisionsAndComments, v => view.ShowRevisionsAndComments = v, true);
        Set(() => view.ShowInsertionsAndDeletions, v => view.ShowInsertionsAndDeletions = v, true);
        Set(() => view.RevisionsView, v => view.RevisionsView = v,
          Word.WdRevisionsView.wdRevisionsViewFinal);
        Set(() => view.MarkupMode, v => view.MarkupMode = v, _markupMode);
        // Comment bodies shown.
        Set(() => view.ShowComments, v => view.ShowComments = v, true);
        // Changes by every author, not just the ones the user's filter shows.
        try {
          // Hiding one reviewer would hide that author's changes from every read. A failure to
          // enumerate reviewers clears Pinned but keeps the rest of the pin.
          foreach (Word.Reviewer reviewer in view.Reviewers) {
            Set(() => reviewer.Visible, v => reviewer.Visible = v, true);
          }
        } catch (Exception) {
          Pinned = false;
        }

        object filter;
        // RevisionsFilter is read late-bound, so a host without the property is simply skipped
        // instead of failing the read. A skip here leaves Pinned as it was.
        try { filter = Late(view, "RevisionsFilter"); }
        catch (Exception) { return; }   // the property is not available here
        if (filter == null) return;
        Set(() => Convert.ToInt32(Late(filter, "Markup")),
            v => LateSet(filter, "Markup", v), AllMarkup);
        Set(() => Convert.ToInt32(Late(filter, "View")),
            v => LateSet(filter, "View", v), (int)Word.WdRevisionsView.wdRevisionsViewFinal);
      }

      static object Late(object target, string property) {
        return target.GetType().InvokeMember(property,
          System.Reflection.BindingFlags.GetProperty, null, target, null);
      }

      static void LateSet(object target, string property, int value) {
        target.GetType().InvokeMember(property,
          System.Reflection.BindingFlags.SetProperty, null, target, new object[] { value });
      }

      // Record how to put a property back, and set it — but only when it actually needs
      // changing. A property the host withholds is skipped and clears Pinned.
      void Set<T>(Func<T> read, Action<T> write, T wanted) {
        T original;
        try {
          original = read();
          // Nothing is written when the value already matches, so Dispose restores only what this
          // view changed.
          if (EqualityComparer<T>.Default.Equals(original, wanted)) return;
          write(wanted);
        } catch (Exception) {
          Pinned = false;
          return;
        }
        // Only a property this view actually changed gets an undo. One that already matched, or
        // that could not be read or written, is left alone on Dispose.
        _restore.Add(() => write(original));
      }

      public void Dispose() {
        // Undo in reverse order, so a property set twice ends at the value it had before the first
        // set. A failed undo is swallowed so the rest still run and ScreenUpdating is put back.
        for (int i = _restore.Count - 1; i >= 0; i--) {
          try { _restore[i](); } catch (Exception) { }
        }
        _restore.Clear();
        try { _word.ScreenUpdating = _screenUpdating; } catch (Exception) { }
      }
    }
  }
}
