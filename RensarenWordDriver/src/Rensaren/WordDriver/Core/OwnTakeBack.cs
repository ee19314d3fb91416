using System;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// Taking back what the assistant's own revisions left behind: insertions,
    /// deletions, moves and formatting changes of its own.
    ///
    /// Work goes from the end of the document towards its beginning, so that
    /// taking one change back does not shift the position of the next.
    /// </summary>
    public static class OwnTakeBack
    {
        /// <summary>
        /// How one change is taken back, or whether it is refused.
        /// </summary>
        public static TakeBackWay Way(
            string kind, bool inside, bool locked)
        {

            // A formatting change outside the span is left as it is rather than refused.
            if (kind == "format")
                return inside ? TakeBackWay.Reject : TakeBackWay.Leave;

            // An insertion or move that is locked or reaches outside the span is trimmed instead
            // of rejected whole.
            if ((kind == "insert" || kind == "move_to")
                && (locked || !inside))
            {
                return TakeBackWay.Trim;
            }
            return inside ? TakeBackWay.Reject : TakeBackWay.Refuse;
        }

        /// <summary>
        /// The order two changes are taken back in: later in the document first,
        /// and within a position insertions before deletions before the rest.
        /// </summary>
        public static int Order(
            int startA, string kindA, int startB, string kindB)
        {
            // Arguments are swapped so a later start sorts first; on a tie the higher rank sorts
            // first, so insertions come before deletions.
            int later = startB.CompareTo(startA);
            return later != 0 ? later : Rank(kindB).CompareTo(Rank(kindA));
        }

        private static int Rank(string kind)
        {
            if (kind == "insert" || kind == "move_to")
                return 2;
            return kind == "delete" || kind == "move_from" ? 1 : 0;
        }

        /// <summary>
        /// Whether other authors' revisions survived the work, or the error
        /// code where their count changed.
        /// </summary>
        public static string Check(int othersBefore, int othersAfter)
        {
            // Only the count of other authors' revisions is compared; a change that keeps the
            // count equal goes unnoticed here.
            return othersBefore == othersAfter ? null : "editor_failed";
        }
    }
}
