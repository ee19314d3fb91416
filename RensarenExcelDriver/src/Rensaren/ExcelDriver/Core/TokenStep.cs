using System;
using System.Collections.Generic;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// One undoable thing an operation did that the cell values do not show: a filter,
    /// a conditional format, a dropdown or a chart, taken back by its token.
    /// </summary>
    internal sealed class TokenStep : IUndoStep
    {
        /// <summary>What the change was, named where it could not be taken back.</summary>
        private readonly string _what;

        /// <summary>Takes the change back.</summary>
        private readonly IUndoToken _token;

        public TokenStep(string what, IUndoToken token)
        {
            _what  = what;
            _token = token;
        }

        public long Cells
        {
            // Counts as one cell, whatever it covers.
            get { return 1; }
        }

        public void Conflicts(IEditableBook book, IList<object> found)
        {
            // Nothing is checked: the token takes the change back as it stands.
        }

        public void Restore(IEditableBook book, IList<object> notRestored)
        {
            // The token alone knows how to take its change back; any failure is reported by name
            // and the other steps still run.
            try { _token.Restore(); }
            catch (Exception) { notRestored.Add(_what); }
        }
    }
}
