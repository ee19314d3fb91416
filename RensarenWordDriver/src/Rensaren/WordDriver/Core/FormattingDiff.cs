using System;
using System.Collections.Generic;

namespace Rensaren.WordDriver.Core {
  public static class FormattingDiff {
    /// <summary>
    /// The formatting facts of <paramref name="after"/> that cannot be paired with a formatting fact of
    /// <paramref name="before"/> moved by the text placed at <paramref name="at"/>, <paramref name="grown"/>
    /// characters long.
    /// </summary>
    public static List<RevisionFact> Added(IList<RevisionFact> before, IList<RevisionFact> after, int at, int grown) {
      var unpaired = new List<RevisionFact>();
      // Only formatting facts take part. Each old fact pairs with one new fact at most, so two
      // equal new facts need two old ones.
      foreach (var fact in before) { if (fact.Formatting) { unpaired.Add(fact); } }
      var added = new List<RevisionFact>();
      foreach (var fact in after) {
        if (!fact.Formatting) { continue; }
        // The first unpaired old fact, in before's order, that Moved maps onto this fact is
        // consumed.
        int old = unpaired.FindIndex(delegate(RevisionFact f) { return Moved(f, fact, at, grown); });
        if (old >= 0) { unpaired.RemoveAt(old); } else { added.Add(fact); }
      }
      return added;
    }

    /// <summary>
    /// The facts in <paramref name="after"/> that <paramref name="before"/> has none identical to;
    /// identical facts pair up in document order.
    /// </summary>
    public static List<RevisionFact> New(IList<RevisionFact> before, IList<RevisionFact> after) {
      // This is a multiset difference by Equals: before [A] and after [A, A] give one A.
      var unpaired = new List<RevisionFact>(before);
      var added = new List<RevisionFact>();
      foreach (var fact in after) {
        int old = unpaired.IndexOf(fact);
        if (old >= 0) { unpaired.RemoveAt(old); } else { added.Add(fact); }
      }
      return added;
    }

    /// <summary>
    /// The facts in <paramref name="after"/> that are a refresh of some fact in <paramref name="before"/>.
    /// </summary>
    public static List<RevisionFact> Refreshed(IList<RevisionFact> before, IList<RevisionFact> after) {
      var refreshed = new List<RevisionFact>();
      foreach (var ours in after) {
        foreach (var theirs in before) {
          // The break keeps each fact of after in the list at most once, however many old facts it
          // refreshes.
          if (ours.Refreshed(theirs)) { refreshed.Add(ours); break; }
        }
      }
      return refreshed;
    }

    /// <summary>
    /// Are there exactly <paramref name="expected"/> additions, each signed by <paramref name="author"/>
    /// and overlapping <paramref name="from"/>–<paramref name="to"/>?
    /// </summary>
    public static bool Exactly(IList<RevisionFact> added, int expected, int from, int to, string author) {
      if (added.Count != expected) { return false; }
      // There is no one-character widening here, so with from equal to to only a fact with Start <
      // from < End passes.
      foreach (var fact in added) { if (fact.Author != author || fact.End <= from || fact.Start >= to) { return false; } }
      return true;
    }

    /// <summary>
    /// Did the shaping leave exactly one new look, by <paramref name="author"/>, on the shaped text?
    /// A described look whose description changed while it moved along with the text counts as new.
    /// Returns "not_tracked" when nothing was added, "side_change" when anything else was, and null otherwise.
    /// </summary>
    public static string Shaping(IList<RevisionFact> before, IList<RevisionFact> after, int at, int grown, int from, int to, string author) {
      var added = Added(before, after, at, grown);
      // Moved ignores Description, so Added may already have paired this fact with the prior it
      // describes differently; it is added here anyway.
      foreach (var fact in after) {
        if (!fact.Formatting || fact.Description == null) { continue; }
        foreach (var prior in before) {
          if (!prior.Formatting || prior.Description == null || prior.Description == fact.Description) { continue; }
          if (Moved(prior, fact, at, grown)) { added.Add(fact); break; }
        }
      }
      // An empty list is reported as not_tracked before Exactly, which would otherwise call it
      // side_change.
      if (added.Count == 0) { return "not_tracked"; }
      if (!Exactly(added, 1, from, to, author)) { return "side_change"; }
      return null;
    }

    /// <summary>
    /// Could <paramref name="old"/> be the same fact as <paramref name="now"/> before the text was placed
    /// at <paramref name="at"/>: same author and kind, its start pushed along when the text was placed at
    /// or before it, and its end grown when the text was placed inside it (either reading is allowed when
    /// the text was placed right at its end).
    /// </summary>
    public static bool Moved(RevisionFact old, RevisionFact now, int at, int grown) {
      if (old.Author != now.Author || old.Formatting != now.Formatting) { return false; }
      // Text placed right at a fact's start goes before it. With 3 characters placed at 5: 2–8
      // becomes 2–11, 5–8 becomes 8–11, 2–5 becomes 2–5 or 2–8, 7–9 becomes 10–12, and 1–3 stays.
      int expected_start = old.Start >= at ? old.Start + grown : old.Start;
      if (now.Start != expected_start) { return false; }
      if (old.End > at) { return now.End == old.End + grown; }
      if (old.End == at) { return now.End == old.End || now.End == old.End + grown; }
      return now.End == old.End;
    }
  }
}
