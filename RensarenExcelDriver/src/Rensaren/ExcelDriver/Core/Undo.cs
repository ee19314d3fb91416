using System.Collections.Generic;

// Undo support: an undo that silently overwrites an edit made since the edit
// is not undo, it is a loss.
namespace Rensaren.ExcelDriver.Core {
    // Tells the driver's undo control that an edit was applied, and that it was
    // taken back.
    public interface IUndoBinding {
        /// <summary>
        /// label is the text the undo control shows for the latest edit.
        /// </summary>
        void Applied(string label);
        void TakenBack();
    }

    // One step of a history batch: enough to put its part of the workbook back.
    internal interface IUndoStep {
        // Cells this step holds, counted for the history limit.
        long Cells { get; }

        // Adds to found the cells of the step that changed since the edit and cannot
        // come back without overwriting those changes.
        void Conflicts(IEditableBook book, IList<object> found);

        // Put the step back; whatever could not be put back is added to notRestored.
        void Restore(IEditableBook book, IList<object> notRestored);
    }

    public interface IUndoToken {
        void Restore();
    }
}
