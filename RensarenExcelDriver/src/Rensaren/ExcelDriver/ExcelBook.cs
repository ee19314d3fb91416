using System;
using Excel = Microsoft.Office.Interop.Excel;
using Rensaren.ExcelDriver.Core;

namespace Rensaren.ExcelDriver {
    /// The workbook as the edit layer sees it: its sheets by name, sheets added and deleted, and
    /// pivot tables made on a new sheet.
    internal sealed class ExcelBook : IEditableBook {
        private readonly Excel.Workbook _book;

        public ExcelBook(Excel.Workbook book) {
            _book = book;
        }

        public IEditableSheet Sheet(string name) {
            return ExcelSheet.Named(_book, name);
        }

        public IEditableSheet AddSheet(string name) {
            var sheets = _book.Worksheets;
            // The new sheet goes after the last one, so the sheets already there keep their
            // places.
            var added = (Excel.Worksheet)sheets.Add(Type.Missing, sheets[sheets.Count], Type.Missing, Type.Missing);
            try {
                added.Name = name;
            } catch (Exception) {
                // A name Excel refuses would otherwise leave a sheet called "Sheet4" behind.
                Delete(added);
                throw;
            }
            return new ExcelSheet(added);
        }

        public void DeleteSheet(string name) {
            var sheet = ExcelSheet.Named(_book, name);
            if (sheet != null) {
                Delete(sheet.Sheet);
            }
        }

        public void CreatePivot(string sourceSheet, CellRange source, string newSheet, PivotLayout layout) {
            var from = ExcelSheet.Named(_book, sourceSheet);
            if (from == null) {
                throw new EditFailure(EditCodes.NoSheet, "No sheet named " + sourceSheet);
            }
            var cache = _book.PivotCaches().Create(Excel.XlPivotTableSourceType.xlDatabase,
                from.Range(source), Type.Missing);
            var sheet = (ExcelSheet)AddSheet(newSheet);
            // The table starts at A3, leaving room above it for the report's filters; it is named
            // after its sheet.
            var pivot = cache.CreatePivotTable(sheet.Sheet.Range["A3"], newSheet, Type.Missing, Type.Missing);
            ExcelSheet.Lay(pivot, layout);
        }

        /// <summary>Excel asks the person before deleting a sheet unless its alerts are off for the call.</summary>
        private void Delete(Excel.Worksheet sheet) {
            var application = _book.Application;
            bool alerts = application.DisplayAlerts;
            application.DisplayAlerts = false;
            try {
                sheet.Delete();
            } finally {
                application.DisplayAlerts = alerts;
            }
        }
    }
}
