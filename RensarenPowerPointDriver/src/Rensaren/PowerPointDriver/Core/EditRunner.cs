/*
 * Parses the request into an EditPlan, refuses it whole if any operation is forbidden or unknown,
 * then opens one Undo batch and applies the operations in order through the editor. Before each
 * operation it checks the clock and whether PowerPoint has a dialog open. Every way out returns a
 * receipt rather than throwing: Receipt builds it, and Failure adds a "failed" entry naming the
 * index, code and message.
 */
using System;
using System.Collections.Generic;

namespace Rensaren.PowerPointDriver.Core
{
    /// Runs a plan apart from PowerPoint: validates it first, checks the clocks and the dialogs
    /// between operations, and returns the receipt the model is taught to read.
    public static class EditRunner
    {
        /// The whole batch, and a chart build among the operations, each have their own clock.
        public static readonly TimeSpan BatchTime = TimeSpan.FromSeconds(50);
        public static readonly TimeSpan LastChartStart = TimeSpan.FromSeconds(20);

        public static IDictionary<string, object> Run(
            IDictionary<string, object> parameters,
            IDeckEditor editor,
            IUndoBoundary undo,
            IList<string> forbidden,
            Func<TimeSpan> elapsed,
            Func<string> dialogTitle)
        {
            EditPlan plan;
            // A malformed plan comes back as a receipt failed at index 0, carrying the refusal's
            // own code, not as an exception.
            try { plan = EditPlan.Parse(parameters); }
            catch (EditRefused refused) { return Failure(refused.Code, 0, refused.Message, new List<object>(), undo); }
            var switched = plan.FirstForbidden(forbidden);
            if (switched != null)
                return Failure(EditCodes.Forbidden, 0, switched + " is forbidden by the product", new List<object>(), undo);
            // Every name is checked before the Undo group opens: a misspelt operation would
            // open it and then refuse, leaving a group that undoes nothing.
            foreach (var operation in plan.Operations)
                if (operation.Op == null || !EditOps.All.Contains(operation.Op))
                    return Failure(EditCodes.Invalid, plan.Operations.IndexOf(operation), "Unknown operation " + (operation.Op ?? "(none)"), new List<object>(), undo);

            // The batch opens only once every name has passed, so a refused plan leaves no Undo
            // group behind.
            undo.BeginBatch(plan.UndoLabel);
            var applied = new List<object>();
            for (int index = 0; index < plan.Operations.Count; index++)
            {
                // An add_chart has to start within 20 s, any other operation within 50 s. Example:
                // at 25 s elapsed, with operations 0 and 1 applied and operation 2 an add_chart,
                // the receipt is Stopped and fails at index 2 with TimedOut.
                var limit = plan.Operations[index].Op == EditOps.AddChart ? LastChartStart : BatchTime;
                if (elapsed() > limit)
                    return Failure(EditCodes.TimedOut, index, "The batch ran out of time before this operation", applied, undo);
                var dialog = dialogTitle();
                if (dialog != null)
                    return Failure(EditCodes.Modal, index, "PowerPoint opened the dialog «" + dialog + "»; the person must close it", applied, undo);
                try
                {
                    var result = editor.Apply(plan.Operations[index]);
                    // Stamps the operation's name onto the editor's result, so each applied entry
                    // says what it was.
                    result["op"] = plan.Operations[index].Op;
                    applied.Add(result);
                }
                catch (EditRefused refused)
                {
                    return Failure(refused.Code, index, refused.Message, applied, undo);
                }
                catch (Exception ex)
                {
                    // An unexpected exception becomes EditorFailed with its message; an
                    // EditRefused keeps its own code.
                    return Failure(EditCodes.EditorFailed, index, ex.Message, applied, undo);
                }
            }
            return Receipt(EditCodes.Applied, applied, undo);
        }

        private static IDictionary<string, object> Failure(string code, int index, string message, IList<object> applied, IUndoBoundary undo)
        {
            // If nothing was applied, the status is the failure's own code. After any success the
            // status is Stopped, and the real code moves under "failed".
            var receipt = Receipt(applied.Count == 0 ? code : EditCodes.Stopped, applied, undo);
            receipt["failed"] = new Dictionary<string, object> { { "index", (double)index }, { "code", code }, { "message", message } };
            return receipt;
        }

        /// <summary>
        /// OneUndoConfirmed is read when the receipt is built, after the last operation tried.
        /// </summary>
        private static IDictionary<string, object> Receipt(string status, IList<object> applied, IUndoBoundary undo)
        {
            return new Dictionary<string, object>
            {
                { "status", status },
                { "applied", applied },
                { "oneUndoConfirmed", undo.OneUndoConfirmed },
            };
        }
    }
}
