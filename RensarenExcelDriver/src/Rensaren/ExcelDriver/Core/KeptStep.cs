using System.Collections.Generic;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// A change that is recorded and reported, but cannot be taken back.
    ///
    /// It is there so that undoing a batch says that part of it was left as it was,
    /// and what that part was.
    /// </summary>
    internal sealed class KeptStep : IUndoStep
    {
        /// <summary>What was changed, as it is reported.</summary>
        private readonly string _what;

        public KeptStep(string what)
        {
            _what = what;
        }

        public long Cells
        {
            // Counts as one cell, whatever it covers.
            get { return 1; }
        }

        public void Conflicts(IEditableBook book, IList<object> found)
        {
            // There is nothing being restored, so there is nothing to be in the way.
        }

        /// <summary>
        /// Only listed, so an undo that holds one of these reports "partly_undone" even when
        /// everything else went back.
        /// </summary>
        public void Restore(IEditableBook book, IList<object> notRestored)
        {
            // Listed, and left as it is.
            notRestored.Add(_what);
        }
    }
}
