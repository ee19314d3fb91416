using System;
using System.Collections.Generic;

namespace Rensaren.PowerPointDriver.Core
{
    /// The person's own words on PowerPoint's «Undo» button, and what they are made of —
    /// the contract's `presentation.edit`, parsed apart from PowerPoint.
    public sealed class EditPlan
    {
        /// The contract's limit on one batch.
        public const int MaxOperations = 30;

        /// <summary>
        /// Private, so Parse is the only way in; the label and the list it holds are never checked
        /// again after parsing.
        /// </summary>
        private EditPlan(string undoLabel, IList<EditOperation> operations)
        {
            UndoLabel = undoLabel;
            Operations = operations;
        }

        public string UndoLabel { get; private set; }
        public IList<EditOperation> Operations { get; private set; }

        public static EditPlan Parse(IDictionary<string, object> parameters)
        {
            object label;
            // A missing undoLabel is not refused: it becomes an empty string further down, and a
            // label that is not a string is handled the same way.
            parameters.TryGetValue("undoLabel", out label);
            object operations;
            parameters.TryGetValue("operations", out operations);
            var list = operations as IList<object>;
            // A missing key, a value that is not a list, and an empty list all give the same
            // refusal, so a plan always holds between one and MaxOperations operations.
            if (list == null || list.Count == 0)
                throw new EditRefused(EditCodes.Invalid, "operations must be a non-empty list");
            if (list.Count > MaxOperations)
                throw new EditRefused(EditCodes.Invalid, "A batch holds at most " + MaxOperations + " operations");
            var parsed = new List<EditOperation>();
            foreach (var o in list)
            {
                var obj = o as IDictionary<string, object>;
                // Each element must be an object; one bad element refuses the whole plan before
                // any operation is built.
                if (obj == null) throw new EditRefused(EditCodes.Invalid, "Each operation must be an object");
                parsed.Add(new EditOperation(obj));
            }
            return new EditPlan(label as string ?? "", parsed);
        }

        /// The name of an operation the dialog has switched off, if the plan uses one.
        public string FirstForbidden(IList<string> forbidden)
        {
            if (forbidden == null) return null;
            // Operations are scanned in plan order, so only the first switched-off name is
            // reported, even when several appear.
            foreach (var operation in Operations)
                if (operation.Op != null && forbidden.Contains(operation.Op)) return operation.Op;
            return null;
        }
    }
}
