using System.Collections.Generic;

namespace Rensaren.WordDriver.Core {
  public static class FormatCheck {
    public const string NotTrackedMessage =
      "Word did not record the formatting of the person's text as a tracked change in this document, " +
      "so the look was left as it was";

    /// <summary>
    /// What must hold of the document once Word has tracked a formatting write: every new or refreshed
    /// fact signed by <paramref name="author"/>, a look rather than a text change, lying inside
    /// <paramref name="from"/>–<paramref name="to"/>, and, when the look changed, at least one of them
    /// covering that range. Returns null when all of this holds.
    /// </summary>
    public static FormatFailure Verify(IList<RevisionFact> before, IList<RevisionFact> after, int from, int to, bool tracked, bool changed, string author) {
      var added = FormattingDiff.New(before, after);
      var refreshed = FormattingDiff.Refreshed(before, after);
      // A refresh signed by someone else means Word folded the assistant's formatting into that
      // author's mark. This is reported before any range check.
      foreach (var fact in refreshed) {
        if (fact.Author != author) { return new FormatFailure("wrong_author", "Word folded the formatting into another author's change"); }
        if (!tracked) { return new FormatFailure("side_change", "Word recorded the look of the assistant's own new text as a change of its own"); }
      }
      added.AddRange(refreshed);
      foreach (var fact in added) {
        // An empty range is widened to one character so that formatting at a caret still counts as
        // inside; from 10, to 10 accepts a fact spanning 10–11. Range is checked before author and
        // kind.
        if (fact.End <= from || fact.Start >= System.Math.Max(to, from + 1)) { return new FormatFailure("side_change", "Word changed formatting outside the formatted text"); }
      }
      foreach (var fact in added) {
        if (fact.Author != author) { return new FormatFailure("wrong_author", "Word signed the formatting change with another name than «" + author + "»"); }
        if (!fact.Formatting) { return new FormatFailure("side_change", "Word changed the text while formatting it"); }
        if (!tracked) { return new FormatFailure("side_change", "Word recorded the look of the assistant's own new text as a change of its own"); }
      }
      // An untracked or unchanged look needs no fact. When untracking, any new fact has already
      // failed above.
      if (!tracked || !changed) { return null; }
      int to_or_next = System.Math.Max(to, from + 1);
      foreach (var fact in added) {
        if (fact.End > from && fact.Start < to_or_next) { return null; }
      }
      // This is reached only when the look changed under tracking but Word recorded no new or
      // refreshed fact over the range.
      return new FormatFailure("not_tracked", NotTrackedMessage);
    }

    /// <summary>
    /// Is there formatting by another author than <paramref name="author"/> over some part of
    /// <paramref name="from"/>–<paramref name="to"/>?
    /// </summary>
    public static bool OthersFormatting(IList<RevisionFact> facts, int from, int to, string author) {
      foreach (var fact in facts) {
        // This uses the same one-character widening as Verify, so an empty range still tests the
        // character after it.
        if (fact.Formatting && fact.Author != author && fact.End > from && fact.Start < System.Math.Max(to, from + 1)) { return true; }
      }
      return false;
    }
  }
}
