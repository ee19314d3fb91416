using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Rensaren.Driver;
using Rensaren.Driver.Core;
using Rensaren.ExcelDriver.Core;

namespace Rensaren.ExcelDriver {
    /// Adapts Excel to the shared connection: its workbooks are the documents, and each workbook
    /// keeps its own batch runner and undo history for as long as the add-in runs.
    internal sealed class ExcelHost : IDriverHost {
        /// <summary>Refusal code for a request Excel cannot take now, for example while a cell is being edited.</summary>
        private const double ServerError = -32000;

        /// <summary>The cells a read returns when the request does not say, and the most it may ask for.</summary>
        private const int ReadCells = 10000;
        private const int MostReadCells = 100000;

        private readonly Excel.Application _excel;
        private readonly IUndoBinding _binding;
        private readonly Dictionary<Excel.Workbook, BookEdits> _edits = new Dictionary<Excel.Workbook, BookEdits>();
        private DriverConnection _connection;
        private Action _changed;
        private CloseSettle _settle;
        private int _nextBatch = 1;

        /// <summary>
        /// Excel's events are hooked once, here: a workbook that arrives drops the verdict of a
        /// connect that failed even while no session is open, and the others are passed on only
        /// while one is.
        /// </summary>
        public ExcelHost(Excel.Application excel, IUndoBinding binding) {
            _excel = excel;
            _binding = binding;
            _excel.WorkbookOpen += OnWorkbookArrived;
            _excel.NewWorkbook += OnWorkbookArrived;
            _excel.WorkbookActivate += delegate(Excel.Workbook book) { OnChange(); };
            _excel.WorkbookBeforeClose += OnBeforeClose;
        }

        /// <summary>The connection the shell made over this host, told of workbooks that arrive.</summary>
        public void Attach(DriverConnection connection) {
            _connection = connection;
        }

        public DriverIdentity Identity { get { return ExcelIdentity.Driver; } }

        public void BeforeConnect() {
        }

        public IList<TrackedDocument> OpenDocuments(bool withMetrics) {
            var documents = new List<TrackedDocument>();
            try {
                foreach (Excel.Workbook book in _excel.Workbooks) {
                    try { documents.Add(Describe(book, withMetrics)); }
                    catch (Exception) { /* a workbook closing between reads loses that one entry */ }
                }
            } catch (Exception) { /* Excel busy: no workbooks this time, the next reconcile catches up */ }
            return documents;
        }

        private static TrackedDocument Describe(Excel.Workbook book, bool withMetrics) {
            // A workbook never saved has no path, and is reported with none.
            string path = string.IsNullOrEmpty(book.Path) ? null : book.FullName;
            IDictionary<string, object> metrics = null;
            if (withMetrics) {
                metrics = new Dictionary<string, object>();
                try { metrics["sheets"] = (double)book.Worksheets.Count; }
                catch (Exception) { /* unanswerable while Excel is busy: the metric is left out */ }
            }
            return new TrackedDocument(book, book.Name, path, metrics);
        }

        public object ActiveDocument() {
            try { return _excel.ActiveWorkbook; }
            catch (Exception) { return null; }
        }

        public void Subscribe(Action changed) {
            _changed = changed;
        }

        public void Unsubscribe() {
            _changed = null;
            if (_settle != null) _settle.Stop();
        }

        public string ModalTitle() {
            return ModalWindow.Find(Rensaren.Driver.Windows.OfThisProcess(), ExcelIdentity.FrameClass);
        }

        public object Execute(string method, object document, string key,
                              IDictionary<string, object> parameters, IList<string> forbidden) {
            var book = (Excel.Workbook)document;
            try {
                if (method == "workbook.edit") return EditsOf(book).Runner.Run(parameters, forbidden);
                if (method == "workbook.read") return Read(book, key, parameters);
            } catch (COMException caught) when (ExcelBusy.IsBusy(caught.ErrorCode)) {
                throw new HubRequestException(ServerError,
                    "Excel is busy, for example with a cell being edited; try again later");
            }
            throw DriverConnection.UnknownMethod();
        }

