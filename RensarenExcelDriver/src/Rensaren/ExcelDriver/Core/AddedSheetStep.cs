using System;
using System.Collections.Generic;
using System.Text;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// A worksheet one operation added, which the batch snapshotted nothing of: it is
    /// taken back by taking that worksheet off again, and it is noticed when it has
    /// since been changed.  A worksheet that is already gone is left as it is.
    /// </summary>
    internal sealed class AddedSheetStep : IUndoStep
    {
        /// <summary>The name it was given, and the name it is taken off by.</summary>
        private readonly string _name;

        /// <summary>What the worksheet was left as; absent until the batch is over.</summary>
        private string _settled;

        /// <summary>The operation's name for it.</summary>
        /// <param name="name">The name it was given.</param>
        public AddedSheetStep(string name)
        {
            // Taken at construction and used to find the sheet at undo time, so a sheet renamed
            // since is treated as already gone.
            _name = name;
        }

        public long Cells
        {
            get { return 1; }
        }

        /// <summary>
        /// What the worksheet holds once the batch has finished with it, taken once the
        /// batch is over, to be compared with when the batch is undone.
        /// </summary>
        public void Settled(IEditableBook book)
        {
            // Left null when reading fails, in which case Conflicts never reports this sheet.
            _settled = Fingerprint(book.Sheet(_name));
        }

        public void Conflicts(IEditableBook book, IList<object> found)
        {
            IEditableSheet sheet = book.Sheet(_name);

            // Changed since it was made: taking it off would take back what it
            // has been given too.
            if (sheet != null && _settled != null && Fingerprint(sheet) != _settled)
            {
                found.Add(new Dictionary<string, object>
                {
                    { "sheet", _name }, { "a", null }
                });
            }
        }

        public void Restore(IEditableBook book, IList<object> notRestored)
        {
            try
            {
                // A sheet that is already gone is taken as done and not reported.
                if (book.Sheet(_name) != null) { book.DeleteSheet(_name); }
            }
            catch (Exception) { notRestored.Add(_name); }
        }

        /// <summary>A worksheet's current state as one string: where it is used, and what is in it.</summary>
        private static string Fingerprint(IEditableSheet sheet)
        {
            CellRange used = sheet == null ? null : sheet.UsedRange;
            // An empty sheet, or one with no used range, has an empty fingerprint, so any content
            // added later counts as a change.
            if (used == null) { return ""; }

            // One too big to say what is in it is described by where it is used alone,
            // which overstates being changed rather than understating it.
            if (used.Cells > 100000) { return Convert.ToString(used); }

            var fingerprint = new StringBuilder(Convert.ToString(used));
            object[,] cells = sheet.Formulas(used);
            int lastRow     = cells.GetUpperBound(0);
            int lastColumn  = cells.GetUpperBound(1);
            for (int row = cells.GetLowerBound(0); row <= lastRow; row++)
            {
                for (int column = cells.GetLowerBound(1); column <= lastColumn; column++)
                {
                    object cell = cells[row, column];
                    // Each cell is set off by a control character, so for example "ab","c" and
                    // "a","bc" do not make the same string.
                    fingerprint.Append('\u0001').Append(CellValues.Plain(cell));
                }
            }
            return fingerprint.ToString();
        }
    }
}
