/*
 * Tests the core rules beneath the jobs on sample books opened without a window. The rules covered
 * are A1 range parsing, the CellsStep undo snapshot, UndoHistory's size limits, BatchRunner's
 * rollback and confirmation rules, and EditRequest validation. Run builds a request from inline
 * JSON and hands it to a BatchRunner over an ExcelBook wrapping the book, so a test can check both
 * the result and the book afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rensaren.Driver.Core;
using Rensaren.ExcelDriver.Core;
using Rensaren.ExcelStandIn;
using Xunit;

namespace Rensaren.ExcelDriver.Tests {
    /// <summary>The rules the jobs rest on, run over a workbook of Excel's stand-in without its window.</summary>
    public sealed class RuleTests {
        /// <summary>
        /// Each call opens the sample from the samples folder beside the test binaries with a new
        /// ExcelApp and returns a separate book that tests may change.
        /// </summary>
        internal static Book Sample(string name) {
            return new ExcelApp().Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name + ".txt"));
        }

        /// <summary>
        /// Tests write JSON with single quotes; every apostrophe becomes a double quote, so values
        /// cannot contain one.
        /// </summary>
        internal static IDictionary<string, object> Params(string json) {
            return (IDictionary<string, object>)Json.Parse(json.Replace('\'', '"'));
        }

        internal static IDictionary<string, object> Run(Book book, string operations, bool confirmed = true, UndoHistory history = null) {
            // A fresh UndoHistory is used unless one is passed, so separate Run calls share
            // history only when asked to.
            var runner = new BatchRunner(new ExcelBook(book), history ?? new UndoHistory(), new NoUndoBinding(), () => "b");
            return runner.Run(Params("{'label':'t','confirmed':" + (confirmed ? "true" : "false") + ",'operations':[" + operations + "]}"),
                new List<string>());
        }

        internal static object Code(IDictionary<string, object> result) {
            return ((IDictionary<string, object>)result["failed"])["code"];
        }

        private static ExcelSheet Data(Book book) {
            return ExcelSheet.Named(book, "Data");
        }

        [Theory]
        [InlineData("B5:A1", "A1:B5")]
        [InlineData("$C$3", "C3")]
        [InlineData("a:b", "A1:B1048576")]
        [InlineData("2:3", "A2:XFD3")]
        public void CellRangeReadsA1(string text, string range) {
            // Corners are put in order, dollar signs dropped and letters raised. A whole column
            // runs to row 1048576 and a whole row to column XFD.
            Assert.Equal(range, CellRange.Parse(text).ToString());
        }

        [Theory]
        [InlineData("")]
        [InlineData("A")]
        [InlineData("A0")]
        [InlineData("A1:B")]
        [InlineData("XFE1")]
        [InlineData("A-1")]
        [InlineData("A1:B2:C3")]
        [InlineData("A1048577")]
        public void CellRangeRefusesWhatIsNotARange(string text) {
            // Among these, A0 has row zero, XFE is one column past XFD, A1048577 is one row past
            // the last, and A1:B2:C3 has three parts.
            Assert.Throws<FormatException>(() => CellRange.Parse(text));
        }

        [Fact]
        public void CellRangeNamesColumnsAndIntersects() {
            // Column names count from 1 with no zero digit: 26 is Z, and 27 is AA since 27 = 1*26
            // + 1. Disjoint ranges intersect to null.
            Assert.Equal(new[] { "A", "Z", "AA", "AB", "XFD" }, new[] { 1, 26, 27, 28, 16384 }.Select(CellRange.ColumnName));
            Assert.Equal("B2:C3", CellRange.Parse("A1:C3").Intersect(CellRange.Parse("B2:D9")).ToString());
            Assert.Null(CellRange.Parse("A1:B2").Intersect(CellRange.Parse("C3")));
        }

        [Fact]
        public void CellsStepPutsBackTextAsTextAndMixedLooksCellByCell() {
            Book book = Sample("Budget");
            var sheet = Data(book);
            // The leading apostrophe stores both values as text, so =A2 is no formula and 007
            // keeps its zeros; Restore must put them back the same way.
            sheet.Write(CellRange.Parse("E1:E2"), new object[,] { { "'=A2" }, { "'007" } });
            sheet.ApplyFormat(CellRange.Parse("E1"), new CellFormat { ["Bold"] = true });
            var range = CellRange.Parse("E1:E2");
            var step = new CellsStep(sheet, range, true);
            sheet.Write(range, new object[,] { { 1d }, { 2d } });
            sheet.ApplyFormat(range, new CellFormat { ["Bold"] = false, ["Italic"] = true });
            var notRestored = new List<object>();
            // After the values and formats are overwritten, Restore must bring back each cell's
            // own format, bold on E1 only, and report nothing as not restored.
            step.Restore(new ExcelBook(book), notRestored);
            Assert.Empty(notRestored);
            Assert.Equal(new object[,] { { "=A2" }, { "007" } }, sheet.Values(range));
            Assert.False(CellValues.IsLiveFormula(sheet.Values(range)[0, 0], sheet.Formulas(range)[0, 0]));
            Assert.Equal(new object[] { true, false, false }, new[] { sheet.ReadFormat(CellRange.Parse("E1"))["Bold"],
                sheet.ReadFormat(CellRange.Parse("E2"))["Bold"], sheet.ReadFormat(range)["Italic"] });
        }

        [Fact]
        public void CellsStepFindsOnlyChangesMadeSinceTheBatch() {
            Book book = Sample("Budget");
            var sheet = Data(book);
            var range = CellRange.Parse("A2:B3");
            var step = new CellsStep(sheet, range, false);
            sheet.Write(CellRange.Parse("A2"), new object[,] { { "Batch" } });
            // Settled records the batch's own result, so the write to A2 made before it is no
            // conflict while the later formula in B3 is.
            step.Settled(sheet);
            var found = new List<object>();
            step.Conflicts(new ExcelBook(book), found);
            Assert.Empty(found);
            sheet.Write(CellRange.Parse("B3"), new object[,] { { "=B2" } });
            step.Conflicts(new ExcelBook(book), found);
            Assert.Equal(new[] { "B3" }, found.Cast<IDictionary<string, object>>().Select(cell => cell["a"]));
            // With the Data sheet deleted, Restore cannot put the cells back and reports the
            // sheet's name instead.
            new ExcelBook(book).DeleteSheet("Data");
            var gone = new List<object>();
            step.Restore(new ExcelBook(book), gone);
            Assert.Equal(new object[] { "Data" }, gone);
        }

        /// <summary>
        /// An undo step that only reports a cell count, enough to drive UndoHistory's limits.
        /// </summary>
        private sealed class Step : IUndoStep {
            private readonly long _cells;
            public Step(long cells) { _cells = cells; }
            public long Cells { get { return _cells; } }
            public void Conflicts(IEditableBook book, IList<object> found) { }
            public void Restore(IEditableBook book, IList<object> notRestored) { }
        }

        private static AppliedBatch Batch(string label, long cells) {
            var batch = new AppliedBatch { Label = label };
            batch.Steps.Add(new Step(cells));
            return batch;
        }

        [Fact]
        public void UndoHistoryKeepsThirtyBatchesAndHalfAMillionCells() {
            var history = new UndoHistory();
            Assert.Null(history.Describe());
            // Push returns how many old batches it dropped: thirty fit, and the thirty-first push
            // drops the oldest.
            for (int i = 0; i < 30; i++) Assert.Equal(0, history.Push(Batch("b" + i, 1)));
            Assert.Equal(1, history.Push(Batch("last", 1)));
            Assert.Equal(30, history.Count);
            // Thirty one-cell batches plus 499999 cells make 500029, over the limit. The oldest 29
            // go, leaving 1 + 499999 = 500000 in two batches.
            Assert.Equal(29, history.Push(Batch("big", 499999)));
            Assert.Equal(new Dictionary<string, object> { { "label", "big" }, { "batches", 2d } }, history.Describe());
            // The newest batch stays even when it alone is over the limit.
            Assert.Equal(2, history.Push(Batch("huge", 600000)));
            Assert.Equal("huge", history.Last.Label);
        }

        [Fact]
        public void BatchRunnerRollsBackWhatItDidWhenExcelRefusesAStep() {
            Book book = Sample("Budget");
            // The slash in the sheet name is refused at index 1, after the write at index 0 has
            // landed. Rollback must put Rent back in A2 and leave the three sheets.
            var result = Run(book, "{'op':'write','sheet':'Data','range':'A2','values':[['New']]},{'op':'add_sheet','newSheet':'Bad/Name'}");
            Assert.Equal("rolled_back", result["status"]);
            Assert.Equal("excel_refused", Code(result));
            Assert.Equal(1d, ((IDictionary<string, object>)result["failed"])["index"]);
            Assert.Equal("Rent", Data(book).Values(CellRange.Parse("A2"))[0, 0]);
            Assert.Equal(new[] { "Data", "Notes", "Locked" }, book.Sheets_.Select(sheet => sheet.Name));
        }

        [Theory]
        [InlineData("{'op':'write','sheet':'Data','range':'A2:B2','values':[['Rent',1200]]}", "applied")]
        [InlineData("{'op':'write','sheet':'Data','range':'B5','values':[['=SUM(B2:B4)']]}", "applied")]
        [InlineData("{'op':'clear','sheet':'Data','range':'D1:D9'}", "applied")]
        [InlineData("{'op':'clear','sheet':'Data','range':'C1:D9'}", "needs_confirmation")]
        public void BatchRunnerAsksOnlyWhenFilledCellsWouldChange(string operation, string status) {
            // Confirmation is needed only when a filled cell's content would change. Rewriting
            // Rent,1200, rewriting the formula already in B5 and clearing empty column D apply at
            // once, while C1:D9 takes in filled cells in column C.
            Assert.Equal(status, Run(Sample("Budget"), operation, false)["status"]);
        }

        [Theory]
        [InlineData("{'op':'add_sheet','newSheet':'notes'}", "sheet_exists")]
        [InlineData("{'op':'format','sheet':'Data','range':'A:A','format':{'bold':true}}", "snapshot_too_large")]
        [InlineData("{'op':'pivot_edit','sheet':'Data','pivot':'P','layout':{}}", "no_such_pivot")]
        public void BatchRunnerRefusesBeforeChangingAnything(string operations, string code) {
            Book book = Sample("Budget");
            // notes clashes with the existing Notes, formatting all of column A exceeds the
            // snapshot size, and there is no pivot P; in each case the book keeps its three
            // sheets.
            Assert.Equal(code, Code(Run(book, operations)));
            Assert.Equal(3, book.Sheets_.Count);
        }

        [Theory]
        [InlineData("{'operations':[{'op':'clear','sheet':'Data','range':'A1'}]}")]
        [InlineData("{'label':'t','operations':[]}")]
        [InlineData("{'label':'t','confirmed':'yes','operations':[{'op':'clear','sheet':'Data','range':'A1'}]}")]
        [InlineData("{'label':'t','operations':[{'op':'merge','sheet':'Data','range':'A1'}]}")]
        [InlineData("{'label':'t','operations':[{'op':'write','sheet':'Data','range':'A1:B1','values':[[1]]}]}")]
        [InlineData("{'label':'t','operations':[{'op':'write','sheet':'Data','range':'A1','values':[[{'a':1}]]}]}")]
        [InlineData("{'label':'t','operations':[{'op':'format','sheet':'Data','range':'A1','format':{'fillColor':'#GG0000'}}]}")]
        [InlineData("{'label':'t','operations':[{'op':'sort','sheet':'Data','range':'A1:B5','keys':[{'column':'C'}]}]}")]
        [InlineData("{'label':'t','operations':[{'op':'filter','sheet':'Data','range':'A1:B5','column':'A','criteria':'x','values':['y']}]}")]
        [InlineData("{'label':'t','operations':[{'op':'conditional_format','sheet':'Data','range':'A1','rule':{'kind':'cell_value','operator':'between','value':1,'look':{'bold':true}}}]}")]
        public void RequestNotWellFormedIsInvalid(string request) {
            // Among these: no label, an empty list, confirmed as a string, an unknown op, one
            // value for a two-column range, an object as a value, a colour that is not hex, a sort
            // key outside the range, criteria with values, and between with one value.
            var failure = Assert.Throws<EditFailure>(() => EditRequest.Parse(Params(request)));
            Assert.Equal(EditCodes.Invalid, failure.Code);
        }

        [Fact]
        public void RequestReadsWhatExcelTakes() {
            var request = EditRequest.Parse(Params("{'label':'t','operations':[{'op':'write','sheet':'Data','range':'C4','values':[[1,'a'],[null,true]]},"
                + "{'op':'format','sheet':'Data','range':'A1','format':{'fillColor':'#FF8000','underline':true,'horizontalAlignment':'center'}}]}"));
            // A lone start cell with two rows of two values grows to C4:D5, and a null value is
            // accepted.
            Assert.Equal("C4:D5", request.Operations[0].Range.ToString());
            var format = request.Operations[1].Format;
            // Format entries become the numbers Excel's object model takes; #FF8000 gives 255 +
            // 128*256 + 0*65536 = 33023, with red in the low byte.
            Assert.Equal(new object[] { 33023d, 2d, -4108d }, new[] { format["FillColor"], format["Underline"], format["HorizontalAlignment"] });
        }
    }
}
