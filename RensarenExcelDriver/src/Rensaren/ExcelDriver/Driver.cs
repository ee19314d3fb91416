using System.Runtime.InteropServices;
using System.Windows.Forms;

// The ribbon callbacks Excel calls on this driver: a COM IDispatch object
// resolved by member name. Ribbon_Load hands over the IRibbonUI used to
// refresh the callbacks (status label, Undo enabled, etc.).
namespace Rensaren.ExcelDriver {
    /// <summary>
    /// IDispatch binding resolves callbacks by member name, so renaming a member here breaks the
    /// ribbon XML that refers to it.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IExcelRibbonCallbacks {
        /// <summary>
        /// Takes object rather than IRibbonUI because Excel hands the ribbon over through late
        /// binding.
        /// </summary>
        void Ribbon_Load(object ribbon);

        string GetStatusLabel(Rensaren.Driver.IRibbonControl control);
        string GetStatusScreentip(Rensaren.Driver.IRibbonControl control);
        string GetStatusSupertip(Rensaren.Driver.IRibbonControl control);

        /// <summary>
        /// Connect and Disconnect enablement are read separately, so both must be refreshed after
        /// any state change.
        /// </summary>
        bool GetConnectEnabled(Rensaren.Driver.IRibbonControl control);
        bool GetDisconnectEnabled(Rensaren.Driver.IRibbonControl control);
        void OnConnect(Rensaren.Driver.IRibbonControl control);
        void OnDisconnect(Rensaren.Driver.IRibbonControl control);

        /// <summary>
        /// Undo state is only re-read when the ribbon is invalidated after an edit is applied or
        /// taken back.
        /// </summary>
        bool GetUndoEnabled(Rensaren.Driver.IRibbonControl control);
        string GetUndoSupertip(Rensaren.Driver.IRibbonControl control);
        void OnUndo(Rensaren.Driver.IRibbonControl control);

        void OnShowEdit(Rensaren.Driver.IRibbonControl control);
    }
}

// The driver's operator-facing wording.
namespace Rensaren.ExcelDriver {
    internal static class UndoMessages {
        /// <summary>
        /// Shown when an undo would overwrite later changes; the operator chooses whether to lose
        /// them.
        /// </summary>
        public const string UndoConflict =
            "Ячейки этой правки с тех пор менялись. Вернуть всё как было до правки? " +
            "Изменения, сделанные после неё, пропадут.";

        /// <summary>
        /// Reported when Restore left cells in notRestored.
        /// </summary>
        public const string UndoPartly =
            "Вернулось не всё: часть ячеек Excel восстановить не дал. Проверьте книгу.";

        /// <summary>
        /// The Undo button's tip when the active workbook has no batch of the assistant's to take back.
        /// </summary>
        public const string UndoNothing = "Правок ассистента, которые можно отменить, нет.";

        /// <summary>
        /// The Undo button's tip: the label of the batch it takes back, and how many batches the
        /// history holds.
        /// </summary>
        public const string UndoNext = "Отменить правку ассистента «{0}». Правок в истории: {1}.";
    }
}
