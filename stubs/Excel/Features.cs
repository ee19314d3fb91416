// Stand-in for Excel: what lies over a sheet's cells - sorting, the AutoFilter, conditional formats,
// charts and pivot tables - kept as plain records and shown by the stand-in's print command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Rensaren.ExcelStandIn {
    /// <summary>
    /// Keeps what lies over a sheet's cells as plain records on the Sheet. Sort moves Cell objects
    /// between keys of the sheet's Cells_ dictionary, and Filter decides which rows are hidden from
    /// their shown text. The FormatConditions, Shapes and PivotCaches classes add Condition,
    /// ChartShape and Pivot records to the sheet's lists, which print reads through ToString. A
    /// Pivot rewrites its cells in Render: first when it is created, again when a data field is
    /// added, and again whenever a field's Orientation is set, first removing the cells it wrote
    /// last time.
    /// </summary>
    internal static class Sorting {
        /// <summary>
        /// Orders the rows of a box by the keys (absolute columns), Excel's way: numbers, then
        /// text, then TRUE/FALSE, then errors, with blanks last either way round. Each row's cells
        /// move whole, looks included; a header row stays where it is.
        /// </summary>
        public static void Sort(Sheet sheet, Box box, IList<Tuple<int, bool>> keys, bool header) {
            if (sheet.Protected) throw Sheet.Refused("The sheet is protected");
            int first = header ? box.Top + 1 : box.Top;
            var rows = Enumerable.Range(first, Math.Max(0, box.Bottom - first + 1)).ToList();
            var ordered = rows.Select((row, index) => new { row, index }).ToList();
            ordered.Sort((a, b) => {
                foreach (var key in keys) {
                    int order = Compare(sheet.ValueAt(a.row, key.Item1), sheet.ValueAt(b.row, key.Item1), key.Item2);
                    if (order != 0) return order;
                }
                return a.index.CompareTo(b.index);
            });
            var moved = new Dictionary<long, Cell>();
            for (int i = 0; i < rows.Count; i++)
                for (int column = box.Left; column <= box.Right; column++) {
                    Cell cell = sheet.At(ordered[i].row, column, false);
                    if (cell != null) moved[Box.Key(rows[i], column)] = cell;
                }
            foreach (int row in rows)
                for (int column = box.Left; column <= box.Right; column++) sheet.Cells_.Remove(Box.Key(row, column));
            foreach (KeyValuePair<long, Cell> pair in moved) sheet.Cells_[pair.Key] = pair.Value;
        }

        private static int Compare(object a, object b, bool descending) {
            bool blankA = a == null || "".Equals(a), blankB = b == null || "".Equals(b);
            if (blankA || blankB) return blankA == blankB ? 0 : blankA ? 1 : -1;
            int rankA = Rank(a), rankB = Rank(b);
            int order = rankA != rankB ? rankA.CompareTo(rankB)
                : a is string ? string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase)
                : Comparer.Default.Compare(a, b);
            return descending ? -order : order;
        }

        private static int Rank(object value) {
            return value is double ? 0 : value is string ? 1 : value is bool ? 2 : 3;
        }
    }

    /// The sheet's AutoFilter: its range, the column filtered and what is shown.
    internal sealed class Filter {
        public readonly Box Range;
        public readonly int Column;
        public readonly object Criteria;

        public Filter(Box range, int column, object criteria) {
            Range = range;
            Column = column;
            Criteria = criteria;
        }

        /// <summary>Whether a row below the header is hidden: a value list shows its values, a condition such as "&gt;10" or "=x" what meets it.</summary>
        public bool Hides(Sheet sheet, int row) {
            if (row <= Range.Top || row > Range.Bottom) return false;
            string shown = sheet.Shown(row, Column);
            var values = Criteria as string[];
            if (values != null) return !values.Contains(shown, StringComparer.OrdinalIgnoreCase);
            string condition = Criteria as string ?? "";
            string op = new[] { ">=", "<=", "<>", ">", "<", "=" }.FirstOrDefault(condition.StartsWith) ?? "=";
            string wanted = condition.StartsWith(op) ? condition.Substring(op.Length) : condition;
            double a, b;
            int order = double.TryParse(shown, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out b)
                ? a.CompareTo(b) : string.Compare(shown, wanted, StringComparison.OrdinalIgnoreCase);
            switch (op) {
                case ">=": return order < 0;
                case "<=": return order > 0;
                case "<>": return order == 0;
                case ">": return order <= 0;
                case "<": return order >= 0;
                default: return order != 0;
            }
        }

        public override string ToString() {
            var values = Criteria as string[];
            return "filter " + Range + " column " + Box.Name(1, Column).TrimEnd('1') + " "
                + (values != null ? "values " + string.Join("|", values) : Criteria);
        }
    }

    internal sealed class ConditionList : Excel.FormatConditions {
        private readonly XRange _range;
        public ConditionList(XRange range) { _range = range; }

        public object Add(Excel.XlFormatConditionType Type, object Operator, object Formula1, object Formula2,
                          object String, object TextOperator, object DateOperator, object ScopeType) {
            string kind = Type == Excel.XlFormatConditionType.xlExpression ? "formula "
                : "cell value " + ((Excel.XlFormatConditionOperator)Operator).ToString().Substring(2).ToLowerInvariant() + " ";
            return Added(kind + Formula1 + (Formula2 is string ? " and " + Formula2 : ""));
        }

        public object AddColorScale(int ColorScaleType) { return Added(ColorScaleType + "-colour scale"); }

        public object AddDatabar() { return Added("data bar"); }

        private Condition Added(string rule) {
            var condition = new Condition(_range.Sheet, _range.ToString(), rule);
            _range.Sheet.Conditions.Add(condition);
            return condition;
        }
    }

    /// One conditional format, with the look it gives (Interior.Color, Font.Color, Bold, Italic).
    public sealed class Condition {
        private readonly Sheet _sheet;
        private readonly string _where, _rule;
        internal Condition(Sheet sheet, string where, string rule) { _sheet = sheet; _where = where; _rule = rule; }
        public ConditionLook Interior { get; } = new ConditionLook();
        public ConditionLook Font { get; } = new ConditionLook();
        public void Delete() { _sheet.Conditions.Remove(this); }

        public override string ToString() {
            return "conditional format " + _where + ": " + _rule + Interior.Describe(" fill") + Font.Describe(" font");
        }
    }

    public sealed class ConditionLook {
        public object Color { get; set; }
        public object Bold { get; set; }
        public object Italic { get; set; }

        internal string Describe(string part) {
            return (Color != null ? part + " colour " + Color : "") + (true.Equals(Bold) ? part + " bold" : "")
                + (true.Equals(Italic) ? part + " italic" : "");
        }
    }

    internal sealed class ShapeList : Excel.Shapes {
        private readonly Sheet _sheet;
        public ShapeList(Sheet sheet) { _sheet = sheet; }

        /// <summary>
        /// Only Left and Top are kept; Style, Width, Height and NewLayout are ignored. Excel's
        /// AddChart2 applies the style and sizes the chart from Width and Height.
        /// </summary>
        public Excel.Shape AddChart2(int Style, Excel.XlChartType XlChartType, object Left, object Top, object Width,
                                     object Height, object NewLayout) {
            var shape = new ChartShape(_sheet, XlChartType, Convert.ToDouble(Left), Convert.ToDouble(Top));
            _sheet.Charts.Add(shape);
            return shape;
        }
    }

    internal sealed class ChartShape : Excel.Shape, Excel.Chart, Excel.ChartTitle {
        private readonly Sheet _sheet;
        private readonly Excel.XlChartType _type;
        private readonly double _left, _top;
        private string _source;
        private bool _hasTitle;

        public ChartShape(Sheet sheet, Excel.XlChartType type, double left, double top) {
            _sheet = sheet;
            _type = type;
            _left = left;
            _top = top;
        }

        public Excel.Chart Chart { get { return this; } }
        public void Delete() { _sheet.Charts.Remove(this); }
        public void SetSourceData(Excel.Range Source, object PlotBy) { _source = Source.ToString(); }

        public bool HasTitle {
            get { return _hasTitle; }
            set { _hasTitle = value; if (!value) Text = null; }
        }

        public Excel.ChartTitle ChartTitle {
            get { if (!_hasTitle) throw Sheet.Refused("The chart has no title"); return this; }
        }

        public string Text { get; set; }

        public override string ToString() {
            return "chart " + _type.ToString().Substring(2) + " of " + _source + " at " + _left + "," + _top + " points"
                + (_hasTitle ? " titled " + Text : "");
        }
    }

    internal sealed class PivotList : Excel.PivotTables {
        private readonly List<Pivot> _pivots;
        public PivotList(List<Pivot> pivots) { _pivots = pivots; }
        public IEnumerator GetEnumerator() { return _pivots.ToList().GetEnumerator(); }
    }

    internal sealed class PivotCaches : Excel.PivotCaches {
        public Excel.PivotCache Create(Excel.XlPivotTableSourceType SourceType, object SourceData, object Version) {
            return new PivotCache((XRange)SourceData);
        }
    }

    internal sealed class PivotCache : Excel.PivotCache {
        private readonly XRange _source;
        public PivotCache(XRange source) { _source = source; }

        /// <summary>
        /// TableDestination must be a range object and TableName a string. Excel also accepts a
        /// string destination and names an omitted table itself; here either case fails its cast.
        /// ReadData and DefaultVersion are ignored.
        /// </summary>
        public Excel.PivotTable CreatePivotTable(object TableDestination, object TableName, object ReadData, object DefaultVersion) {
            var at = (XRange)TableDestination;
            var pivot = new Pivot(_source, at.Sheet, at.Row, at.Column, (string)TableName);
            at.Sheet.Pivots.Add(pivot);
            pivot.Render();
            return pivot;
        }
    }

    /// <summary>
    /// A pivot table: the source's first row names the fields; row and column fields group the
    /// source's rows, and each data field sums, counts, averages or takes the largest or smallest
    /// of its values. The table is written into the sheet's cells, as Excel shows it.
    /// </summary>
    public sealed class Pivot : Excel.PivotTable {
        private readonly XRange _source;
        private readonly Sheet _sheet;
        private readonly int _top, _left;
        internal readonly Dictionary<string, PivotField> Fields = new Dictionary<string, PivotField>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<PivotField> Axis = new List<PivotField>();
        private readonly List<Tuple<string, string, Excel.XlConsolidationFunction>> _data = new List<Tuple<string, string, Excel.XlConsolidationFunction>>();
        private readonly List<long> _written = new List<long>();

        internal Pivot(XRange source, Sheet sheet, int top, int left, string name) {
            _source = source;
            _sheet = sheet;
            _top = top;
            _left = left;
            Name = name;
            for (int column = source.First.Left; column <= source.First.Right; column++) {
                string heading = source.Sheet.Shown(source.First.Top, column);
                if (heading.Length > 0) Fields[heading] = new PivotField(this, heading, column);
            }
        }

        public string Name { get; private set; }

        public object PivotFields(object Index) {
            PivotField field;
            if (!Fields.TryGetValue((string)Index, out field)) throw Sheet.Refused("No field named " + Index);
            return field;
        }

        /// <summary>
        /// Caption and Function must both be given here, since an omitted argument fails its cast,
        /// whereas Excel supplies a default caption and summary function.
        /// </summary>
        public object AddDataField(object Field, object Caption, object Function) {
            var field = (PivotField)Field;
            _data.Add(Tuple.Create(field.Name, (string)Caption, (Excel.XlConsolidationFunction)Function));
            Render();
            return field;
        }

        private IEnumerable<PivotField> On(Excel.XlPivotFieldOrientation axis) {
            return Axis.Where(field => field.Placed == axis);
        }

        internal void Render() {
            foreach (long key in _written) _sheet.Cells_.Remove(key);
            _written.Clear();
            var rowFields = On(Excel.XlPivotFieldOrientation.xlRowField).ToList();
            var columnFields = On(Excel.XlPivotFieldOrientation.xlColumnField).ToList();
            var filters = On(Excel.XlPivotFieldOrientation.xlPageField).ToList();
            for (int i = 0; i < filters.Count && _top - filters.Count - 1 + i >= 1; i++) {
                Put(_top - filters.Count - 1 + i, _left, filters[i].Name);
                Put(_top - filters.Count - 1 + i, _left + 1, "(All)");
            }
            var records = Enumerable.Range(_source.First.Top + 1, _source.First.Bottom - _source.First.Top).ToList();
            Func<int, List<PivotField>, string> keyOf = (row, fields) =>
                string.Join(" / ", fields.Select(field => _source.Sheet.Shown(row, field.Column)));
            var rowKeys = records.Select(row => keyOf(row, rowFields)).Distinct().OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToList();
            var columnKeys = records.Select(row => keyOf(row, columnFields)).Distinct().OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToList();
            int column = _left;
            foreach (PivotField field in rowFields) Put(_top, column++, field.Name);
            if (rowFields.Count == 0) column++;
            int firstData = column;
            // Only a Grand Total row is written below the rows. Unlike Excel's default, no Grand
            // Total column is added when there are column fields.
            foreach (string columnKey in columnKeys)
                foreach (var data in _data) Put(_top, column++, columnFields.Count == 0 ? data.Item2 : columnKey + " / " + data.Item2);
            int line = _top + 1;
            foreach (string rowKey in rowKeys.Concat(new[] { (string)null })) {
                Put(line, _left, rowKey ?? "Grand Total");
                string[] parts = rowKey == null ? new string[0] : rowKey.Split(new[] { " / " }, StringSplitOptions.None);
                for (int i = 1; i < parts.Length; i++) Put(line, _left + i, parts[i]);
                if (rowKey != null && parts.Length > 0) Put(line, _left, parts[0]);
                column = firstData;
                foreach (string columnKey in columnKeys)
                    foreach (var data in _data) {
                        var values = records.Where(row => (rowKey == null || keyOf(row, rowFields) == rowKey) && keyOf(row, columnFields) == columnKey)
                            .Select(row => _source.Sheet.ValueAt(row, Fields[data.Item1].Column)).ToList();
                        Put(line, column++, Summary(values, data.Item3));
                    }
                line++;
            }
        }

        private static object Summary(List<object> values, Excel.XlConsolidationFunction function) {
            var numbers = values.OfType<double>().ToList();
            switch (function) {
                case Excel.XlConsolidationFunction.xlCount: return (double)values.Count(value => value != null);
                case Excel.XlConsolidationFunction.xlAverage: return numbers.Count == 0 ? (object)Errors.Div0 : numbers.Average();
                case Excel.XlConsolidationFunction.xlMax: return numbers.Count == 0 ? 0d : numbers.Max();
                case Excel.XlConsolidationFunction.xlMin: return numbers.Count == 0 ? 0d : numbers.Min();
                default: return numbers.Sum();
            }
        }

        private void Put(int row, int column, object value) {
            Cell cell = _sheet.At(row, column, true);
            cell.Formula = null;
            cell.Constant = value;
            _written.Add(Box.Key(row, column));
        }

        public override string ToString() {
            return "pivot " + Name + " from " + _source.Sheet.Name + "!" + _source + " at " + Box.Name(_top, _left) + ": "
                + string.Join("; ", Axis.Select(field => field.Name + " " + field.Placed.ToString().Substring(2)))
                + (_data.Count > 0 ? "; values " + string.Join(", ", _data.Select(data => data.Item2)) : "");
        }
    }

    /// One field of a pivot; where it goes is set late bound through Orientation.
    public sealed class PivotField {
        private readonly Pivot _pivot;
        internal readonly int Column;
        internal Excel.XlPivotFieldOrientation Placed;

        internal PivotField(Pivot pivot, string name, int column) {
            _pivot = pivot;
            Name = name;
            Column = column;
        }

        public string Name { get; private set; }

        public object Orientation {
            get { return Placed; }
            set {
                Placed = (Excel.XlPivotFieldOrientation)Convert.ToInt32(value);
                // A field placed again goes to the end of its new area.
                _pivot.Axis.Remove(this);
                if (Placed != Excel.XlPivotFieldOrientation.xlHidden) _pivot.Axis.Add(this);
                _pivot.Render();
            }
        }
    }
}
