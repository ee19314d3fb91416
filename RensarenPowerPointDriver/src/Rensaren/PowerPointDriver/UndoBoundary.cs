using System;
using Microsoft.Office.Interop.PowerPoint;
using Rensaren.PowerPointDriver.Core;

namespace Rensaren.PowerPointDriver {
    /// <summary>
    /// Makes a batch one entry on PowerPoint's Undo. PowerPoint gives an entry no name of its own, so
    /// the label is not shown there; StartNewUndoEntry is late-bound because PowerPoint before 2010
    /// lacks it, and then the batch's changes are not confirmed as one entry.
    /// </summary>
    internal sealed class UndoBoundary : IUndoBoundary {
        private readonly Application _powerPoint;

        public UndoBoundary(Application powerPoint) { _powerPoint = powerPoint; }

        public bool OneUndoConfirmed { get; private set; }

        public void BeginBatch(string label) {
            try {
                Late.Call(_powerPoint, "StartNewUndoEntry");
                OneUndoConfirmed = true;
            } catch (Exception) {
                OneUndoConfirmed = false;
            }
        }
    }
}
