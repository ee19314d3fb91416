using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// Carries out edits: reads a request, takes back what is about to change and what
    /// has just changed, and rolls everything back when one operation fails.
    ///
    /// Undoing is unlike Excel's own: it takes back the most recent batch, and unless
    /// asked to go ahead anyway, only when what those cells hold still is what the batch
    /// left them as.
    /// </summary>
    public sealed class BatchRunner
    {
        /// <summary>The workbook edited.</summary>
        private readonly IEditableBook _book;

        /// <summary>What can be taken back.</summary>
        private readonly UndoHistory _history;

        /// <summary>Told when a batch is applied and when it is taken back.</summary>
        private readonly IUndoBinding _binding;

        /// <summary>New identifiers for the batches this host holds.</summary>
        private readonly Func<string> _newId;

        public BatchRunner(IEditableBook book, UndoHistory history, IUndoBinding binding,
                           Func<string> newId)
        {
            _book    = book;
            _history = history;
            _binding = binding;
            _newId   = newId;
        }

        /// <summary>Applies an edit request and returns what happened.</summary>
        /// <param name="parameters">The request as it was written.</param>
        /// <param name="forbidden">What the product does not allow.</param>
        public IDictionary<string, object> Run(IDictionary<string, object> parameters,
                                               IList<string> forbidden)
        {
            EditRequest request;
            // -1 means no operation is at fault, and the failure is reported with a null index;
            // checks and snapshots set it to the operation being looked at.
            int index = -1;
            try
            {
                // Refused before the request is read: what is forbidden is not asked at all.
                int forbiddenAt = EditRequest.FirstForbidden(parameters, forbidden);
                if (forbiddenAt >= 0)
                {
                    return Failed("rolled_back", forbiddenAt, EditCodes.Forbidden,
                        "The product does not allow this operation", 0);
                }

                request = EditRequest.Parse(parameters);
                index = 0;
                // Names compare without regard to case, so a batch cannot add "Data" and then
                // "data".
                var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (index < request.Operations.Count)
                {
                    Check(request.Operations[index], added);
                    index++;
                }
                // Reset after the checks, so a failure later in Irreversible or Overwrites is not
                // pinned to the last operation checked.
                index = -1;

                // What the batch will not be able to take back is found out before
                // anything is changed.
                Dictionary<EditOp, string> kept = Irreversible(request);

                // Unless confirmed, a batch that would overwrite cells that hold
                // something, or that cannot all be taken back, is only described.
                if (!request.Confirmed)
                {
                    // Read from the cells as they are before any operation runs, so a write that
                    // overwrites what an earlier write of the same batch puts down is not counted.
                    List<object> overwrites = Overwrites(request);
                    if (overwrites.Count > 0
                        || kept.Count > 0)
                    {
                        // Kept as well: what will not be taken back is worth being
                        // told of before anything is changed.
                        return NeedsConfirmation(overwrites, kept.Values.Cast<object>().ToList());
                    }
                }

                index = 0;
                // Every snapshot is taken before the first operation runs, so each one holds the
                // cells as they were before the whole batch.
                List<KeyValuePair<EditOp, CellsStep>> snapshots = Snapshots(request, ref index);
                return Apply(request, snapshots, kept);
            }
            catch (EditFailure failure)
            {
                // Nothing has been changed yet when a check or a snapshot fails.
                return Failed("rolled_back", index < 0 ? (int?)null : index, failure.Code, failure.Message, 0);
            }
        }

        /// <summary>
        /// Takes back the last batch, and reports what could not be taken back and what is
        /// in its way.
        /// </summary>
        /// <param name="anyway">True when the change is taken back despite what has been done since.</param>
        public IDictionary<string, object> Undo(bool anyway)
        {
            AppliedBatch batch = _history.Last;
            if (batch == null) { return new Dictionary<string, object> { { "status", "nothing" } }; }

            if (!anyway)
            {
                var conflicts = new List<object>();
                // Every step is checked before any is restored, so a conflict found anywhere
                // leaves the whole batch applied.
                foreach (IUndoStep step in batch.Steps) { step.Conflicts(_book, conflicts); }

                if (conflicts.Count > 0)
                {
                    return new Dictionary<string, object>
                    {
                        { "status", "conflict" },
                        { "label", batch.Label },
                        { "count", (double)conflicts.Count },
                        { "cells", conflicts.Take(EditLimits.ReportedChanges).ToList() }
                    };
                }
            }

            var notRestored = new List<object>();
            // Steps go back in reverse, so a cell written by more than one step ends up as it was
            // before the first.
            foreach (IUndoStep step in batch.Steps.AsEnumerable().Reverse())
            {
                step.Restore(_book, notRestored);
            }

            // Popped even when undone only in part, so the batch is never undone twice.
            _history.Pop();

            // The binding is told that the batch has been taken back.
            _binding.TakenBack();

            return new Dictionary<string, object>
            {
                { "status", notRestored.Count == 0 ? "undone" : "partly_undone" },
                { "label", batch.Label },
                { "changed", batch.Changed },
                { "notRestored", notRestored },
                { "remaining", (double)_history.Count }
            };
        }

        /// <summary>Refuses an operation the workbook cannot take, before anything is changed.</summary>
        /// <param name="op">The operation.</param>
        /// <param name="added">The sheets the batch adds before this operation.</param>
        private void Check(EditOp op, ISet<string> added)
        {
            if (op.NewSheet != null)
            {
                // A name taken already, or one this batch adds twice, is refused; added also lets
                // later operations name the new sheet.
                if (_book.Sheet(op.NewSheet) != null || !added.Add(op.NewSheet))
                {
                    throw new EditFailure(EditCodes.SheetExists, "There is already a sheet named " + op.NewSheet);
                }
            }

            // An operation on a sheet the batch adds cannot be checked yet, since the sheet does
            // not exist before the batch runs.
            if (op.Kind == "add_sheet" || added.Contains(op.Sheet)) { return; }

            IEditableSheet sheet = _book.Sheet(op.Sheet);
            if (sheet == null)
            {
                throw new EditFailure(EditCodes.NoSheet, "No sheet named " + op.Sheet);
            }

            // A pivot reads its source and puts its table on a new sheet, so a protected source
            // sheet does not stop it.
            if (op.Kind == "pivot") { return; }

            if (sheet.Protected)
            {
                throw new EditFailure(EditCodes.Protected, "The sheet " + op.Sheet + " is protected");
            }

            if (op.Kind == "pivot_edit")
            {
                if (!sheet.HasPivot(op.PivotName))
                {
                    throw new EditFailure(EditCodes.NoPivot, "No pivot table named " + op.PivotName + " on " + op.Sheet);
                }
                return;
            }

            // A sort is narrowed to the used cells, so sorting whole columns only snapshots the
            // rows that hold something.
            if (op.Kind == "sort") { op.Range = Within(sheet, op.Range); }

            if (TakesSnapshot(op) && op.Range.Cells > EditLimits.BatchCells)
            {
                throw new EditFailure(EditCodes.TooLarge, Convert.ToString(op.Range) +
                    " is too large to take back: at most " + EditLimits.BatchCells + " cells at once");
            }

            if (op.Kind == "write" || op.Kind == "clear" || op.Kind == "sort")
            {
                if (sheet.HasArrayFormula(op.Range))
                {
                    throw new EditFailure(EditCodes.ArrayFormula, Convert.ToString(op.Range) +
                        " holds an array formula, which Excel changes only as a whole");
                }
            }
        }

        /// <summary>The part of a range that is in use, or the range itself where none of it is.</summary>
        private static CellRange Within(IEditableSheet sheet, CellRange range)
        {
            CellRange used   = sheet.UsedRange;
            CellRange within = used == null ? null : range.Intersect(used);
            if (within == null) { within = range; }
            return within;
        }

        /// <summary>Whether the cells an operation changes are snapshotted before it runs.</summary>
        private static bool TakesSnapshot(EditOp op)
        {
            // Only these four change cell contents or looks; the rest are taken back by a token,
            // by deleting a new sheet, or not at all.
            return op.Kind == "write" || op.Kind == "clear" || op.Kind == "format" || op.Kind == "sort";
        }

        /// <summary>The operations that cannot be taken back, each with what it leaves as it is.</summary>
        private Dictionary<EditOp, string> Irreversible(EditRequest request)
        {
            var kept = new Dictionary<EditOp, string>();
            foreach (EditOp op in request.Operations)
            {
                string what = KeptBy(op);
                if (what != null) { kept[op] = what; }
            }
            return kept;
        }

        /// <summary>What an operation changes that cannot be taken back, or nothing.</summary>
        private string KeptBy(EditOp op)
        {
            if (op.Kind == "pivot_edit")
            {
                return "the layout of pivot table " + op.PivotName + " on " + op.Sheet;
            }

            // A sheet the batch has yet to add has nothing on it to keep.
            IEditableSheet sheet = op.Sheet == null ? null : _book.Sheet(op.Sheet);
            if (sheet == null) { return null; }

            // A filter or dropdown that replaces one already there is kept, since its token takes
            // back only what the operation added.
            if (op.Kind == "filter" && sheet.HasFilter(op.Range))
            {
                return "the filter already on " + op.Sheet + "!" + Convert.ToString(op.Range);
            }

            if (op.Kind == "dropdown" && sheet.HasValidation(op.Range))
            {
                return "the input rules already on " + op.Sheet + "!" + Convert.ToString(op.Range);
            }

            return null;
        }

        /// <summary>The cells a write or a clear would change that hold something now.</summary>
        private List<object> Overwrites(EditRequest request)
        {
            var overwrites = new List<object>();
            foreach (EditOp op in request.Operations)
            {
                if (op.Kind != "write" && op.Kind != "clear") { continue; }

                IEditableSheet sheet = _book.Sheet(op.Sheet);
                if (sheet == null) { continue; }

                object[,] values   = sheet.Values(op.Range);
                object[,] formulas = sheet.Formulas(op.Range);
                for (int row = 0; row < op.Range.Rows; row++)
                {
                    for (int column = 0; column < op.Range.Columns; column++)
                    {
                        bool live = CellValues.IsLiveFormula(values[row, column], formulas[row, column]);
                        // A cell that is empty and holds no formula is never counted, whatever the
                        // operation puts there.
                        if (CellValues.IsEmpty(values[row, column]) && !live) { continue; }

                        // A clear has no rows, so next is null and WouldStay treats every filled
                        // cell as overwritten.
                        object next = op.Rows == null ? null : op.Rows[row, column];
                        if (WouldStay(values[row, column], formulas[row, column], next)) { continue; }

                        overwrites.Add(new Dictionary<string, object>
                        {
                            { "sheet", op.Sheet },
                            { "a", CellRange.Address(op.Range.FirstRow + row, op.Range.FirstColumn + column) },
                            { "was", live ? formulas[row, column] : values[row, column] },
                            { "now", next }
                        });
                    }
                }
            }
            return overwrites;
        }

        /// <summary>Whether writing a value into a cell leaves it holding what it holds.</summary>
        private static bool WouldStay(object value, object formula, object next)
        {
            if (next == null) { return false; }

            if (CellValues.IsLiveFormula(value, formula)) { return Equals(formula, next); }

            // Text that reads as a number is written as the number, not as the text.
            double number;
            // For example "7" already held as text and "7" written again become the number 7,
            // which is a change although the strings are equal.
            if (value is string && next is string && double.TryParse((string)next, out number)) { return false; }

            return Equals(value, next);
        }

        /// <summary>The cells each operation changes, snapshotted before any of them runs.</summary>
        /// <param name="request">The batch.</param>
        /// <param name="index">The operation being snapshotted, for the report when it fails.</param>
        private List<KeyValuePair<EditOp, CellsStep>> Snapshots(EditRequest request, ref int index)
        {
            var snapshots = new List<KeyValuePair<EditOp, CellsStep>>();
            var added     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long cells    = 0;

            index = 0;
            while (index < request.Operations.Count)
            {
                EditOp op = request.Operations[index];
                // Counted before the sheet check below, so an operation on a sheet the batch adds
                // is never snapshotted: the sheet goes with the whole step.
                if (op.NewSheet != null) { added.Add(op.NewSheet); }

                // A sheet the batch adds is taken back by taking it off again.
                if (TakesSnapshot(op) && !added.Contains(op.Sheet))
                {
                    cells += op.Range.Cells;
                    // The total is across all operations of the batch; one snapshot of 100000
                    // cells already fills it.
                    if (cells > EditLimits.BatchCells)
                    {
                        throw new EditFailure(EditCodes.TooLarge,
                            "The batch is too large to take back: at most " + EditLimits.BatchCells + " cells at once");
                    }

                    snapshots.Add(new KeyValuePair<EditOp, CellsStep>(op,
                        new CellsStep(_book.Sheet(op.Sheet), op.Range, op.Kind == "format" || op.Kind == "sort")));
                }
                index++;
            }
            return snapshots;
        }

        /// <summary>
        /// Runs each operation in turn; when one fails, everything done so far is taken
        /// back, otherwise the batch is recorded so it can be undone.
        /// </summary>
        private IDictionary<string, object> Apply(EditRequest request,
                                                  List<KeyValuePair<EditOp, CellsStep>> snapshots,
                                                  Dictionary<EditOp, string> kept)
        {
            var added = new List<AddedSheetStep>();
            var made  = new List<IUndoStep>();
            int index = 0;
            try
            {
                for (; index < request.Operations.Count; index++)
                {
                    Perform(request.Operations[index], added, made, kept);
                }
            }
            catch (Exception error)
            {
                var notRestored = new List<object>();
                // Token steps go back first, then the snapshots, both in reverse, and the sheets
                // added go last, so nothing is written onto a sheet already deleted.
                foreach (IUndoStep step in made.AsEnumerable().Reverse())
                {
                    step.Restore(_book, notRestored);
                }
                foreach (KeyValuePair<EditOp, CellsStep> snapshot in snapshots.AsEnumerable().Reverse())
                {
                    snapshot.Value.Restore(_book, notRestored);
                }
                foreach (AddedSheetStep sheet in added)
                {
                    sheet.Restore(_book, notRestored);
                }

                EditFailure failure = error as EditFailure;
                // Any failure that is not an EditFailure is one Excel raised, and is reported as
                // "excel_refused".
                string code = failure != null ? failure.Code : EditCodes.Refused;

                IDictionary<string, object> result = Failed(
                    notRestored.Count == 0 ? "rolled_back" : "rollback_failed",
                    index, code, error.Message, notRestored.Count == 0 ? 0 : index);
                result["notRestored"] = notRestored;
                return result;
            }

            var batch = new AppliedBatch { Id = _newId(), Label = request.Label };

            foreach (AddedSheetStep step in added)
            {
                // Settled now that every operation has run; a failed read leaves the batch applied
                // but without a conflict check for that step.
                Settle(() => step.Settled(_book));
                // Added sheets come first in the steps, so on undo they are deleted last, after
                // the steps that wrote onto them.
                batch.Steps.Add(step);
            }

            foreach (EditOp op in request.Operations)
            {
                batch.Changed.Add(new Dictionary<string, object>
                {
                    { "sheet", op.NewSheet ?? op.Sheet },
                    { "range", op.Range == null || op.NewSheet != null ? null : op.Range.ToString() }
                });
            }

            var changes = new List<object>();
            foreach (KeyValuePair<EditOp, CellsStep> step in snapshots)
            {
                batch.Steps.Add(step.Value);
                Settle(() =>
                {
                    IEditableSheet sheet = _book.Sheet(step.Key.Sheet);
                    step.Value.Settled(sheet);
                    if (step.Key.Kind == "write" || step.Key.Kind == "clear")
                    {
                        // Only writes and clears are reported, up to EditLimits.ReportedChanges cells
                        // across the whole batch.
                        Report(step.Value, sheet, step.Key, changes);
                    }
                });
            }

            // Tokens and kept steps come after the snapshots, so undo takes them back before the
            // cells.
            batch.Steps.AddRange(made);

            // The history may drop its oldest batches to make room; the count goes back to the
            // caller.
            int dropped = _history.Push(batch);
            _binding.Applied(request.Label);

            return new Dictionary<string, object>
            {
                { "status", "applied" },
                { "applied", (double)request.Operations.Count },
                { "batchId", batch.Id },
                { "label", batch.Label },
                { "changed", batch.Changed },
                { "changes", changes },
                { "failed", null },
                { "droppedOldest", (double)dropped },
                { "noUndo", kept.Values.Cast<object>().ToList() }
            };
        }

        /// <summary>Reads back what a batch left; a batch that has been applied stays applied when this fails.</summary>
        private static void Settle(Action look)
        {
            try { look(); }
            catch (Exception) { }
        }

        /// <summary>The cells a write or a clear changed, as they were and as they are now.</summary>
        private static void Report(CellsStep step, IEditableSheet sheet, EditOp op, IList<object> changes)
        {
            object[,] values   = sheet.Values(op.Range);
            object[,] formulas = sheet.Formulas(op.Range);

            // The limit is checked in both loops, so no more cells are read once the list holds
            // EditLimits.ReportedChanges.
            for (int row = 0; row < op.Range.Rows && changes.Count < EditLimits.ReportedChanges; row++)
            {
                for (int column = 0; column < op.Range.Columns && changes.Count < EditLimits.ReportedChanges; column++)
                {
                    if (CellsStep.Same(values[row, column], formulas[row, column],
                                       step.Values[row, column], step.Formulas[row, column])) { continue; }

                    var change = new Dictionary<string, object>
                    {
                        { "sheet", op.Sheet },
                        { "a", CellRange.Address(op.Range.FirstRow + row, op.Range.FirstColumn + column) },
                        { "was", CellValues.IsLiveFormula(step.Values[row, column], step.Formulas[row, column])
                                 ? step.Formulas[row, column] : step.Values[row, column] },
                        { "now", values[row, column] }
                    };
                    if (CellValues.IsLiveFormula(values[row, column], formulas[row, column]))
                    {
                        // A formula cell reports its result as now, with the formula given as
                        // well.
                        change["formula"] = formulas[row, column];
                    }
                    changes.Add(change);
                }
            }
        }

        /// <summary>Runs one operation, and records how what it did is taken back.</summary>
        private void Perform(EditOp op, IList<AddedSheetStep> added, IList<IUndoStep> made,
                             IDictionary<EditOp, string> kept)
        {
            IEditableSheet sheet = op.Sheet == null ? null : _book.Sheet(op.Sheet);

            string keptAs;
            bool isKept = kept.TryGetValue(op, out keptAs);
            // Added before the operation runs, so a failure in it still reports what it could not
            // take back.
            if (isKept) { made.Add(new KeptStep(keptAs)); }

            switch (op.Kind)
            {
                case "add_sheet":
                    _book.AddSheet(op.NewSheet);
                    added.Add(new AddedSheetStep(op.NewSheet));
                    return;

                case "write":
                    sheet.Write(op.Range, op.Rows);
                    return;

                case "clear":
                    sheet.Clear(op.Range);
                    return;

                case "format":
                    sheet.ApplyFormat(op.Range, op.Format);
                    return;

                case "sort":
                    sheet.Sort(op.Range, op.Keys, op.HasHeader);
                    return;

                case "filter":
                {
                    IUndoToken filter = sheet.Filter(op.Range, op.FilterColumn, op.Criteria, op.FilterValues);
                    // A filter that replaced one already there gets no token: restoring it would
                    // remove the filter and not bring back the old one.
                    if (!isKept) { made.Add(new TokenStep("the filter on " + op.Sheet, filter)); }
                    return;
                }

                case "conditional_format":
                    made.Add(new TokenStep("a conditional format on " + op.Sheet + "!" + Convert.ToString(op.Range),
                        sheet.ConditionalFormat(op.Range, op.Rule)));
                    return;

                case "dropdown":
                {
                    IUndoToken dropdown = sheet.Dropdown(op.Range, op.ListSource);
                    if (!isKept)
                    {
                        made.Add(new TokenStep("the dropdown on " + op.Sheet + "!" + Convert.ToString(op.Range), dropdown));
                    }
                    return;
                }

                case "chart":
                    made.Add(new TokenStep("the chart on " + op.Sheet,
                        sheet.Chart(op.Range, op.ChartType, op.Title, op.At)));
                    return;

                case "pivot":
                    // The step is recorded before the pivot is made, so a failure partway still
                    // deletes a sheet it left behind.
                    added.Add(new AddedSheetStep(op.NewSheet));
                    _book.CreatePivot(op.Sheet, op.Range, op.NewSheet, op.Layout);
                    return;

                case "pivot_edit":
                    sheet.EditPivot(op.PivotName, op.Layout);
                    return;
            }
        }

        /// <summary>The answer for a batch that is held back until it is confirmed.</summary>
        private static IDictionary<string, object> NeedsConfirmation(IList<object> overwrites, IList<object> kept)
        {
            return new Dictionary<string, object>
            {
                { "status", "needs_confirmation" },
                { "applied", 0d },
                { "overwrites", (double)overwrites.Count },
                { "cells", overwrites.Take(EditLimits.ReportedOverwrites).ToList() },
                { "noUndo", kept },
                { "failed", null }
            };
        }

        /// <summary>The answer for a batch that failed, with the operation it failed at where there is one.</summary>
        private static IDictionary<string, object> Failed(string status, int? index, string code, string message,
                                                          int applied)
        {
            return new Dictionary<string, object>
            {
                { "status", status },
                { "applied", (double)applied },
                {
                    "failed", new Dictionary<string, object>
                    {
                        { "index", index.HasValue ? (object)(double)index.Value : null },
                        { "code", code },
                        { "message", message.Length > 500 ? message.Substring(0, 500) : message }
                    }
                }
            };
        }
    }
}
