/*
 * Turns the loosely typed parameters of a workbook.edit call, with numbers arriving as double and
 * lists as IList<object>, into an EditRequest and its EditOps, and refuses the whole request with
 * an invalid_operation EditFailure at the first fault. Parse checks the label, the confirmed flag
 * and the operation list, then hands each entry to Operation, which reads the sheet and range and
 * sends the entry to one helper per kind. Get turns a missing map or key into null, so a field
 * that is absent or of the wrong type fails the helper's own check rather than throwing elsewhere.
 * FirstForbidden scans the raw list on its own, without parsing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// A workbook.edit request, read and checked before anything in the workbook is
    /// looked at: what is not well formed is refused as a whole with invalid_operation.
    /// </summary>
    public sealed class EditRequest
    {
        /// <summary>What the batch is called in the undo history and on the ribbon.</summary>
        public string Label;

        /// <summary>True when the caller has seen what the batch overwrites and goes ahead.</summary>
        public bool Confirmed;

        /// <summary>The operations, in the order they run.</summary>
        public IList<EditOp> Operations = new List<EditOp>();

        /// <summary>The fields a format may set, as the request spells them and as CellFormat holds them.</summary>
        private static readonly Dictionary<string, string> FormatFields = new Dictionary<string, string>
        {
            { "numberFormat", "NumberFormat" }, { "bold", "Bold" }, { "italic", "Italic" },
            { "underline", "Underline" }, { "fontName", "FontName" }, { "fontSize", "FontSize" },
            { "fontColor", "FontColor" }, { "fillColor", "FillColor" },
            { "horizontalAlignment", "HorizontalAlignment" }, { "verticalAlignment", "VerticalAlignment" },
            { "wrapText", "WrapText" }
        };

        /// <summary>Excel's alignment constants by the names a request uses.</summary>
        private static readonly Dictionary<string, double> Alignments = new Dictionary<string, double>
        {
            { "general", 1 }, { "left", -4131 }, { "center", -4108 }, { "right", -4152 },
            { "top", -4160 }, { "middle", -4108 }, { "bottom", -4107 }
        };

        /// <summary>Reads a request; throws an EditFailure with invalid_operation when it is not well formed.</summary>
        public static EditRequest Parse(IDictionary<string, object> parameters)
        {
            // Nothing is built until every check passes, so a request refused halfway through
            // leaves no partial result behind.
            var request = new EditRequest();
            request.Label = Get(parameters, "label") as string;
            if (string.IsNullOrWhiteSpace(request.Label)) { throw Invalid("label is required"); }

            // A missing confirmed counts as false, and so does an explicit false; any value that
            // is not a bool is refused rather than read loosely.
            object confirmed = Get(parameters, "confirmed");
            if (confirmed != null && !(confirmed is bool)) { throw Invalid("confirmed is true or false"); }
            request.Confirmed = true.Equals(confirmed);

            // The operations must arrive as an IList<object>; a single object in place of a list
            // fails here as well.
            IList<object> raws = Get(parameters, "operations") as IList<object>;
            if (raws == null || raws.Count == 0) { throw Invalid("operations is a non-empty list"); }
            foreach (object raw in raws)
            {
                var entry = raw as IDictionary<string, object>;
                if (entry == null) { throw Invalid("each operation is an object"); }
                request.Operations.Add(Operation(entry));
            }
            return request;
        }

        /// <summary>The position of the first operation whose kind is forbidden, or -1 where none is.</summary>
        public static int FirstForbidden(IDictionary<string, object> parameters, IList<string> forbidden)
        {
            // Works on the raw parameters, so it can run before Parse or without it; the index it
            // returns is the entry's position in the list sent, counted from 0.
            IList<object> raws = Get(parameters, "operations") as IList<object>;
            if (forbidden == null || forbidden.Count == 0 || raws == null) { return -1; }
            for (int index = 0; index < raws.Count; index++)
            {
                // An entry that is not an object, or has no text op, gives a null kind and is
                // passed over here; Parse is what refuses it.
                string kind = Get(raws[index] as IDictionary<string, object>, "op") as string;
                if (kind != null && forbidden.Contains(kind)) { return index; }
            }
            return -1;
        }

        private static EditOp Operation(IDictionary<string, object> entry)
        {
            // A missing or non-text op leaves Kind null, which is not add_sheet, so the sheet and
            // range checks below run first and can report before the unknown-operation error does.
            var op = new EditOp { Kind = Get(entry, "op") as string };
            if (op.Kind == "add_sheet")
            {
                op.NewSheet = SheetName(entry, "newSheet");
                return op;
            }

            // For a pivot this range is the source data; pivot_edit finds its table by name and
            // reads no range.
            op.Sheet = SheetName(entry, "sheet");
            if (op.Kind != "pivot_edit") { op.Range = Range(entry, "range"); }
            switch (op.Kind)
            {
                case "write":
                    // Cells may widen op.Range, so the range is parsed first and then given to it.
                    op.Rows = Cells(entry, op);
                    break;
                case "clear":
                    break;
                case "format":
                    op.Format = Format(Get(entry, "format"));
                    break;
                case "sort":
                    op.Keys = Keys(entry, op.Range);
                    op.HasHeader = Flag(entry, "header");
                    break;
                case "filter":
                    // The column must lie inside the filtered range, and it is kept as the sheet's
                    // absolute column number rather than an offset into the range.
                    op.FilterColumn = Column(Get(entry, "column"), op.Range);
                    op.Criteria = Get(entry, "criteria") as string;
                    op.FilterValues = Strings(Get(entry, "values"));
                    // Exactly one of the two says what is shown.
                    if ((op.Criteria == null) == (op.FilterValues == null))
                    {
                        throw Invalid("a filter takes either criteria or values");
                    }
                    break;
                case "conditional_format":
                    op.Rule = Rule(Get(entry, "rule"));
                    break;
                case "dropdown":
                    op.ListSource = Get(entry, "source") as string;
                    if (string.IsNullOrWhiteSpace(op.ListSource)) { throw Invalid("a dropdown needs its source"); }
                    break;
                case "chart":
                    // With no type the chart is a column chart; a type given as something other
                    // than text also falls back to column, since the cast yields null.
                    op.ChartType = Get(entry, "type") as string ?? "column";
                    if (Array.IndexOf(new[] { "column", "bar", "line", "pie", "scatter", "area" }, op.ChartType) < 0)
                    {
                        throw Invalid("unknown chart type " + op.ChartType);
                    }
                    op.Title = Get(entry, "title") as string;
                    // The anchor goes through the same A1 parsing as a range, so a chart without
                    // at is refused.
                    op.At = Range(entry, "at");
                    break;
                case "pivot":
                    op.NewSheet = SheetName(entry, "newSheet");
                    op.Layout = Layout(Get(entry, "layout"));
                    break;
                case "pivot_edit":
                    op.PivotName = Get(entry, "pivot") as string;
                    if (string.IsNullOrWhiteSpace(op.PivotName)) { throw Invalid("pivot_edit needs the pivot's name"); }
                    op.Layout = Layout(Get(entry, "layout"));
                    break;
                default:
                    throw Invalid("unknown operation " + op.Kind);
            }
            return op;
        }

        /// <summary>
        /// A write's values, a list of rows of cells. A one-cell range stretches to the values'
        /// shape; a larger range must have it.
        /// </summary>
        private static object[,] Cells(IDictionary<string, object> entry, EditOp op)
        {
            IList<object> rows = Get(entry, "values") as IList<object>;
            IList<object> first = rows == null || rows.Count == 0 ? null : rows[0] as IList<object>;
            if (first == null || first.Count == 0) { throw Invalid("a write needs values, a list of rows"); }

            // Example: range B2 with two rows of three values becomes B2:D3, that is rows 2 to 3
            // and columns 2 to 4, before the shape checks below run.
            if (op.Range.Cells == 1)
            {
                // Checked before the stretched range is built, so a write that would run past the
                // last row or column is refused rather than clipped.
                if (op.Range.FirstRow + rows.Count - 1 > CellRange.MaxRow
                    || op.Range.FirstColumn + first.Count - 1 > CellRange.MaxColumn)
                {
                    throw Invalid("the values go past the sheet's edge");
                }
                op.Range = new CellRange(op.Range.FirstRow, op.Range.FirstColumn,
                    op.Range.FirstRow + rows.Count - 1, op.Range.FirstColumn + first.Count - 1);
            }
            // Only the row count is checked here; each row's length is checked against Columns
            // inside the loop, which also catches rows of unequal length.
            if (op.Range.Rows != rows.Count) { throw Invalid("the values do not have the range's shape"); }

            var cells = new object[op.Range.Rows, op.Range.Columns];
            for (int row = 0; row < rows.Count; row++)
            {
                IList<object> line = rows[row] as IList<object>;
                if (line == null || line.Count != op.Range.Columns)
                {
                    throw Invalid("the values do not have the range's shape");
                }
                for (int column = 0; column < line.Count; column++)
                {
                    object cell = line[column];
                    // Numbers are accepted only as double, so an integer or any other boxed type
                    // is refused along with objects and lists.
                    if (cell != null && !(cell is string) && !(cell is double) && !(cell is bool))
                    {
                        throw Invalid("a cell's value is text, a number, true, false or null");
                    }
                    cells[row, column] = cell;
                }
            }
            return cells;
        }

        /// <summary>The fields of a look, turned into what Excel takes: colours from "#RRGGBB", alignments from names.</summary>
        private static CellFormat Format(object raw)
        {
            var fields = raw as IDictionary<string, object>;
            // A null, non-object or empty format is refused, so a format operation always sets at
            // least one field.
            if (fields == null || fields.Count == 0) { throw Invalid("a format needs at least one field"); }
            var format = new CellFormat();
            foreach (KeyValuePair<string, object> field in fields)
            {
                string name;
                // The request's camel-case key is mapped to the CellFormat field name, and any key
                // outside FormatFields is refused.
                if (!FormatFields.TryGetValue(field.Key, out name)) { throw Invalid("unknown format field " + field.Key); }
                object value = field.Value;
                switch (name)
                {
                    case "Bold": case "Italic": case "WrapText":
                        if (!(value is bool)) { throw Invalid(field.Key + " is true or false"); }
                        break;
                    case "Underline":
                        // Excel's underline is a style: single (2) or none (-4142).
                        if (!(value is bool)) { throw Invalid(field.Key + " is true or false"); }
                        value = (bool)value ? 2d : -4142d;
                        break;
                    case "FontSize":
                        if (!(value is double)) { throw Invalid("fontSize is a number"); }
                        break;
                    case "FontColor": case "FillColor":
                        value = Color(value as string, field.Key);
                        break;
                    case "HorizontalAlignment": case "VerticalAlignment":
                        double alignment;
                        if (!(value is string) || !Alignments.TryGetValue((string)value, out alignment))
                        {
                            throw Invalid("unknown " + field.Key + " " + value);
                        }
                        value = alignment;
                        break;
                    default:
                        // Only NumberFormat and FontName reach this case, and each must be
                        // non-empty text.
                        if (string.IsNullOrEmpty(value as string)) { throw Invalid(field.Key + " is text"); }
                        break;
                }
                // Each value is stored already converted, so CellFormat holds the values Excel
                // takes: colours as numbers, alignments as constants, underline as a style.
                format[name] = value;
            }
            return format;
        }

        /// <summary>"#RRGGBB" as the number Excel keeps a colour as, red in the lowest byte.</summary>
        private static double Color(string text, string field)
        {
            int rgb;
            // Only seven characters with a leading # get through; int.TryParse with
            // AllowHexSpecifier still refuses any non-hex digit.
            if (text == null || text.Length != 7 || text[0] != '#'
                || !int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
            {
                throw Invalid(field + " is a colour written #RRGGBB");
            }
            // Swaps the outer bytes. Example: "#FF8000" parses to 0xFF8000, and the result is
            // 0x0080FF, which is 33023, with red in the lowest byte and blue in the highest.
            return ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
        }

        private static IList<SortKey> Keys(IDictionary<string, object> entry, CellRange range)
        {
            IList<object> raws = Get(entry, "keys") as IList<object>;
            // Excel sorts by at most three keys at once.
            if (raws == null || raws.Count == 0 || raws.Count > 3) { throw Invalid("a sort takes one to three keys"); }
            var keys = new List<SortKey>();
            foreach (object raw in raws)
            {
                var key = raw as IDictionary<string, object>;
                // A key that is not an object gives a null map, so Get returns null, Column
                // refuses it, and Flag reads descending as false.
                keys.Add(new SortKey { Column = Column(Get(key, "column"), range), Descending = Flag(key, "descending") });
            }
            return keys;
        }

        /// <summary>A column given by its letters, such as "C", which must lie in the range.</summary>
        private static int Column(object raw, CellRange range)
        {
            string letters = raw as string;
            CellRange column;
            // Letters are parsed as a whole-column range such as "C:C"; anything CellRange.Parse
            // refuses with FormatException falls through to the check below.
            try { column = letters == null ? null : CellRange.Parse(letters + ":" + letters); }
            catch (FormatException) { column = null; }
            // Requiring row 1 to MaxRow and a single column rejects cell references like "C5" and
            // spans like "C:D". Example: for range B2:E10, "C" is column 3, which lies within 2 to
            // 5 and is accepted, while "F" is refused.
            if (column == null || column.Columns != 1 || column.FirstRow != 1 || column.LastRow != CellRange.MaxRow
                || column.FirstColumn < range.FirstColumn || column.FirstColumn > range.LastColumn)
            {
                throw Invalid("the column " + raw + " is not a column of " + range);
            }
            return column.FirstColumn;
        }

        private static ConditionalRule Rule(object raw)
        {
            var fields = raw as IDictionary<string, object>;
            // A missing or non-object rule gives null for every field, so Kind is null and the
            // default case refuses it.
            var rule = new ConditionalRule
            {
                Kind = Get(fields, "kind") as string,
                Operator = Get(fields, "operator") as string,
                Value = Text(Get(fields, "value")),
                Value2 = Text(Get(fields, "value2"))
            };
            switch (rule.Kind)
            {
                case ConditionalRule.ColorScale:
                case ConditionalRule.DataBar:
                    // Colour scales and data bars read no comparison and no look, so they return
                    // before Format would demand one.
                    return rule;
                case ConditionalRule.Formula:
                    if (rule.Value == null) { throw Invalid("a formula rule needs its formula as value"); }
                    break;
                case ConditionalRule.CellValue:
                    if (Array.IndexOf(new[] { "greater", "less", "equal", "not_equal", "between" }, rule.Operator) < 0)
                    {
                        throw Invalid("a cell_value rule needs an operator: greater, less, equal, not_equal or between");
                    }
                    // between needs value2 and every other operator must leave it out: the
                    // equality test fails whenever having value2 does not match being between.
                    if (rule.Value == null || (rule.Operator == "between") != (rule.Value2 != null))
                    {
                        throw Invalid("a cell_value rule needs a value, and value2 only for between");
                    }
                    break;
                default:
                    throw Invalid("unknown rule kind " + rule.Kind);
            }
            // The look goes through the same rules as a format operation, so it must hold at least
            // one known field.
            rule.Look = Format(Get(fields, "look"));
            return rule;
        }

        private static PivotLayout Layout(object raw)
        {
            var fields = raw as IDictionary<string, object>;
            if (fields == null) { throw Invalid("a pivot needs its layout"); }
            var layout = new PivotLayout
            {
                Rows = Strings(Get(fields, "rows")) ?? new List<string>(),
                Columns = Strings(Get(fields, "columns")) ?? new List<string>(),
                Filters = Strings(Get(fields, "filters")) ?? new List<string>()
            };
            IList<object> values = Get(fields, "values") as IList<object> ?? new List<object>();
            foreach (object value in values)
            {
                var field = value as IDictionary<string, object>;
                // A missing summary means sum; a summary given as something other than text also
                // becomes sum.
                string summary = Get(field, "summary") as string ?? "sum";
                var item = new ValueField { Field = Get(field, "field") as string, Summary = summary };
                if (string.IsNullOrEmpty(item.Field)
                    || Array.IndexOf(new[] { "sum", "count", "average", "max", "min" }, summary) < 0)
                {
                    throw Invalid("each pivot value has a field and a summary: sum, count, average, max or min");
                }
                layout.Values.Add(item);
            }
            return layout;
        }

        private static CellRange Range(IDictionary<string, object> entry, string name)
        {
            // A value that CellRange.Parse refuses with FormatException is reported as
            // invalid_operation, naming the field and echoing what was sent.
            try { return CellRange.Parse(Get(entry, name) as string); }
            catch (FormatException) { throw Invalid(name + " is not an A1 range: " + Get(entry, name)); }
        }

        private static string SheetName(IDictionary<string, object> entry, string name)
        {
            string sheet = Get(entry, name) as string;
            // Whitespace-only names are refused along with missing ones; names are otherwise
            // passed on as given, without trimming.
            if (string.IsNullOrWhiteSpace(sheet)) { throw Invalid(name + " is required"); }
            return sheet;
        }

        private static bool Flag(IDictionary<string, object> entry, string name)
        {
            object value = Get(entry, name);
            // An absent flag reads as false; only a real bool is accepted, so text such as "true"
            // is refused.
            if (value != null && !(value is bool)) { throw Invalid(name + " is true or false"); }
            return true.Equals(value);
        }

        /// <summary>A list of text, or nothing where it is missing.</summary>
        private static IList<string> Strings(object raw)
        {
            // Null means the list was absent, which callers such as the filter's exactly-one check
            // rely on; an empty list comes back empty, not as null.
            if (raw == null) { return null; }
            IList<object> items = raw as IList<object>;
            if (items == null) { throw Invalid("a list of text was expected"); }
            var strings = new List<string>();
            foreach (object item in items)
            {
                if (!(item is string)) { throw Invalid("a list of text was expected"); }
                strings.Add((string)item);
            }
            return strings;
        }

        /// <summary>A value compared with, as Excel takes it: text, or a number written invariantly.</summary>
        private static string Text(object raw)
        {
            // The "R" format with the invariant culture gives a string that parses back to the
            // same double, for example 0.5 as "0.5" under any locale; a bool or any other type
            // gives null.
            return raw is double ? ((double)raw).ToString("R", CultureInfo.InvariantCulture) : raw as string;
        }

        /// <summary>
        /// Returns the failure rather than throwing it, so each caller writes throw Invalid(...)
        /// and the compiler sees the path end there.
        /// </summary>
        private static EditFailure Invalid(string message)
        {
            return new EditFailure(EditCodes.Invalid, message);
        }

        private static object Get(IDictionary<string, object> map, string key)
        {
            // A null map, such as a list entry that was not an object, reads as if every key were
            // missing.
            if (map == null) { return null; }
            object value;
            return map.TryGetValue(key, out value) ? value : null;
        }
    }
}
