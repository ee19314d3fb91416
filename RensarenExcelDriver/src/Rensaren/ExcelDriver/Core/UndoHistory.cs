using System.Collections.Generic;
using System.Linq;

namespace Rensaren.ExcelDriver.Core {
    /// One batch of edits the add-in applied and can take back.
    public sealed class AppliedBatch {
        public string Id;
        public string Label;

        /// <summary>What the batch wrote.</summary>
        public List<object> Changed = new List<object>();

        /// <summary>
        /// Summed on each read, so a step added later counts at once.
        /// </summary>
        public long Cells { get { return Steps.Sum(step => step.Cells); } }

        /// How each step is undone.
        internal readonly List<IUndoStep> Steps = new List<IUndoStep>();
    }

    /// <summary>Depth and size limit on the undo history, and the description of what undo would do.</summary>
    public sealed class UndoHistory {
        private readonly List<AppliedBatch> _batches = new List<AppliedBatch>();

        public int Count { get { return _batches.Count; } }
        public AppliedBatch Last { get { return _batches.Count == 0 ? null : _batches[_batches.Count - 1]; } }

        /// <summary>
        /// Stores a batch and drops the oldest ones once the history is too deep or holds too much.
        /// The newest batch stays even when it alone is over the size, so one large write can still
        /// be taken back.
        /// </summary>
        internal int Push(AppliedBatch batch) {
            _batches.Add(batch);
            int dropped = 0;
            // The newest batch is never dropped, so one batch over 500000 cells stays alone in the
            // history.
            while (_batches.Count > 1 && (_batches.Count > EditLimits.HistoryBatches
                                           || _batches.Sum(one => one.Cells) > EditLimits.HistoryCells)) {
                _batches.RemoveAt(0);
                dropped++;
            }
            return dropped;
        }

        internal void Pop() {
            // Pop on an empty history throws; callers check Count or Last first.
            _batches.RemoveAt(_batches.Count - 1);
        }

        /// <summary>What the next undo takes back, or nothing when there is nothing to take back.</summary>
        public object Describe() {
            return Last == null ? null : new Dictionary<string, object> {
                { "label", Last.Label }, { "batches", (double)Count }
            };
        }
    }
}
