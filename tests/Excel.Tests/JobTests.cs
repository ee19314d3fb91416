/*
 * Runs each job of the Excel add-in end to end. The tests drive the fixture's Excel shell with
 * text commands through Run and Post, send hub requests through Request and Edit, and check both
 * the messages the hub received and the shell's printouts. Every test shares one ExcelFixture
 * through the xUnit collection, so tests run one at a time against the same hub connection and the
 * open Budget1.txt. Tests that edit open their own workbook with Open. Tests that swap the hub or
 * change Excel's mode restore it before ending, so later tests start connected and idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rensaren.Driver;
using Rensaren.Hub;
using Xunit;

namespace Rensaren.ExcelDriver.Tests {
    /// <summary>One test a job of the Excel add-in, through the add-in as Excel's stand-in loads it.</summary>
    [Collection("Excel")]
    public sealed class JobTests {
        /// <summary>
        /// Shared by every test in the Excel collection, so open workbooks and a swapped hub carry
        /// over into later tests.
        /// </summary>
        private readonly ExcelFixture _fx;

        public JobTests(ExcelFixture fx) {
            _fx = fx;
        }

        /// <summary>
        /// Reads the error code from the failed entry of an edit result.
        /// </summary>
        private static object Failure(IDictionary<string, object> result) {
            return ExcelFixture.Get(result, "failed")["code"];
        }

        [Fact]
        public void LoadsWithItsRibbon() {
            // The ribbon command prints each control as its name, quoted label, state and tooltip.
            // While connected, Connect must be disabled and Disconnect enabled, and the automation
            // object must report the same state.
            string ribbon = _fx.Excel.Run("ribbon");
            Assert.Contains("Status \"Rensaren: подключено\" - Подключено", ribbon);
            Assert.Contains("Connect \"Подключиться\" disabled", ribbon);
            Assert.Contains("Disconnect \"Отключиться\" enabled", ribbon);
            Assert.Contains("Undo \"Отменить правку\"", ribbon);
            Assert.Contains("ShowEdit \"Показать правку\"", ribbon);
            Assert.Equal("Connected", ((IDriverAutomation)_fx.Excel.Shell.AddInObject).State);
        }

        [Fact]
        public void ConnectsWithTheWorkbooks() {
            // The hello message is what the add-in sent on connecting; its params carry the driver
            // identity and the open workbooks with their metrics.
            var hello = ExcelFixture.Get(_fx.Hub.Received.First(message => ExcelFixture.Method(message) == "hello"), "params");
            Assert.Equal("excel-com", ExcelFixture.Get(hello, "identity")["type"]);
            // Capabilities are compared as an ordered array, so their order is part of the check.
            Assert.Equal(new object[] { "workbook.read", "workbook.edit" }, ExcelFixture.Get(hello, "identity")["capabilities"]);
            var budget = ((object[])hello["documents"]).Cast<IDictionary<string, object>>().First(one => (string)one["title"] == "Budget1.txt");
            Assert.Equal(3, ExcelFixture.Get(budget, "metrics")["sheets"]);
            Assert.EndsWith("Budget1.txt", (string)budget["path"]);
        }

        [Fact]
        public void TellsTheHubOfWorkbooksOpenedActivatedAndClosed() {
            // Key looks up the key the hub knows a workbook by. Activating Budget1.txt after
            // opening Sales must report an activation under Budget1's key, not the new workbook's.
            string name = _fx.Open("Sales");
            string key = _fx.Key(name), budget = _fx.Key("Budget1.txt");
            _fx.Excel.Run("activate Budget1.txt");
            Assert.True(_fx.Hub.WaitFor(message => ExcelFixture.Method(message) == "hub.document_activated"
                && (string)ExcelFixture.Get(message, "params")["key"] == budget, TimeSpan.FromSeconds(20)));
            _fx.Excel.Run("close " + name);
            Assert.True(_fx.Hub.WaitFor(message => ExcelFixture.Method(message) == "hub.document_closed"
                && (string)ExcelFixture.Get(message, "params")["key"] == key, TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public void ReadsTheWorkbook() {
            // A full read returns the sheets in workbook order, each with its used range, the
            // addresses of its error cells and one entry per filled cell, whose address is under
            // a.
            string key = _fx.Key(_fx.Open("Budget"));
            var read = _fx.Request("workbook.read", "{'key':'" + key + "'}");
            var sheets = ((object[])read["sheets"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(new[] { "Data", "Notes", "Locked" }, sheets.Select(sheet => sheet["name"]));
            Assert.Equal("A1:C6", sheets[0]["usedRange"]);
            Assert.Equal(new object[] { "B6" }, sheets[0]["errors"]);
            // B5 is a formula cell: its value comes back as the decimal 1950.5 alongside the
            // formula and the displayed text 1950.50. A1 has no text or formula key.
            var cells = ((object[])sheets[0]["cells"]).Cast<IDictionary<string, object>>().ToDictionary(cell => (string)cell["a"]);
            Assert.Equal(1950.5m, cells["B5"]["value"]);
            Assert.Equal("=SUM(B2:B4)", cells["B5"]["formula"]);
            Assert.Equal("1950.50", cells["B5"]["text"]);
            Assert.False(cells["A1"].ContainsKey("text") || cells["A1"].ContainsKey("formula"));
            // Within the budget whole rows are read: 4 cells hold one row of three.
            var cut = _fx.Request("workbook.read", "{'key':'" + key + "','maxCells':4}");
            var first = (IDictionary<string, object>)((object[])cut["sheets"])[0];
            Assert.Equal(true, cut["truncated"]);
            Assert.Equal(3, ((object[])first["cells"]).Length);
        }

        [Fact]
        public void AppliesAnEditOverEmptyCellsAtOnce() {
            string name = _fx.Open("Sales");
            // Every target is empty, so the batch applies without asking. The single start cell E1
            // with two rows of values grows to E1:E2, which is why E2 holds 5.
            var result = _fx.Edit(_fx.Key(name), "{'op':'write','sheet':'Sales','range':'E1','values':[['Note'],[5]]},"
                + "{'op':'clear','sheet':'Sales','range':'F1:F3'},"
                + "{'op':'format','sheet':'Sales','range':'A1:B1','format':{'bold':true,'fillColor':'#FF0000'}},"
                + "{'op':'add_sheet','newSheet':'Summary'}");
            Assert.Equal("applied", result["status"]);
            string sales = _fx.Excel.Run("print " + name + "!Sales");
            Assert.Contains("E1: Note", sales);
            Assert.Contains("E2: 5", sales);
            // The fill colour #FF0000 is stored with red in the low byte, as Excel keeps colours:
            // 255 + 0*256 + 0*65536 = 255.
            Assert.Contains("A1: Month  {Bold=TRUE, FillColor=255, FillPattern=1}", sales);
            Assert.Contains(name + ": Sales, Summary", _fx.Excel.Run("books"));
        }

        [Fact]
        public void AsksBeforeOverwritingAndAppliesWhenConfirmed() {
            string name = _fx.Open("Sales");
            string key = _fx.Key(name);
            const string write = "{'op':'write','sheet':'Sales','range':'C2','values':[[99]]}";
            // C2 holds 10, so writing 99 there needs confirmation. The reply lists each cell as
            // address, old value and new value, and the sheet stays untouched until the same batch
            // is sent again confirmed.
            var asked = _fx.Edit(key, write);
            Assert.Equal("needs_confirmation", asked["status"]);
            var cell = (IDictionary<string, object>)((object[])asked["cells"])[0];
            Assert.Equal(new object[] { "C2", 10, 99 }, new[] { cell["a"], cell["was"], cell["now"] });
            Assert.Contains("C2: 10", _fx.Excel.Run("print " + name + "!Sales"));
            Assert.Equal("applied", _fx.Edit(key, write, true)["status"]);
            // Once confirmed, D2's formula =C2*2 recalculates from 99 to 198.
            Assert.Contains("D2: 198  formula =C2*2", _fx.Excel.Run("print " + name + "!Sales"));
        }

        [Theory]
        [InlineData("{'op':'write','sheet':'Nope','range':'A1','values':[[1]]}", "no_such_sheet")]
        [InlineData("{'op':'write','sheet':'Locked','range':'B1','values':[[1]]}", "sheet_protected")]
        [InlineData("{'op':'write','sheet':'Data','range':'A0','values':[[1]]}", "invalid_operation")]
        public void RefusesABatchWithNothingChanged(string operation, string code) {
            string name = _fx.Open("Budget");
            // Each case puts a valid write into H1 before the bad operation, so a missing H1
            // afterwards shows that the whole batch was rolled back.
            var result = _fx.Edit(_fx.Key(name), "{'op':'write','sheet':'Data','range':'H1','values':[['x']]}," + operation);
            Assert.Equal("rolled_back", result["status"]);
            Assert.Equal(code, Failure(result));
            Assert.DoesNotContain("H1:", _fx.Excel.Run("print " + name + "!Data"));
        }

        [Fact]
        public void RefusesAForbiddenKind() {
            var hub = _fx.Hub;
            try {
                // Swaps in a hub connection that forbids the clear kind. The failed index 1 is
                // zero-based and points at the clear.
                _fx.Hub = _fx.Connect(new[] { "clear" });
                var result = _fx.Edit(_fx.Key("Budget1.txt"), "{'op':'write','sheet':'Data','range':'H1','values':[['x']]},"
                    + "{'op':'clear','sheet':'Data','range':'A1'}");
                Assert.Equal("forbidden_by_product", Failure(result));
                Assert.Equal(1, ExcelFixture.Get(result, "failed")["index"]);
                Assert.DoesNotContain("H1:", _fx.Excel.Run("print Budget1.txt!Data"));
            } finally {
                _fx.Hub.Dispose();
                _fx.Hub = _fx.Connect(null);
                hub.Dispose();
            }
        }

        [Fact]
        public void RibbonUndoTakesTheLastBatchBack() {
            string name = _fx.Open("Sales");
            _fx.Edit(_fx.Key(name), "{'op':'write','sheet':'Sales','range':'E1','values':[['Note']]},"
                + "{'op':'format','sheet':'Sales','range':'A1','format':{'italic':true}},{'op':'add_sheet','newSheet':'Summary'}");
            // The Undo tooltip counts batches in history; one batch of three operations counts
            // once.
            Assert.Contains("Undo \"Отменить правку\" enabled - Отменить правку ассистента «Правка». Правок в истории: 1.", _fx.Excel.Run("ribbon"));
            Assert.Equal("pressed Undo", _fx.Excel.Run("press Undo"));
            string sales = _fx.Excel.Run("print " + name + "!Sales");
            Assert.DoesNotContain("E1:", sales);
            // The trailing newline checks that A1 ends after its text, so the italic format shown
            // in braces is gone. Appending a newline to the books list does the same for the
            // removed Summary sheet.
            Assert.Contains("A1: Month\n", sales);
            Assert.Contains(name + ": Sales\n", _fx.Excel.Run("books") + "\n");
            Assert.Contains("Undo \"Отменить правку\" disabled", _fx.Excel.Run("ribbon"));
        }

        [Fact]
        public void RibbonUndoAsksFirstWhenTheCellsChangedSince() {
            string name = _fx.Open("Sales");
            _fx.Edit(_fx.Key(name), "{'op':'write','sheet':'Sales','range':'E1','values':[['Note']]}");
            // Typing into E1 after the batch gives Undo a conflict, so it must ask before
            // overwriting the typed text.
            _fx.Excel.Run("type Sales!E1 mine");
            foreach (string answer in new[] { "no", "yes" }) {
                // Post sends the press without waiting because the dialog blocks it, and Result
                // collects the finished press. Answering no first must keep the typed text and
                // leave the batch in history, so the second press asks again and yes takes E1
                // back.
                var pressed = _fx.Excel.Post("press Undo", null);
                Assert.True(ExcelFixture.Until(() => _fx.Excel.Run("dialog") == "dialog \"Rensaren\" [Yes] [No]"));
                Assert.Equal("answered " + answer, _fx.Excel.Run("answer " + answer));
                Assert.Equal("pressed Undo", _fx.Excel.Result(pressed));
                Assert.Equal(answer == "no", _fx.Excel.Run("print " + name + "!Sales").Contains("E1: mine"));
            }
        }

        [Fact]
        public void ShowEditSelectsTheLastBatchsCells() {
            string name = _fx.Open("Sales");
            _fx.Edit(_fx.Key(name), "{'op':'write','sheet':'Sales','range':'E1:E2','values':[['a'],['b']]},"
                + "{'op':'format','sheet':'Sales','range':'A1:B1','format':{'bold':true}},{'op':'add_sheet','newSheet':'Other'}");
            Assert.StartsWith(name + "!Other (active)", _fx.Excel.Run("print"));
            // ShowEdit returns to the batch's sheet and selects its written and formatted ranges
            // in operation order, even though adding Other left that sheet active.
            _fx.Excel.Run("press ShowEdit");
            Assert.StartsWith(name + "!Sales (active) used A1:E5 selected E1:E2,A1:B1", _fx.Excel.Run("print"));
        }
        [Fact]
        public void RefusesARequestWhileExcelIsBusy() {
            string key = _fx.Key("Budget1.txt");
            // In cell-edit mode the add-in must answer with the JSON-RPC server error -32000
            // instead of reading. The finally leaves the shared Excel usable by later tests.
            _fx.Excel.Run("editing on");
            try {
                var error = _fx.Request("workbook.read", "{'key':'" + key + "'}");
                Assert.Equal(-32000, error["code"]);
                Assert.StartsWith("Excel is busy", (string)error["message"]);
            } finally {
                _fx.Excel.Run("editing off");
            }
        }

        [Fact]
        public void AWorkbookArrivingDropsARefusal() {
            var hub = _fx.Hub;
            // Disconnects, then writes the endpoint of a hub that refuses with the reason closed
            // into the config folder. After Connect, the status must show the refusal and that
            // reason.
            _fx.Excel.Run("press Disconnect");
            using (var refusing = new HubServer("excel-refuse-" + Guid.NewGuid().ToString("N").Substring(0, 8), "closed", null, null)) {
                refusing.WriteEndpoint(System.IO.Path.Combine(_fx.Folder, "config"));
                refusing.Start();
                _fx.Excel.Run("press Connect");
                Assert.True(ExcelFixture.Until(() => _fx.Excel.Run("ribbon").Contains("Status \"Rensaren: отказано\" - Rensaren не разрешил работу с книгами Excel: closed.")));
                // Opening a new workbook clears the refusal, and the status reads not connected
                // again.
                _fx.Excel.Run("new");
                Assert.Contains("Status \"Rensaren: не подключено\"", _fx.Excel.Run("ribbon"));
            }
            // Reconnects to a normal hub before disposing the one this test started with, leaving
            // the fixture connected.
            _fx.Hub = _fx.Connect(null);
            hub.Dispose();
        }
    }
}