        /// <summary>The batch runner and history of a workbook, made the first time it is edited.</summary>
        public BookEdits EditsOf(Excel.Workbook book) {
            BookEdits edits;
            if (!_edits.TryGetValue(book, out edits)) {
                var history = new UndoHistory();
                edits = new BookEdits {
                    Book = book,
                    History = history,
                    Runner = new BatchRunner(new ExcelBook(book), history, _binding, NewBatchId)
                };
                _edits[book] = edits;
            }
            return edits;
        }

        /// <summary>The active workbook's edits, or null with no workbook open.</summary>
        public BookEdits ActiveEdits() {
            var book = ActiveDocument() as Excel.Workbook;
            return book == null ? null : EditsOf(book);
        }

        private string NewBatchId() {
            return "b" + _nextBatch++;
        }

        /// <summary>
        /// Every sheet with its name, visibility, used range, the cells that hold something and
        /// the areas holding errors. Cells are read up to the budget; a sheet cut short says so.
        /// </summary>
        private static IDictionary<string, object> Read(Excel.Workbook book, string key, IDictionary<string, object> parameters) {
            object max;
            parameters.TryGetValue("maxCells", out max);
            int budget = Math.Max(1, max is double ? (int)Math.Min((double)max, MostReadCells) : ReadCells);
            var sheets = new List<object>();
            bool truncated = false;
            foreach (IReadableSheet sheet in ExcelSheet.All(book)) {
                CellRange used = sheet.UsedRange;
                var cells = new List<object>();
                var errors = new List<object>();
                bool cut = false;
                if (used != null) {
                    // Whole rows are read while the budget lasts, so a sheet cut short is cut at
                    // a row.
                    int rows = Math.Min(used.Rows, budget / used.Columns);
                    cut = rows < used.Rows;
                    if (rows > 0) {
                        var part = new CellRange(used.FirstRow, used.FirstColumn, used.FirstRow + rows - 1, used.LastColumn);
                        budget -= (int)part.Cells;
                        Cells(sheet, part, cells);
                    }
                    foreach (CellRange area in sheet.ErrorAreas()) errors.Add(area.ToString());
                }
                truncated |= cut;
                sheets.Add(new Dictionary<string, object> {
                    { "name", sheet.Name },
                    { "visible", sheet.Visible },
                    { "usedRange", used == null ? null : used.ToString() },
                    { "cells", cells },
                    { "errors", errors },
                    { "truncated", cut }
                });
            }
            return new Dictionary<string, object> {
                { "key", key }, { "name", book.Name }, { "sheets", sheets }, { "truncated", truncated }
            };
        }

        /// <summary>The cells of a range that hold something: the value, the formula where one is live, and the shown text where it differs from the value.</summary>
        private static void Cells(IReadableSheet sheet, CellRange range, IList<object> cells) {
            object[,] values = sheet.Values(range);
            object[,] formulas = sheet.Formulas(range);
            for (int row = 0; row < range.Rows; row++) {
                for (int column = 0; column < range.Columns; column++) {
                    object value = values[row, column];
                    bool live = CellValues.IsLiveFormula(value, formulas[row, column]);
                    if (CellValues.IsEmpty(value) && !live) continue;
                    int r = range.FirstRow + row, c = range.FirstColumn + column;
                    var cell = new Dictionary<string, object> { { "a", CellRange.Address(r, c) }, { "value", value } };
                    if (live) cell["formula"] = formulas[row, column];
                    string shown = sheet.Text(r, c);
                    if (!CellValues.ShownPlainly(value, shown)) cell["text"] = shown;
                    cells.Add(cell);
                }
            }
        }

        private void OnWorkbookArrived(Excel.Workbook book) {
            if (_connection != null) _connection.ForgetAttempt();
            OnChange();
        }

        private void OnBeforeClose(Excel.Workbook book, ref bool cancel) {
            OnChange();
            // Excel has not closed the workbook yet at this point, so the change is looked at
            // again once the close has settled.
            if (_settle == null) _settle = new CloseSettle(OnChange);
            _settle.Restart();
        }

        private void OnChange() {
            if (_changed != null) _changed();
        }

        /// <summary>One workbook's edits: what runs them and what can be taken back.</summary>
        internal sealed class BookEdits {
            public Excel.Workbook Book;
            public UndoHistory History;
            public BatchRunner Runner;
        }
    }
}
