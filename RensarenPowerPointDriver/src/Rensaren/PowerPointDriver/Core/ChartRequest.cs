using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rensaren.Driver.Core;

namespace Rensaren.PowerPointDriver.Core {
    /// <summary>
    /// A chart asked for in the edit list: its kind, and the numbers it is drawn from. The data is
    /// written into the workbook behind the chart.
    /// </summary>
    public sealed class ChartRequest {
        /// <summary>
        /// These caps bound the number of cell writes, which are slow calls into the chart's
        /// workbook.
        /// </summary>
        public const int MaxCategories = 200;
        public const int MaxSeries = 20;
        private const string Scatter = "scatter";

        // The asked-for name and its Excel chart constant: the names a chart is made with are the ones
        // a read chart is reported by, so the two cannot drift.
        private static readonly Dictionary<string, int> Types = new Dictionary<string, int> {
            { "column", 51 }, { "column_stacked", 52 },
            { "bar", 57 }, { "bar_stacked", 58 },
            { "line", 4 }, { "line_markers", 65 },
            { "pie", 5 }, { "doughnut", -4120 },
            { "area", 1 },
            { "scatter", -4169 },
        };

        /// <summary>The names a chart's kind is asked for with.</summary>
        public static IEnumerable<string> TypeNames { get { return Types.Keys; } }

        /// <summary>The name a chart kind is reported by, or "other" for a kind not in the list.</summary>
        public static string TypeName(int chartType) {
            // Every name maps to its own constant, so the first match is the only match.
            foreach (KeyValuePair<string, int> entry in Types)
                if (entry.Value == chartType) return entry.Key;
            return "other";
        }

        public int ChartType { get; private set; }
        public string Title { get; private set; }
        public IList<object> Categories { get; private set; }
        public IList<string> SeriesNames { get; private set; }
        public IList<IList<double>> Values { get; private set; }

        public static ChartRequest Parse(EditOperation operation) {
            int chartType;
            string asked = operation.Text("chartType");
            if (!Types.TryGetValue(asked, out chartType))
                throw new EditRefused(EditCodes.Invalid, "Unknown chartType " + asked);
            List<object> categories = new List<object>();
            foreach (object category in operation.List("categories"))
                categories.Add(Category(category, asked == Scatter));
            if (categories.Count > MaxCategories)
                throw new EditRefused(EditCodes.Invalid, "A chart holds at most " + MaxCategories + " categories");
            List<string> names = new List<string>();
            List<IList<double>> columns = new List<IList<double>>();
            IList<object> series = operation.List("series");
            // The series count is checked before any series is read, so an oversized list is
            // refused early.
            if (series.Count > MaxSeries)
                throw new EditRefused(EditCodes.Invalid, "A chart holds at most " + MaxSeries + " series");
            foreach (object entry in series) {
                IDictionary<string, object> one = entry as IDictionary<string, object>;
                if (one == null)
                    throw new EditRefused(EditCodes.Invalid, "Each series must have a name and values");
                EditOperation block = new EditOperation(one);
                names.Add(block.Text("name"));
                List<double> values = new List<double>();
                foreach (object value in block.List("values")) {
                    if (!(value is double))
                        throw new EditRefused(EditCodes.Invalid, "Series values must be numbers");
                    values.Add((double)value);
                }
                // Every series must have exactly one value per category, so the data forms a full
                // rectangle.
                if (values.Count != categories.Count)
                    throw new EditRefused(EditCodes.Invalid, "Each series needs one value per category");
                columns.Add(values);
            }
            return new ChartRequest {
                ChartType = chartType,
                Title = operation.OptionalText("title"),
                Categories = categories,
                SeriesNames = names,
                Values = columns,
            };
        }

        private static object Category(object category, bool numeric) {
            // A category that is not a string is written as JSON, so the number 3 becomes "3".
            string text = category as string ?? Json.Write(category);
            if (!numeric) return text;
            double number;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            throw new EditRefused(EditCodes.Invalid, "A scatter chart's categories must be numbers");
        }

