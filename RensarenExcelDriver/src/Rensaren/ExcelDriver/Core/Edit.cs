using Rensaren.Driver.Core;

namespace Rensaren.ExcelDriver.Core {
    // Failure codes reported for an edit that was refused or failed.
    public static class EditCodes {
        /// <summary>
        /// These strings are what callers match on, so their values must not change.
        /// </summary>
        public const string Forbidden = "forbidden_by_product";
        public const string Invalid = "invalid_operation";
        public const string NoSheet = "no_such_sheet";
        public const string SheetExists = "sheet_exists";
        public const string Protected = "sheet_protected";
        public const string ArrayFormula = "array_formula";
        public const string RiskyFormula = "risky_formula";
        public const string NoPivot = "no_such_pivot";
        /// <summary>
        /// Refusal when an edit's undo snapshot would exceed the history limits.
        /// </summary>
        public const string TooLarge = "snapshot_too_large";
        public const string Refused = "excel_refused";
    }

    // How much an edit may touch, and how much history and reporting is kept.
    public static class EditLimits {
        /// <summary>
        /// Cell count ceiling for one edit batch.
        /// </summary>
        public const long BatchCells = 100000;
        public const int FormatReads = 5000;
        /// <summary>
        /// Total cells kept across all history batches; oldest history must give way beyond this.
        /// </summary>
        public const long HistoryCells = 500000;
        public const int HistoryBatches = 30;
        public const int ReportedChanges = 30;
        public const int ReportedOverwrites = 30;
        /// <summary>
        /// Above this many cells a restore is not done cell by cell.
        /// </summary>
        public const int RestoreOneByOne = 5000;
    }
}
