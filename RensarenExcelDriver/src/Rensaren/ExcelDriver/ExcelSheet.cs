/*
 * Wraps one Excel worksheet for reading and editing through COM interop. Reads come back as
 * zero-based arrays shaped like the requested CellRange: Block unwraps Excel's 1-based result, and
 * for values CellValues.Normalize gives them one spelling. Edits address cells by passing
 * CellRange text to the sheet's Range. Edits that add an object (filter, conditional format,
 * dropdown, chart) return an Undoing token whose delegate removes that object again. Properties
 * named by string go through Get and Set, which rethrow the COM error behind a reflection failure
 * so callers see Excel's own exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Excel = Microsoft.Office.Interop.Excel;
using Rensaren.ExcelDriver.Core;

namespace Rensaren.ExcelDriver {
    /// Reads and edits a worksheet through COM. Properties that are read and written by name go
    /// through late bound calls.
    internal sealed class ExcelSheet : IEditableSheet, IReadableSheet {
        /// <summary>
        /// The COM worksheet that every member reads and writes through.
        /// </summary>
        private readonly Excel.Worksheet _sheet;

        public ExcelSheet(Excel.Worksheet sheet) {
            _sheet = sheet;
        }

        public Excel.Worksheet Sheet { get { return _sheet; } }

        public string Name { get { return _sheet.Name; } }
        public bool Visible { get { return _sheet.Visible == Excel.XlSheetVisibility.xlSheetVisible; } }

        /// <summary>
        /// Value2 returns dates as plain numbers and errors as ints, which Normalize then turns
        /// into serial numbers and error names.
        /// </summary>
        public object[,] Values(CellRange range) {
            return Block(range, Get(Range(range), "Value2"), true);
        }

        /// <summary>
        /// Formulas are passed through as Excel returned them, without normalizing, so constants
        /// and "=..." text stay exactly as entered.
        /// </summary>
        public object[,] Formulas(CellRange range) {
            return Block(range, Get(Range(range), "Formula"), false);
        }

        /// <summary>
        /// Text is the cell's displayed string; the `as` cast yields null if the late-bound read
        /// returns anything but a string.
        /// </summary>
        public string Text(int row, int column) {
            return Get(_sheet.Range[CellRange.Address(row, column)], "Text") as string;
        }

        /// <summary>
        /// One cell is addressed as "B3", a larger range as "A1:C4", because CellRange.ToString
        /// writes the single-cell form when Cells is 1.
        /// </summary>
        public Excel.Range Range(CellRange range) {
            return _sheet.Range[range.ToString()];
        }

        public bool Protected { get { return _sheet.ProtectContents; } }

        public CellRange UsedRange {
            get {
                var used = _sheet.UsedRange;
                // Bounds is computed before the emptiness check, which only applies when the range
                // has exactly one cell.
                var range = Bounds(used);
                // Excel gives A1 as the used range of an empty sheet; it is only used when A1
                // holds something.
                if (range.Cells == 1 && CellValues.IsEmpty(Get(used, "Formula"))) {
                    return null;
                }
                return range;
            }
        }

        /// <summary>
        /// Returns an empty list for an empty sheet. Otherwise each contiguous area of error cells
        /// becomes one CellRange, formula results first and then constants.
        /// </summary>
        public IList<CellRange> ErrorAreas() {
            var areas = new List<CellRange>();
            if (UsedRange == null) {
                return areas;
            }
            // Errors can be results of formulas or constants typed in; both are looked for.
            foreach (var type in new[] { Excel.XlCellType.xlCellTypeFormulas, Excel.XlCellType.xlCellTypeConstants }) {
                var found = Special(_sheet.UsedRange, type, Excel.XlSpecialCellsValue.xlErrors);
                if (found == null) {
                    continue;
                }
                foreach (Excel.Range area in found.Areas) {
                    areas.Add(Bounds(area));
                }
            }
            return areas;
        }

        /// <summary>
        /// True as soon as any validated area overlaps the range; false when the sheet has no
        /// validation at all.
        /// </summary>
        public bool HasValidation(CellRange range) {
            // Asked of the whole sheet, because SpecialCells on a single cell looks at the whole
            // used range instead.
            var found = Special(_sheet.Cells, Excel.XlCellType.xlCellTypeAllValidation, System.Type.Missing);
            if (found == null) {
                return false;
            }
            foreach (Excel.Range area in found.Areas) {
                if (Bounds(area).Intersect(range) != null) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The cells of a kind, or null where there are none: Excel says so with an error rather
        /// than with an empty range.
        /// </summary>
        private static Excel.Range Special(Excel.Range within, Excel.XlCellType type, object value) {
            try {
                // Special lets every other COM error propagate; only the one code compared in the
                // filter is read as an empty result.
                return within.SpecialCells(type, value);
            } catch (System.Runtime.InteropServices.COMException caught) when (caught.ErrorCode == HresultNoCells) {
                return null;
            }
        }

        /// <summary>
        /// Top-left corner plus the counts, less one. For B2:D5 that is Row 2 plus 4 rows, less 1,
        /// so the range ends at row 5.
        /// </summary>
        private static CellRange Bounds(Excel.Range range) {
            return new CellRange(range.Row, range.Column,
                range.Row + range.Rows.Count - 1, range.Column + range.Columns.Count - 1);
        }


        /// <summary>
        /// Anything other than a boxed false counts as true, including a non-boolean result for a
        /// range that mixes array and plain cells.
        /// </summary>
        public bool HasArrayFormula(CellRange range) {
            return !false.Equals(Get(Range(range), "HasArray"));
        }

        public void Write(CellRange range, object[,] cells) {
            // A 1×1 array is unwrapped to its single element before writing. Writing through
            // Formula means a string starting with "=" is entered as a formula, not as text.
            Set(Range(range), "Formula", cells.Length == 1 ? cells[0, 0] : cells);
        }

        public void Clear(CellRange range) {
            // ClearContents removes values and formulas but leaves formatting in place.
            Range(range).ClearContents();
        }

        /// <summary>
        /// Every entry passes through Known, so a property that reads back as null or DBNull is
        /// stored as null, and ApplyFormat will later skip it.
        /// </summary>
        public CellFormat ReadFormat(CellRange range) {
            var target = Range(range);
            var font = target.Font;
            var fill = target.Interior;
            return new CellFormat {
                ["NumberFormat"] = Known(Get(target, "NumberFormat")),
                ["Bold"] = Known(Get(font, "Bold")),
                ["Italic"] = Known(Get(font, "Italic")),
                ["Underline"] = Known(Get(font, "Underline")),
                ["FontName"] = Known(Get(font, "Name")),
                ["FontSize"] = Known(Get(font, "Size")),
                ["FontColor"] = Known(Get(font, "Color")),
                ["FillColor"] = Known(Get(fill, "Color")),
                ["FillPattern"] = Known(Get(fill, "Pattern")),
                ["HorizontalAlignment"] = Known(Get(target, "HorizontalAlignment")),
                ["VerticalAlignment"] = Known(Get(target, "VerticalAlignment")),
                ["WrapText"] = Known(Get(target, "WrapText"))
            };
        }

        /// <summary>
        /// Only non-null entries are written, so a CellFormat taken by ReadFormat can be applied
        /// back without touching properties it could not read.
        /// </summary>
        public void ApplyFormat(CellRange range, CellFormat format) {
            var target = Range(range);
            var font = target.Font;
            var fill = target.Interior;
            SetKnown(target, "NumberFormat", format["NumberFormat"]);
            SetKnown(font, "Name", format["FontName"]);
            SetKnown(font, "Size", format["FontSize"]);
            SetKnown(font, "Bold", format["Bold"]);
            SetKnown(font, "Italic", format["Italic"]);
            SetKnown(font, "Underline", format["Underline"]);
            SetKnown(font, "Color", format["FontColor"]);
            SetKnown(fill, "Color", format["FillColor"]);
            SetKnown(fill, "Pattern", format["FillPattern"]);
            SetKnown(target, "HorizontalAlignment", format["HorizontalAlignment"]);
            SetKnown(target, "VerticalAlignment", format["VerticalAlignment"]);
            SetKnown(target, "WrapText", format["WrapText"]);
        }

        public void Sort(CellRange range, IList<SortKey> keys, bool hasHeader) {
            // Range.Sort takes at most three keys, so any further keys are ignored. The arguments
            // are positional: the Type slot sits between key 2 and order 2, and the three data
            // options apply one to each key.
            Range(range).Sort(
                KeyOf(range, keys, 0), OrderOf(keys, 0),
                KeyOf(range, keys, 1), System.Type.Missing, OrderOf(keys, 1),
                KeyOf(range, keys, 2), OrderOf(keys, 2),
                hasHeader ? Excel.XlYesNoGuess.xlYes : Excel.XlYesNoGuess.xlNo,
                System.Type.Missing, System.Type.Missing,
                Excel.XlSortOrientation.xlSortColumns,
                Excel.XlSortMethod.xlPinYin,
                Excel.XlSortDataOption.xlSortNormal,
                Excel.XlSortDataOption.xlSortNormal,
                Excel.XlSortDataOption.xlSortNormal);
        }

        /// <summary>
        /// The key cell is the range's first row at the key's absolute column. Keys beyond the list
        /// become Type.Missing so Excel leaves that level out.
        /// </summary>
        private object KeyOf(CellRange range, IList<SortKey> keys, int index) {
            if (index >= keys.Count) {
                return System.Type.Missing;
            }
            return _sheet.Range[CellRange.Address(range.FirstRow, keys[index].Column)];
        }

        private static Excel.XlSortOrder OrderOf(IList<SortKey> keys, int index) {
            // Missing keys and keys not marked Descending sort ascending.
            return index < keys.Count && keys[index].Descending
                ? Excel.XlSortOrder.xlDescending
                : Excel.XlSortOrder.xlAscending;
        }

        public bool HasFilter(CellRange range) {
            // Counts a sheet-level AutoFilter, or the range lying in a table, which carries its
            // own filter.
            return _sheet.AutoFilterMode || Range(range).ListObject != null;
        }

        public IUndoToken Filter(CellRange range, int column, string criteria, IList<string> values) {
            // AutoFilter numbers fields from the range's first column. Column 5 in a range that
            // starts at column 3 is field 3.
            var relative = column - range.FirstColumn + 1;
            // A list of values is copied into a string array and matched with xlFilterValues;
            // otherwise the single criteria string is applied.
            if (values != null) {
                var wanted = new string[values.Count];
                values.CopyTo(wanted, 0);
                Range(range).AutoFilter(relative, wanted, Excel.XlAutoFilterOperator.xlFilterValues,
                    System.Type.Missing, System.Type.Missing);
            } else {
                Range(range).AutoFilter(relative, criteria, Excel.XlAutoFilterOperator.xlAnd,
                    System.Type.Missing, System.Type.Missing);
            }
            // Undo turns off AutoFilterMode for the whole sheet, which removes every AutoFilter on
            // it, not only this criterion.
            return new Undoing(delegate() { _sheet.AutoFilterMode = false; });
        }

        public IUndoToken ConditionalFormat(CellRange range, ConditionalRule rule) {
            var conditions = Range(range).FormatConditions;
            object added;
            // Color scales and data bars take Excel's default look. Only the expression and
            // cell-value rules are painted with rule.Look.
            switch (rule.Kind) {
                case ConditionalRule.ColorScale:
                    added = conditions.AddColorScale(3);
                    break;
                case ConditionalRule.DataBar:
                    added = conditions.AddDatabar();
                    break;
                case ConditionalRule.Formula:
                    added = conditions.Add(Excel.XlFormatConditionType.xlExpression,
                        System.Type.Missing, rule.Value, System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                    Paint(added, rule.Look);
                    break;
                default:
                    added = conditions.Add(Excel.XlFormatConditionType.xlCellValue,
                        OperatorOf(rule.Operator), rule.Value, rule.Value2 ?? System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                    Paint(added, rule.Look);
                    break;
            }
            // The added condition is deleted by late binding because the objects returned by the
            // different Add methods differ in type.
            return new Undoing(delegate() { added.GetType().InvokeMember("Delete",
                BindingFlags.InvokeMethod, null, added, null); });
        }

        private static Excel.XlFormatConditionOperator OperatorOf(string name) {
            switch (name) {
                case "greater": return Excel.XlFormatConditionOperator.xlGreater;
                case "less": return Excel.XlFormatConditionOperator.xlLess;
                case "equal": return Excel.XlFormatConditionOperator.xlEqual;
                case "not_equal": return Excel.XlFormatConditionOperator.xlNotEqual;
                // Any name not listed, including null, maps to between.
                default: return Excel.XlFormatConditionOperator.xlBetween;
            }
        }

        /// <summary>
        /// If any colour or font setting fails, the condition just added is deleted before the
        /// exception is rethrown, so no half-painted rule is left in the range.
        /// </summary>
        private static void Paint(object condition, CellFormat look) {
            try {
                SetKnown(Get(condition, "Interior"), "Color", look["FillColor"]);
                SetKnown(Get(condition, "Font"), "Color", look["FontColor"]);
                SetKnown(Get(condition, "Font"), "Bold", look["Bold"]);
                SetKnown(Get(condition, "Font"), "Italic", look["Italic"]);
            } catch (Exception) {
                condition.GetType().InvokeMember("Delete", BindingFlags.InvokeMethod,
                    null, condition, null);
                throw;
            }
        }

        public IUndoToken Dropdown(CellRange range, string source) {
            var validation = Range(range).Validation;
            // Any validation already on the range is removed first, so the list rule is the only
            // rule on it.
            validation.Delete();
            validation.Add(Excel.XlDVType.xlValidateList,
                Excel.XlDVAlertStyle.xlValidAlertStop, Excel.XlFormatConditionOperator.xlBetween,
                source, System.Type.Missing);
            validation.InCellDropdown = true;
            // Undo deletes whatever validation the range holds when it runs.
            return new Undoing(delegate() { Range(range).Validation.Delete(); });
        }

        public IUndoToken Chart(CellRange source, string type, string title, CellRange at) {
            var box = Range(at);
            // The chart's top-left corner is placed at the `at` range's Left and Top, in points. A
            // style of -1 and missing width and height leave those to Excel's defaults.
            var shape = _sheet.Shapes.AddChart2(-1, ChartTypeOf(type),
                Convert.ToSingle(Get(box, "Left")), Convert.ToSingle(Get(box, "Top")),
                System.Type.Missing, System.Type.Missing, System.Type.Missing);
            try {
                var chart = shape.Chart;
                chart.SetSourceData(Range(source), System.Type.Missing);
                if (title != null) {
                    chart.HasTitle = true;
                    chart.ChartTitle.Text = title;
                }
            } catch (Exception) {
                shape.Delete();
                throw;
            }
            return new Undoing(delegate() { shape.Delete(); });
        }

        private static Excel.XlChartType ChartTypeOf(string name) {
            switch (name) {
                case "bar": return Excel.XlChartType.xlBarClustered;
                case "line": return Excel.XlChartType.xlLine;
                case "pie": return Excel.XlChartType.xlPie;
                case "scatter": return Excel.XlChartType.xlXYScatter;
                case "area": return Excel.XlChartType.xlArea;
                // Unknown or null names give a clustered column chart.
                default: return Excel.XlChartType.xlColumnClustered;
            }
        }

        public bool HasPivot(string name) {
            return FindPivot(name) != null;
        }

        public void EditPivot(string name, PivotLayout layout) {
            Lay(FindPivot(name), layout);
        }

        /// <summary>
        /// Names are compared case-sensitively and exactly. Returns null when the sheet has no
        /// pivot table of that name.
        /// </summary>
        private Excel.PivotTable FindPivot(string name) {
            foreach (Excel.PivotTable pivot in (Excel.PivotTables)_sheet.PivotTables(System.Type.Missing)) {
                if (pivot.Name == name) {
                    return pivot;
                }
            }
            return null;
        }

        /// <summary>
        /// Row, column and filter fields are placed before data fields are added. Each data field
        /// is captioned with summary and field name, so "sum" over "Amount" becomes "sum Amount".
        /// </summary>
        internal static void Lay(Excel.PivotTable pivot, PivotLayout layout) {
            Place(pivot, layout.Rows, Excel.XlPivotFieldOrientation.xlRowField);
            Place(pivot, layout.Columns, Excel.XlPivotFieldOrientation.xlColumnField);
            Place(pivot, layout.Filters, Excel.XlPivotFieldOrientation.xlPageField);
            foreach (var item in layout.Values) {
                var field = pivot.PivotFields(item.Field);
                pivot.AddDataField(field, item.Summary + " " + item.Field, SummaryOf(item.Summary));
            }
        }

        private static void Place(Excel.PivotTable pivot, IList<string> names, Excel.XlPivotFieldOrientation axis) {
            foreach (var name in names) {
                // Orientation is set by name through Set, so a COM error surfaces unwrapped.
                Set(pivot.PivotFields(name), "Orientation", axis);
            }
        }

        private static Excel.XlConsolidationFunction SummaryOf(string name) {
            switch (name) {
                case "count": return Excel.XlConsolidationFunction.xlCount;
                case "average": return Excel.XlConsolidationFunction.xlAverage;
                case "max": return Excel.XlConsolidationFunction.xlMax;
                case "min": return Excel.XlConsolidationFunction.xlMin;
                // Unknown or null summary names total the field with a sum.
                default: return Excel.XlConsolidationFunction.xlSum;
            }
        }

        /// <summary>
        /// The HRESULT that Special treats as "no cells of this kind".
        /// </summary>
        private const int HresultNoCells = unchecked((int)0x800A03EC);

        /// Null and DBNull read back as nothing, so SetKnown never writes them. Integers become
        /// doubles.
        private static object Known(object value) {
            if (value == null || value is System.DBNull) {
                return null;
            }
            // An int such as a font size of 11 becomes 11.0, so numeric properties read back as
            // doubles.
            return value is int ? (double)(int)value : value;
        }

        private static void SetKnown(object target, string property, object value) {
            if (value != null) {
                Set(target, property, value);
            }
        }

        /// Late bound write. The COM error of a late bound call is wrapped in a
        /// TargetInvocationException. Unwrap it and rethrow so the real reason reaches the caller,
        /// keeping the original stack trace.
        internal static void Set(object target, string property, object value) {
            try {
                target.GetType().InvokeMember(property, BindingFlags.SetProperty,
                    null, target, new object[] { value });
            } catch (TargetInvocationException caught) when (caught.InnerException != null) {
                ExceptionDispatchInfo.Capture(caught.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Returns one wrapper per worksheet in workbook order. The Worksheets collection leaves
        /// chart sheets out.
        /// </summary>
        public static IList<IReadableSheet> All(Excel.Workbook workbook) {
            var result = new List<IReadableSheet>();
            foreach (Excel.Worksheet sheet in workbook.Worksheets) {
                result.Add(new ExcelSheet(sheet));
            }
            return result;
        }

        /// <summary>
        /// Matches names ignoring case and returns the first match, or null when no sheet has that
        /// name.
        /// </summary>
        public static ExcelSheet Named(Excel.Workbook workbook, string name) {
            foreach (Excel.Worksheet sheet in workbook.Worksheets) {
                if (string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase)) {
                    return new ExcelSheet(sheet);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the delegate captured when the edit was made. Each call to Restore runs it again.
        /// </summary>
        private sealed class Undoing : IUndoToken {
            private readonly Action _restore;

            public Undoing(Action restore) {
                _restore = restore;
            }

            public void Restore() {
                _restore();
            }
        }

        /// <summary>
        /// Properties are read by name so one routine serves Range, Font, Interior and
        /// format-condition objects alike.
        /// </summary>
        internal static object Get(object target, string property) {
            try {
                return target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null);
            } catch (TargetInvocationException caught) when (caught.InnerException != null) {
                ExceptionDispatchInfo.Capture(caught.InnerException).Throw();
                // Throw always throws. The bare throw only gives the compiler an exit path for
                // this value-returning method.
                throw;
            }
        }

        /// A single cell comes back as a bare value rather than an array, so it is wrapped here.
        /// The lower bounds of an array are taken from the array itself.
        private static object[,] Block(CellRange range, object raw, bool values) {
            var result = new object[range.Rows, range.Columns];
            var array = raw as object[,];
            if (array == null) {
                // A single cell arrives as a bare value, not an array, so it fills the only slot.
                result[0, 0] = values ? CellValues.Normalize(raw) : raw;
                return result;
            }
            int firstRow = array.GetLowerBound(0);
            int firstColumn = array.GetLowerBound(1);
            for (int row = 0; row < range.Rows; row++) {
                for (int column = 0; column < range.Columns; column++) {
                    object cell = array[firstRow + row, firstColumn + column];
                    result[row, column] = values ? CellValues.Normalize(cell) : cell;
                }
            }
            return result;
        }
    }
}
