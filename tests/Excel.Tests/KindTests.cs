/*
 * Checks the remaining edit kinds, first through the add-in and then through the core types
 * directly. Each kind is applied to its own Sales workbook, shown in the sheet printout and taken
 * back by the ribbon's Undo. Changes that cannot be undone are reported in noUndo. The last two
 * tests skip the add-in and call BatchRunner and ExcelSheet on a sample book.
 */
using System.Collections.Generic;
using System.Linq;
using Rensaren.ExcelDriver.Core;
using Rensaren.ExcelStandIn;
using Xunit;

namespace Rensaren.ExcelDriver.Tests {
    /// <summary>workbook.edit's sort, filter, conditional_format, dropdown, chart, pivot and pivot_edit, through the add-in as Excel's stand-in loads it.</summary>
    [Collection("Excel")]
    public sealed class KindTests {
        private readonly ExcelFixture _fx;

        public KindTests(ExcelFixture fx) {
            _fx = fx;
        }

        /// <summary>
        /// sheet names the sheet to print, which for pivot is the new Pivot sheet rather than the
        /// source. shown must appear after the edit and be gone after Undo.
        /// </summary>
        [Theory]
        [InlineData("Sales", "{'op':'sort','sheet':'Sales','range':'A:C','keys':[{'column':'C','descending':true}],'header':true}", "C2: 12")]
        [InlineData("Sales", "{'op':'filter','sheet':'Sales','range':'A1:C5','column':'B','values':['Tea']}", "A3: Jan  (row hidden by the filter)")]
        [InlineData("Sales", "{'op':'conditional_format','sheet':'Sales','range':'C2:C5','rule':{'kind':'cell_value','operator':'greater','value':10,'look':{'fillColor':'#FF0000'}}}",
            "conditional format C2:C5: cell value greater 10 fill colour 255")]
        [InlineData("Sales", "{'op':'dropdown','sheet':'Sales','range':'B2:B5','source':'Tea,Coffee'}", "B2: Tea  list Tea,Coffee (dropdown)")]
        [InlineData("Sales", "{'op':'chart','sheet':'Sales','range':'A1:C5','type':'line','title':'Units','at':'F2'}", "chart Line of A1:C5 at 240,15 points titled Units")]
        [InlineData("Pivot", "{'op':'pivot','sheet':'Sales','range':'A1:C5','newSheet':'Pivot','layout':{'rows':['Product'],'values':[{'field':'Units'}]}}", "A4: Coffee\nB4: 16")]
        public void EachKindIsShownAndTakenBackByUndo(string sheet, string operation, string shown) {
            string name = _fx.Open("Sales");
            Assert.Equal("applied", _fx.Edit(_fx.Key(name), operation)["status"]);
            Assert.Contains(shown, _fx.Excel.Run("print " + name + "!" + sheet));
            // Activates the workbook so the ribbon's Undo is pressed with it active.
            _fx.Excel.Run("activate " + name);
            Assert.Equal("pressed Undo", _fx.Excel.Run("press Undo"));
            Assert.DoesNotContain(shown, _fx.Excel.Run("print " + name + "!" + sheet));
        }

        [Fact]
        public void PivotEditIsAppliedAndUndoSaysItStays() {
            string name = _fx.Open("Sales");
            string key = _fx.Key(name);
            // Builds a pivot first so pivot_edit has a table to change. Changing it needs
            // confirmation, and once applied its layout is listed in noUndo.
            _fx.Edit(key, "{'op':'pivot','sheet':'Sales','range':'A1:C5','newSheet':'Pivot','layout':{'rows':['Product'],'values':[{'field':'Units'}]}}");
            const string edit = "{'op':'pivot_edit','sheet':'Pivot','pivot':'Pivot','layout':{'columns':['Month']}}";
            Assert.Equal("needs_confirmation", _fx.Edit(key, edit)["status"]);
            var result = _fx.Edit(key, edit, true);
            Assert.Equal(new object[] { "the layout of pivot table Pivot on Pivot" }, result["noUndo"]);
            Assert.Contains("B3: Feb / sum Units", _fx.Excel.Run("print " + name + "!Pivot"));
            // Undo shows an OK-only dialog, and afterwards Month is still a column field.
            var pressed = _fx.Excel.Post("press Undo", null);
            Assert.True(ExcelFixture.Until(() => _fx.Excel.Run("dialog") == "dialog \"Rensaren\" [OK]"));
            _fx.Excel.Run("answer ok");
            Assert.Equal("pressed Undo", _fx.Excel.Result(pressed));
            Assert.Contains("Month ColumnField", _fx.Excel.Run("print " + name + "!Pivot"));
        }

