using System;
using System.Collections.Generic;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// The cells one operation overwrote, snapshotted before it ran, and the check that the
    /// cells were still what this batch left them as when it is asked for again.
    ///
    /// Where the look of the range is not one definite thing across, the range is halved,
    /// rows first, until the look of each part is known or the part is a single cell; the
    /// parts are kept in the order they were read and written back in that order.
    /// </summary>
    internal sealed class CellsStep : IUndoStep
    {
        /// <summary>The sheet the range is on, as it was named when the batch was applied.</summary>
        private readonly string _sheet;

        /// <summary>The cells.</summary>
        private readonly CellRange _range;

        /// <summary>What each cell held; what goes back if the batch is undone.</summary>
        private readonly object[,] _values;

        /// <summary>The formula of each cell, or nothing where it has none.</summary>
        private readonly object[,] _formulas;

        /// <summary>The look the batch found, held where it is one definite thing across.</summary>
        private readonly CellFormat _format;

        /// <summary>
        /// The runs the range is taken back as, where its look was not one thing across:
        /// each with the look that run was found in, in the order they were read.
        /// </summary>
        private readonly List<KeyValuePair<CellRange, CellFormat>> _runs =
            new List<KeyValuePair<CellRange, CellFormat>>();

        /// <summary>The cells as the batch left them, taken once the batch is over.</summary>
        private object[,] _afterValues;

        /// <summary>The formulas as the batch left them; see the values.</summary>
        private object[,] _afterFormulas;

        /// <summary>
        /// Takes the values, formulas and look of the range before the operation runs.
        /// </summary>
        /// <param name="sheet">The sheet the range is on.</param>
        /// <param name="range">The cells.</param>
        /// <param name="wholeFormat">
        /// True where the whole look of the cells must be known; false where only their
        /// number format is needed.
        /// </param>
        public CellsStep(IEditableSheet sheet, CellRange range, bool wholeFormat)
        {
            // Kept by name rather than as a sheet object, so a later undo finds whichever sheet
            // carries that name then, and reports it as gone where none does.
            _sheet  = sheet.Name;
            _range  = range;
            // Values and formulas are both read, because a cell whose formula yields a value and a
            // cell holding that value as a constant read the same by value alone.
            _values = sheet.Values(range);

            _formulas = sheet.Formulas(range);

            _format = sheet.ReadFormat(range);

            // A single cell is never split, so its look is kept as it was read even where it is
            // not known in full; Split is only entered with two or more cells.
            if (!Known(_format, wholeFormat) && range.Cells > 1)
            {
                // Counts every part read across the whole split, so a range whose look varies from
                // cell to cell stops after 5000 reads instead of reading cell by cell.
                int reads = 0;
                Split(sheet, range, wholeFormat, ref reads);
            }
        }

        /// <summary>
        /// For a snapshot it is the size of the range, where the other steps give 1.
        /// </summary>
        public long Cells
        {
            get { return _range.Cells; }
        }

        /// <summary>The values the range held, at the cells it was taken from.</summary>
        public object[,] Values
        {
            get { return _values; }
        }

        /// <summary>The formulas the range held; see the values.</summary>
        public object[,] Formulas
        {
            get { return _formulas; }
        }

        /// <summary>
        /// What the range holds when the batch has finished with it, taken once the batch
        /// is over, to be compared with when the batch is undone.
        /// </summary>
        public void Settled(IEditableSheet sheet)
        {
            // Read after every operation of the batch has run, so a later operation that writes
            // over an earlier one's cells is part of what the batch left.
            _afterValues   = sheet.Values(_range);
            _afterFormulas = sheet.Formulas(_range);
        }

        /// <summary>
        /// The cells of the range that no longer hold what the batch left them as, by
        /// value or by formula; a sheet that is gone is reported as a whole.
        /// </summary>
        public void Conflicts(IEditableBook book, IList<object> found)
        {
            // Never settled, because reading the range back after the batch failed: nothing is
            // checked and the step cannot be reported as in the way.
            if (_afterFormulas == null) { return; }

            IEditableSheet sheet = book.Sheet(_sheet);
            if (sheet == null)
            {
                // A null address stands for the whole sheet rather than one cell.
                found.Add(new Dictionary<string, object>
                {
                    { "sheet", _sheet }, { "a", null }
                });
                return;
            }

            object[,] values   = sheet.Values(_range);
            object[,] formulas = sheet.Formulas(_range);

            for (int row = 0; row < _range.Rows; row++)
            {
                for (int column = 0; column < _range.Columns; column++)
                {
                    // Compared with what the batch left, not with what was there before, so only
                    // changes made since the batch count as conflicts.
                    if (Same(values[row, column], formulas[row, column],
                             _afterValues[row, column], _afterFormulas[row, column])) { continue; }

                    found.Add(new Dictionary<string, object>
                    {
                        { "sheet", _sheet },
                        { "a", CellRange.Address(_range.FirstRow + row, _range.FirstColumn + column) }
                    });
                }
            }
        }

        /// <summary>
        /// Writes back what was there: the formatting first, then the cells, and reports
        /// the first cell that still differs and how many more do.
        /// </summary>
        public void Restore(IEditableBook book, IList<object> notRestored)
        {
            try
            {
                // Looked up by name again at undo time; a sheet renamed or deleted since is
                // reported by its old name.
                IEditableSheet sheet = book.Sheet(_sheet);
                if (sheet == null)
                {
                    notRestored.Add(_sheet);
                    return;
                }

                // The look of the whole range goes back first, then each run over it.
                RestoreFormat(sheet);

                // Cells go back after the look, so a number format put back does not change how a
                // value written under the batch's format is read.
                RestoreCells(sheet);

                // Read once more after writing, so the report names only cells that really failed;
                // for example 3 cells left over read "Sheet1!B2 +2".
                List<Tuple<int, int>> left = Differences(sheet);
                if (left.Count > 0)
                {
                    notRestored.Add(_sheet + "!" +
                        CellRange.Address(left[0].Item1, left[0].Item2) +
                        (left.Count > 1 ? " +" + (left.Count - 1) : ""));
                }
            }
            catch (Exception)
            {
                // A worksheet that could not be written back is only reported.
                notRestored.Add(_sheet + "!" + Convert.ToString(_range));
            }
        }

        /// <summary>The look of the range where it is one thing across, and each run after it.</summary>
        private void RestoreFormat(IEditableSheet sheet)
        {
            // Where the look was only partly known, this puts back the fields that were known
            // across, and each run then sets its own fields over it.
            sheet.ApplyFormat(_range, _format);
            foreach (KeyValuePair<CellRange, CellFormat> run in _runs)
            {
                // Runs are applied in the order they were read; they do not overlap, since each
                // comes from halving a range.
                sheet.ApplyFormat(run.Key, run.Value);
            }
        }

        /// <summary>What each cell held, written back: the whole range first where many cells differ, then cell by cell.</summary>
        private void RestoreCells(IEditableSheet sheet)
        {
            List<Tuple<int, int>> left = Differences(sheet);
            if (left.Count == 0) { return; }

            // With more than 5000 cells to put back, one write of the whole range comes first,
            // since cell-by-cell writes that many would be slow; the cells it left wrong are then
            // written one by one.
            if (left.Count > EditLimits.RestoreOneByOne && WriteWhole(sheet)) { left = Differences(sheet); }

            foreach (Tuple<int, int> cell in left)
            {
                WriteOne(sheet, cell.Item1, cell.Item2, Original(cell.Item1 - _range.FirstRow, cell.Item2 - _range.FirstColumn));
            }

            // A second pass catches text Excel turned into a number or a date on the first write;
            // the leading apostrophe makes it stay text.
            foreach (Tuple<int, int> cell in Differences(sheet))
            {
                // A cell that held text and still differs is written again as text.
                string marked = _values[cell.Item1 - _range.FirstRow, cell.Item2 - _range.FirstColumn] as string;
                // A cell whose formula was live was written back as a formula, so it is left alone
                // here.
                if (marked != null && !CellValues.IsLiveFormula(
                    _values[cell.Item1 - _range.FirstRow, cell.Item2 - _range.FirstColumn],
                    _formulas[cell.Item1 - _range.FirstRow, cell.Item2 - _range.FirstColumn]))
                {
                    WriteOne(sheet, cell.Item1, cell.Item2, "'" + marked);
                }
            }
        }

        /// <summary>Writes every cell back in one statement; false when Excel turned the whole range down.</summary>
        private bool WriteWhole(IEditableSheet sheet)
        {
            var cells = new object[_range.Rows, _range.Columns];
            for (int row = 0; row < _range.Rows; row++)
            {
                for (int column = 0; column < _range.Columns; column++)
                {
                    cells[row, column] = Original(row, column);
                }
            }

            // A refusal, for example from a merged or locked part of the range, is not fatal: the
            // caller falls back to cell-by-cell writes.
            try { sheet.Write(_range, cells); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>Writes one cell back; a cell that refuses is left as it is, and the recovery's report names it.</summary>
        private static void WriteOne(IEditableSheet sheet, int row, int column, object cell)
        {
            try
            {
                sheet.Write(new CellRange(row, column, row, column), new object[,] { { cell } });
            }
            catch (Exception) { }
        }

        /// <summary>What a cell held, as it is written back: its formula where it had one, otherwise its value.</summary>
        private object Original(int row, int column)
        {
            object value = _values[row, column];
            if (CellValues.IsLiveFormula(value, _formulas[row, column])) { return _formulas[row, column]; }

            // Text that starts like a formula is written as text, so it is not read as one.
            string text = value as string;
            // For example "-5 apples" or "=A1" held as text goes back as "'-5 apples" and "'=A1",
            // so Excel keeps the text and not a sum or a formula.
            if (text != null && text.Length > 0 && "=+-@".IndexOf(text[0]) >= 0) { return "'" + text; }

            return value;
        }

        /// <summary>
        /// The cells that do not hold again what they held before the batch, by value or
        /// by formula.
        /// </summary>
        private List<Tuple<int, int>> Differences(IEditableSheet sheet)
        {
            object[,] values   = sheet.Values(_range);
            object[,] formulas = sheet.Formulas(_range);

            var left = new List<Tuple<int, int>>();
            for (int row = 0; row < _range.Rows; row++)
            {
                for (int column = 0; column < _range.Columns; column++)
                {
                    if (Same(values[row, column], formulas[row, column],
                             _values[row, column], _formulas[row, column])) { continue; }

                    left.Add(Tuple.Create(_range.FirstRow + row, _range.FirstColumn + column));
                }
            }
            return left;
        }

        /// <summary>Whether a cell holds what another holds, the way a cell reads: empty with empty, a formula with the formula.</summary>
        internal static bool Same(object value, object formula, object otherValue, object otherFormula)
        {
            // A formula cell and a plain cell never match, even where the formula's result equals
            // the other's value.
            bool live = CellValues.IsLiveFormula(value, formula);
            if (live != CellValues.IsLiveFormula(otherValue, otherFormula)) { return false; }

            // A formula cell is compared by its formula alone, so a recalculated result does not
            // count as a change.
            if (live) { return Equals(formula, otherFormula); }

            // A cell that holds nothing and a cell holding an empty string are the
            // same, since neither holds anything a worksheet reads out of a cell.
            if (CellValues.IsEmpty(value) && CellValues.IsEmpty(otherValue)) { return true; }

            return Equals(value, otherValue);
        }

        /// <summary>Whether a look is known well enough to be put back over the whole range.</summary>
        private static bool Known(CellFormat format, bool wholeFormat)
        {
            // Where only the number format is put back, as for a write or a clear, knowing that
            // one field is enough.
            if (!wholeFormat) { return format["NumberFormat"] != null; }

            return format.Complete;
        }

        /// <summary>
        /// Halves the range, by rows where it has more than one, and keeps each half whose
        /// look is known or that is a single cell; the other halves are halved again.
        /// </summary>
        private void Split(IEditableSheet sheet, CellRange range, bool wholeFormat, ref int reads)
        {
            bool across = range.Rows > 1;
            // Rows are halved before columns, so a range that is only one row is halved by
            // columns; for rows 1 to 5, mid is 1 + 5 / 2 = 3, giving rows 1 to 2 and rows 3 to 5.
            int mid     = across ? range.FirstRow + range.Rows / 2 : range.FirstColumn + range.Columns / 2;

            CellRange first  = across
                ? new CellRange(range.FirstRow, range.FirstColumn, mid - 1, range.LastColumn)
                : new CellRange(range.FirstRow, range.FirstColumn, range.LastRow, mid - 1);
            CellRange second = across
                ? new CellRange(mid, range.FirstColumn, range.LastRow, range.LastColumn)
                : new CellRange(range.FirstRow, mid, range.LastRow, range.LastColumn);

            foreach (CellRange piece in new[] { first, second })
            {
                // The count is shared across the whole recursion through ref, so the limit applies
                // to the range as a whole, not to each branch.
                if (++reads > EditLimits.FormatReads)
                {
                    throw new EditFailure(EditCodes.TooLarge,
                        "The formatting of " + Convert.ToString(_range) +
                        " differs too much from cell to cell to take back. Ask for a " +
                        "smaller range");
                }

                CellFormat look = sheet.ReadFormat(piece);
                // A single cell is kept even with its look unknown, since it cannot be halved
                // further; only the fields that were read go back.
                if (Known(look, wholeFormat) || piece.Cells == 1)
                {
                    _runs.Add(new KeyValuePair<CellRange, CellFormat>(piece, look));
                }
                else { Split(sheet, piece, wholeFormat, ref reads); }
            }
        }
    }
}
