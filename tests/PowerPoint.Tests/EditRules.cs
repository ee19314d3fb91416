/*
 * Exercises the edit rules without PowerPoint. A fake editor and a recording undo boundary let
 * EditRunner be driven from inline JSON plans, and the tests then inspect its receipt. A logging
 * chart-steps fake throws at chosen steps, which shows the order in which ChartBuilder cleans up
 * after a failure. The remaining tests pin ChartRequest's validation and source-range naming, and
 * EditChecks' checks on picture paths, table rows, quote counts and sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rensaren.Driver.Core;
using Rensaren.PowerPointDriver.Core;
using Xunit;

namespace Rensaren.PowerPoint.Tests {
    /// <summary>The rules the edits rest on, apart from PowerPoint.</summary>
    public sealed class EditRules {
        /// <summary>
        /// Fake editor that throws for delete_shape and returns an empty result for any other
        /// operation. Putting delete_shape mid-plan shows what the runner does after an operation
        /// has failed.
        /// </summary>
        private sealed class Editor : IDeckEditor {
            public IDictionary<string, object> Apply(EditOperation operation) {
                if (operation.Op == "delete_shape") throw new InvalidOperationException("PowerPoint failed");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Records the label the runner opens its batch with. A Label that is still null after a
        /// run means BeginBatch was never called. OneUndoConfirmed becomes true once a non-null
        /// label has been given.
        /// </summary>
        private sealed class Undo : IUndoBoundary {
            public string Label;
            public void BeginBatch(string label) { Label = label; }
            public bool OneUndoConfirmed { get { return Label != null; } }
        }

        /// <summary>
        /// Single quotes become double quotes so plans can be written inline. delete_slide is the
        /// only forbidden operation. The two lambdas give the runner a fixed elapsed time and a
        /// fixed open-dialog title, where null means no dialog is open.
        /// </summary>
        private static IDictionary<string, object> Run(string plan, Undo undo, double seconds = 0, string dialog = null) {
            return EditRunner.Run((IDictionary<string, object>)Json.Parse(plan.Replace('\'', '"')), new Editor(), undo,
                new List<string> { "delete_slide" }, () => TimeSpan.FromSeconds(seconds), () => dialog);
        }

        private static IDictionary<string, object> Failed(IDictionary<string, object> receipt) {
            return (IDictionary<string, object>)receipt["failed"];
        }

        [Theory]
        [InlineData("delete_shape", "editor_failed", "PowerPoint failed")]
        public void EditRunnerStopsAtTheFirstFailureAndKeepsWhatWasApplied(string op, string code, string message) {
            var undo = new Undo();
            // The middle operation fails at index 1, so the third add_slide must never reach the
            // editor.
            var receipt = Run("{'undoLabel':'Правка','operations':[{'op':'add_slide'},{'op':'" + op + "'},{'op':'add_slide'}]}", undo);
            Assert.Equal("Правка", undo.Label);
            Assert.Equal("stopped", receipt["status"]);
            Assert.Equal(new object[] { "add_slide" }, ((IList<object>)receipt["applied"]).Select(a => ((IDictionary<string, object>)a)["op"]));
            // Compares the values in their stored order: index, code, message. The index is 1d
            // because the receipt holds JSON-style doubles.
            Assert.Equal(new object[] { 1d, code, message }, Failed(receipt).Values);
            // The receipt still confirms one undo step even though the run stopped, because the
            // batch was opened before the failure.
            Assert.Equal(true, receipt["oneUndoConfirmed"]);
        }

        [Theory]
        [InlineData("delete_slide", "forbidden_by_product")]
        [InlineData("frob", "invalid_operation")]
        public void EditRunnerRefusesForbiddenAndUnknownOperationsBeforeUndoOpens(string op, string code) {
            var undo = new Undo();
            // The leading add_slide is valid, yet nothing is applied and no undo label is set. The
            // whole plan is checked before any operation runs.
            var receipt = Run("{'operations':[{'op':'add_slide'},{'op':'" + op + "'}]}", undo);
            Assert.Null(undo.Label);
            Assert.Equal(code, receipt["status"]);
            Assert.Empty((IList<object>)receipt["applied"]);
        }

        /// <summary>
        /// The first two cases use elapsed seconds and pair with the ordinary-operation test below.
        /// add_slide is refused at 51 s. add_chart is already refused at 21 s, where add_slide is
        /// still allowed. The third case has an open dialog at 0 s.
        /// </summary>
        [Theory]
        [InlineData("add_slide", 51, null, "timed_out")]
        [InlineData("add_chart", 21, null, "timed_out")]
        [InlineData("add_slide", 0, "Сохранить?", "editor_modal")]
        public void EditRunnerStopsForTheClockOrADialog(string op, double seconds, string dialog, string code) {
            var receipt = Run("{'operations':[{'op':'" + op + "'}]}", new Undo(), seconds, dialog);
            Assert.Equal(code, receipt["status"]);
            // The stop is reported against the first operation, index 0, so nothing ran.
            Assert.Equal(0d, Failed(receipt)["index"]);
        }

        [Fact]
        public void EditRunnerLetsAnOrdinaryOperationStartWhereAChartMayNot() {
            Assert.Equal("applied", Run("{'operations':[{'op':'add_slide'}]}", new Undo(), 21)["status"]);
        }

        /// <summary>
        /// Logs each step before it may throw. FailAt is a comma-separated list of step names. An
        /// empty FailAt splits into one empty string, which matches no step. OpenBook returns
        /// "Sheet1" as the sheet name.
        /// </summary>
        private sealed class Steps : IChartSteps {
            public readonly List<string> Log = new List<string>();
            public string FailAt = "";
            private void Step(string name) {
                Log.Add(name);
                if (FailAt.Split(',').Contains(name)) throw new InvalidOperationException(name + " failed");
            }
            public void Create(int chartType) { Step("Create"); }
            public string OpenBook() { Step("OpenBook"); return "Sheet1"; }
            public void ClearSheet() { Step("ClearSheet"); }
            public void WriteCell(int row, int column, object value) { Step("WriteCell"); }
            public void SetSource(string source) { Step("SetSource"); }
            public void SetTitle(string title) { Step("SetTitle"); }
            public void CloseBook() { Step("CloseBook"); }
            public void RemoveChart() { Step("RemoveChart"); }
        }

        private static ChartRequest Chart(string fields) {
            // Wraps the fields in an add_chart operation, so every case reaches ChartRequest.Parse
            // exactly as the runner would build it.
            return ChartRequest.Parse(new EditOperation((IDictionary<string, object>)Json.Parse(("{'op':'add_chart'," + fields + "}").Replace('\'', '"'))));
        }

        [Theory]
        [InlineData("WriteCell", "WriteCell failed", "WriteCell,CloseBook,RemoveChart")]
        [InlineData("SetSource,RemoveChart", "The chart failed and a half-made chart stayed on the slide: RemoveChart failed", "SetSource,CloseBook,RemoveChart")]
        [InlineData("CloseBook", "The chart was made but its data workbook did not close: CloseBook failed", "SetTitle,CloseBook")]
        public void ChartBuilderClosesTheBookAndTakesAFailedChartAway(string failAt, string message, string lastSteps) {
            var steps = new Steps { FailAt = failAt };
            var error = Assert.ThrowsAny<Exception>(() => ChartBuilder.Build(
                Chart("'chartType':'pie','title':'T','categories':['a'],'series':[{'name':'S','values':[1]}]"), steps, () => false));
            Assert.Equal(message, error.Message);
            Assert.EndsWith(lastSteps, string.Join(",", steps.Log));
        }

        [Fact]
        public void ChartBuilderStopsWhenTheClockRunsOut() {
            var steps = new Steps();
            // With the clock reported as run out, the log shows that Build stops right after
            // Create and never calls OpenBook. It still closes the book and removes the chart,
            // then refuses with timed_out.
            var refused = Assert.Throws<EditRefused>(() => ChartBuilder.Build(
                Chart("'chartType':'pie','categories':['a'],'series':[{'name':'S','values':[1]}]"), steps, () => true));
            Assert.Equal("timed_out", refused.Code);
            Assert.Equal("Create,CloseBook,RemoveChart", string.Join(",", steps.Log));
        }

        [Theory]
        [InlineData("'chartType':'radar','categories':['a'],'series':[{'name':'S','values':[1]}]", "Unknown chartType radar")]
        [InlineData("'chartType':'line','categories':['a','b'],'series':[{'name':'S','values':[1]}]", "Each series needs one value per category")]
        [InlineData("'chartType':'line','categories':['a'],'series':[{'name':'S','values':['1']}]", "Series values must be numbers")]
        [InlineData("'chartType':'scatter','categories':['x'],'series':[{'name':'S','values':[1]}]", "A scatter chart's categories must be numbers")]
        [InlineData("'chartType':'line','categories':['a'],'series':[1]", "Each series must have a name and values")]
        public void ChartRequestRefusesDataThatIsNotAChart(string fields, string message) {
            Assert.Equal(message, Assert.Throws<EditRefused>(() => Chart(fields)).Message);
        }

        [Fact]
        public void ChartRequestNamesItsSourceRange() {
            // Two scatter series give three columns, A to C (categories plus two series), and
            // three rows (a header plus two categories). The sheet name is quoted and its
            // apostrophe doubled. Category '1' passes for scatter where 'x' is refused. ColumnName
            // is one-based: Z is 26, AA is 27, AB is 28.
            Assert.Equal("='Bob''s'!$A$1:$C$3", Chart("'chartType':'scatter','categories':['1',2],'series':[{'name':'S','values':[1,2]},{'name':'T','values':[3,4]}]").SourceRange("Bob's"));
            Assert.Equal("AB", ChartRequest.ColumnName(28));
        }

        /// <summary>
        /// Taken: a rooted .PNG path, with the extension matched regardless of case. Refused: a
        /// path through "..", a relative path, and a name that only contains .png before another
        /// extension.
        /// </summary>
        [Theory]
        [InlineData(@"C:\pictures\a.PNG", true)]
        [InlineData(@"C:\pictures\..\a.png", false)]
        [InlineData(@"pictures\a.png", false)]
        [InlineData(@"C:\a.png.exe", false)]
        public void EditChecksTakesOnlyAPictureFileByItsFullPath(string path, bool taken) {
            var refused = Record.Exception(() => EditChecks.PicturePath(path));
            Assert.Equal(taken, refused == null);
        }

        [Theory]
        [InlineData("[['a','b'],['c']]", "All table rows must have the same number of cells")]
        [InlineData("[[]]", "Each table row must be a non-empty list")]
        public void EditChecksTakesOnlyARectangleOfCells(string rows, string message) {
            var refused = Assert.Throws<EditRefused>(() => EditChecks.Rows((IList<object>)Json.Parse(rows.Replace('\'', '"'))));
            Assert.Equal(message, refused.Message);
        }

        [Fact]
        public void EditChecksCountsQuotesWithoutOverlap() {
            // "aaaa" holds "aa" twice, not three times, because the search resumes after each
            // match. A zero second argument to Size is refused.
            Assert.Equal(2, EditChecks.Occurrences("aaaa", "aa"));
            Assert.Throws<EditRefused>(() => EditChecks.Size(10, 0));
        }
    }
}