        [Theory]
        [InlineData("{'op':'filter','sheet':'Sales','range':'A1:C5','column':'B','criteria':'Tea'}", "the filter already on Sales!A1:C5")]
        [InlineData("{'op':'dropdown','sheet':'Sales','range':'B2:B3','source':'Tea'}", "the input rules already on Sales!B2:B3")]
        public void ReplacingAFilterOrDropdownIsReportedAsNoUndo(string operation, string kept) {
            string key = _fx.Key(_fx.Open("Sales"));
            Assert.Equal("applied", _fx.Edit(key, operation)["status"]);
            Assert.Equal(new object[] { kept }, _fx.Edit(key, operation)["noUndo"]);
            Assert.Equal(new object[] { kept }, _fx.Edit(key, operation, true)["noUndo"]);
        }

        [Fact]
        public void PivotFromAMissingSheetIsRefusedWithNothingChanged() {
            string name = _fx.Open("Sales");
            var result = _fx.Edit(_fx.Key(name), "{'op':'pivot','sheet':'Nope','range':'A1:C5','newSheet':'Pivot','layout':{'rows':['Product']}}");
            Assert.Equal("no_such_sheet", ExcelFixture.Get(result, "failed")["code"]);
            // The refusal leaves no Pivot sheet: the workbook's entry in the books list still ends
            // at Sales.
            Assert.Contains(name + ": Sales\n", _fx.Excel.Run("books") + "\n");
        }

        [Fact]
        public void SortIsNarrowedToTheUsedRows() {
            var result = RuleTests.Run(RuleTests.Sample("Sales"), "{'op':'sort','sheet':'Sales','range':'A:B','keys':[{'column':'A'}]}");
            // The whole-column range A:B is cut to the rows in use, A1:B5, in the changed report.
            Assert.Equal("A1:B5", ((IDictionary<string, object>)((IList<object>)result["changed"])[0])["range"]);
        }

        [Fact]
        public void SortTakesKeysInOrderAndFilterCountsColumnsFromTheRange() {
            Book book = RuleTests.Sample("Sales");
            var sheet = ExcelSheet.Named(book, "Sales");
            // SortKey.Column counts sheet columns, 1 for A and 3 for C. The rows sort by A, then
            // by C descending, giving C2:C5 = 12, 9, 10, 7.
            sheet.Sort(CellRange.Parse("A2:C5"), new[] { new SortKey { Column = 1 }, new SortKey { Column = 3, Descending = true } }, false);
            Assert.Equal(new object[] { 12d, 9d, 10d, 7d }, sheet.Values(CellRange.Parse("C2:C5")).Cast<object>());
            sheet.Filter(CellRange.Parse("B1:C5"), 3, ">9", null);
            // Column C is the range's second: the rows whose C is not above 9 are hidden.
            Assert.Equal(new[] { false, true, false, true }, new[] { 2, 3, 4, 5 }.Select(book.Sheets_[0].RowHidden));
            // The filter is found through A1, a cell outside B1:C5.
            Assert.True(sheet.HasFilter(CellRange.Parse("A1")));
            sheet.Dropdown(CellRange.Parse("D3:D4"), "a,b");
            // E3 lies outside D3:D4 and reports no validation; D4:E9 overlaps D4 and does.
            Assert.Equal(new[] { false, true }, new[] { "E3", "D4:E9" }.Select(range => sheet.HasValidation(CellRange.Parse(range))));
        }
    }
}