        /// <summary>
        /// The range a chart reads its numbers from in its own workbook: category labels down the first
        /// column and one column per series under its name in the first row. For a scatter chart the
        /// first column holds the X values.
        /// </summary>
        public string SourceRange(string sheet) {
            // A quote inside the sheet name is doubled, as Excel formulas require in a quoted
            // name.
            string quoted = "'" + sheet.Replace("'", "''") + "'";
            // With 3 series and 12 categories this gives ='Sheet'!$A$1:$D$13: a header row and a
            // label column.
            return string.Format(CultureInfo.InvariantCulture, "={0}!$A$1:${1}${2}",
                quoted, ColumnName(SeriesNames.Count + 1), Categories.Count + 1);
        }

        /// <summary>The letter a one-based column is written under.</summary>
        public static string ColumnName(int column) {
            StringBuilder name = new StringBuilder();
            // The count is bijective base 26, with no zero digit: 1 is A, 26 is Z, 27 is AA, 28 is
            // AB.
            for (int left = column; left > 0; left = (left - 1) / 26)
                name.Insert(0, (char)('A' + (left - 1) % 26));
            return name.ToString();
        }
    }

    /// <summary>
    /// One step of making a chart and writing its numbers: starting one on a slide, the workbook behind
    /// it, its cells, the cells it draws from, its title, removing it again. The ordering, the guarded
    /// close and the removal are kept by ChartBuilder.
    /// </summary>
    public interface IChartSteps {
        void Create(int chartType);
        string OpenBook();
        void ClearSheet();
        void WriteCell(int row, int column, object value);
        void SetSource(string source);
        void SetTitle(string title);
        void CloseBook();
        void RemoveChart();
    }

    /// <summary>
    /// Makes a chart from a plan: the chart first, its data workbook after. An embedded chart opens an
    /// Excel instance of its own, which must close or one is left running in the background. And a chart
    /// that failed half made is removed, so the slide never keeps it.
    /// </summary>
    public static class ChartBuilder {
        public static void Build(ChartRequest request, IChartSteps steps, Func<bool> outOfTime) {
            // Started means a chart exists that must be closed or removed; done means every step
            // succeeded.
            bool started = false;
            bool done = false;
            try {
                steps.Create(request.ChartType);
                started = true;
                // The time is checked between steps, so a slow workbook stops the build before
                // more cells are written.
                Check(outOfTime);
                string sheet = steps.OpenBook();
                Check(outOfTime);
                steps.ClearSheet();
                // Data rows start at 2 because row 1 holds the series names.
                for (int row = 0; row < request.Categories.Count; row++)
                    steps.WriteCell(row + 2, 1, request.Categories[row]);
                for (int series = 0; series < request.SeriesNames.Count; series++) {
                    Check(outOfTime);
                    // A series' column is its index plus 2, since column 1 holds the category
                    // labels.
                    steps.WriteCell(1, series + 2, request.SeriesNames[series]);
                    for (int category = 0; category < request.Categories.Count; category++)
                        steps.WriteCell(category + 2, series + 2, request.Values[series][category]);
                }
                steps.SetSource(request.SourceRange(sheet));
                if (request.Title != null) steps.SetTitle(request.Title);
                done = true;
            } finally {
                Exception closeFailure = null;
                if (started) {
                    try {
                        // The workbook is closed on both success and failure, so no Excel instance
                        // is left running.
                        steps.CloseBook();
                    } catch (Exception failure) {
                        closeFailure = failure;
                    }
                }
                // A close failure is reported only when the chart was made; on failure the
                // original error is kept.
                if (done && closeFailure != null)
                    throw new EditRefused(EditCodes.ChartFailed,
                        "The chart was made but its data workbook did not close: " + closeFailure.Message);
                // A half-made chart is removed; if the removal also fails, that refusal replaces
                // the original error.
                if (started && !done) {
                    try {
                        steps.RemoveChart();
                    } catch (Exception removeFailure) {
                        throw new EditRefused(EditCodes.ChartFailed,
                            "The chart failed and a half-made chart stayed on the slide: " + removeFailure.Message);
                    }
                }
            }
        }

        private static void Check(Func<bool> outOfTime) {
            if (outOfTime()) throw new EditRefused(EditCodes.TimedOut, "The chart's data workbook took too long");
        }
    }
}
