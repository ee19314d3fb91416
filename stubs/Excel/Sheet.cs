// Stand-in for Excel: a worksheet held in memory, its cells with their values, formulas and
// looks, and what lies over them (a filter, input lists, conditional formats, charts, pivots).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Rensaren.ExcelStandIn {
    /// A rectangle of cells; cells are numbered row * 100000 + column.
    internal sealed class Box {
        public const int MaxRow = 1048576, MaxColumn = 16384;
        public readonly int Top, Left, Bottom, Right;

        public Box(int top, int left, int bottom, int right) {
            Top = Math.Min(top, bottom); Bottom = Math.Max(top, bottom);
            Left = Math.Min(left, right); Right = Math.Max(left, right);
        }

        public long Cells { get { return (long)(Bottom - Top + 1) * (Right - Left + 1); } }
        public bool Contains(int row, int column) { return row >= Top && row <= Bottom && column >= Left && column <= Right; }
        public static long Key(int row, int column) { return row * 100000L + column; }
        public static int RowOf(long key) { return (int)(key / 100000); }
        public static int ColumnOf(long key) { return (int)(key % 100000); }

        public IEnumerable<long> Each() {
            for (int row = Top; row <= Bottom; row++)
                for (int column = Left; column <= Right; column++) yield return Key(row, column);
        }

        /// <summary>"B2", "$A$1:C3", "A:C" or "2:4"; null when it is none of these.</summary>
        public static Box Parse(string text) {
            string[] corners = text.Replace("$", "").Trim().Split(':');
            if (corners.Length > 2) return null;
            int r1, c1, r2, c2;
            if (!Corner(corners[0], out r1, out c1) || !Corner(corners[corners.Length - 1], out r2, out c2)) return null;
            if (corners.Length == 1 && (r1 == 0 || c1 == 0)) return null;
            if ((r1 == 0) != (r2 == 0) || (c1 == 0) != (c2 == 0)) return null;
            if (r1 == 0) { r1 = 1; r2 = MaxRow; }
            if (c1 == 0) { c1 = 1; c2 = MaxColumn; }
            return new Box(r1, c1, r2, c2);
        }

        private static bool Corner(string text, out int row, out int column) {
            int at = 0;
            column = 0;
            row = 0;
            while (at < text.Length && text[at] >= 'A' && text[at] <= 'Z' || at < text.Length && text[at] >= 'a' && text[at] <= 'z') {
                column = column * 26 + char.ToUpperInvariant(text[at++]) - 'A' + 1;
                if (column > MaxColumn) return false;
            }
            if (at < text.Length && (!int.TryParse(text.Substring(at), NumberStyles.None, CultureInfo.InvariantCulture, out row) || row < 1 || row > MaxRow)) return false;
            return row > 0 || column > 0;
        }

        public static string Name(int row, int column) {
            string letters = "";
            for (int left = column; left > 0; left = (left - 1) / 26) letters = (char)('A' + (left - 1) % 26) + letters;
            return letters + row.ToString(CultureInfo.InvariantCulture);
        }

        public override string ToString() {
            return Cells == 1 ? Name(Top, Left) : Name(Top, Left) + ":" + Name(Bottom, Right);
        }
    }

    /// One cell: a constant or a formula, its look where it differs from the default, its input list.
    internal sealed class Cell {
        public object Constant;
        public string Formula;
        public Dictionary<string, object> Look;
        public string List;
        public bool Dropdown;

        public bool Empty { get { return Constant == null && Formula == null && Look == null && List == null; } }
    }

    internal sealed class Sheet : Excel.Worksheet {
        /// <summary>What a cell looks like until it is given something else.</summary>
        public static readonly Dictionary<string, object> DefaultLook = new Dictionary<string, object> {
            { "NumberFormat", "General" }, { "Bold", false }, { "Italic", false }, { "Underline", -4142d },
            { "FontName", "Calibri" }, { "FontSize", 11d }, { "FontColor", 0d }, { "FillColor", 16777215d },
            { "FillPattern", -4142d }, { "HorizontalAlignment", 1d }, { "VerticalAlignment", -4107d },
            { "WrapText", false }
        };

        public readonly Dictionary<long, Cell> Cells_ = new Dictionary<long, Cell>();
        public readonly List<Condition> Conditions = new List<Condition>();
        public readonly List<ChartShape> Charts = new List<ChartShape>();
        public readonly List<Pivot> Pivots = new List<Pivot>();
        public Filter Filter;
        public Book Book;
        public bool Protected;
        public bool Hidden;
        private readonly HashSet<long> _evaluating = new HashSet<long>();

        public Sheet(Book book, string name) {
            Book = book;
            Name = name;
        }

        private string _name;

        /// <summary>Excel's rules for a name: 1 to 31 characters, none of []:*?/\, not another sheet's.</summary>
        public string Name {
            get { return _name; }
            set {
                // A name beginning or ending with an apostrophe passes here, though Excel refuses
                // it.
                if (string.IsNullOrEmpty(value) || value.Length > 31 || value.IndexOfAny("[]:*?/\\".ToCharArray()) >= 0
                    || (Book.Find(value) != null && Book.Find(value) != this))
                    throw Refused("That name is taken or not allowed: " + value);
                _name = value;
            }
        }

        /// <summary>
        /// Read-only here and never xlSheetVeryHidden, whereas Excel's Visible can be set and has
        /// that third state.
        /// </summary>
        public Excel.XlSheetVisibility Visible {
            get { return Hidden ? Excel.XlSheetVisibility.xlSheetHidden : Excel.XlSheetVisibility.xlSheetVisible; }
        }

        /// <summary>
        /// Takes no address and gives every cell of the sheet, whereas Excel's Range takes the
        /// cells to return.
        /// </summary>
        public Excel.Range Range { get { return Cells; } }

        public Excel.Range Cells { get { return new XRange(this, new Box(1, 1, Box.MaxRow, Box.MaxColumn)); } }

        /// <summary>From the first used cell to the last; A1 on a sheet with nothing on it.</summary>
        public Excel.Range UsedRange {
            get {
                var used = Cells_.Where(pair => !pair.Value.Empty).Select(pair => pair.Key).ToList();
                if (used.Count == 0) return new XRange(this, new Box(1, 1, 1, 1));
                return new XRange(this, new Box(used.Min(key => Box.RowOf(key)), used.Min(key => Box.ColumnOf(key)),
                    used.Max(key => Box.RowOf(key)), used.Max(key => Box.ColumnOf(key))));
            }
        }

        public bool ProtectContents { get { return Protected; } }

        public bool AutoFilterMode {
            get { return Filter != null; }
            set { if (!value) Filter = null; }
        }

        public Excel.Shapes Shapes { get { return new ShapeList(this); } }

        /// <summary>
        /// Index is ignored and the whole list comes back; Excel gives a single pivot table when an
        /// index is passed.
        /// </summary>
        public object PivotTables(object Index) {
            return new PivotList(Pivots);
        }

        public void Delete() {
            if (Book.Sheets_.Count(sheet => !sheet.Hidden) == 1 && !Hidden) throw Refused("A workbook must keep at least one visible sheet");
            Book.Sheets_.Remove(this);
            if (Book.ActiveSheet == this) Book.ActiveSheet = Book.Sheets_.FirstOrDefault(sheet => !sheet.Hidden);
        }

        public void Activate() {
            Book.ActiveSheet = this;
            // Excel keeps each sheet's own selection when the sheet is activated, while this stub
            // moves it to A1.
            Book.Selection = new XRange(this, new Box(1, 1, 1, 1));
        }

        public Cell At(int row, int column, bool make) {
            Cell cell;
            if (!Cells_.TryGetValue(Box.Key(row, column), out cell) && make) Cells_[Box.Key(row, column)] = cell = new Cell();
            return cell;
        }

        /// <summary>What a cell holds as Value2 gives it, its formula worked out afresh.</summary>
        public object ValueAt(int row, int column) {
            Cell cell = At(row, column, false);
            if (cell == null) return null;
            if (cell.Formula == null) return cell.Constant;
            long key = Box.Key(row, column);
            // A formula that leads back to its own cell is refused, as Excel's circular reference.
            if (!_evaluating.Add(key)) return Errors.Ref;
            try { return Formula.Evaluate(this, cell.Formula.Substring(1)); }
            finally { _evaluating.Remove(key); }
        }

        /// <summary>What a cell shows for its formula: the formula, or the constant written out.</summary>
        public string FormulaAt(int row, int column) {
            Cell cell = At(row, column, false);
            if (cell == null) return "";
            if (cell.Formula != null) return cell.Formula;
            return Written(cell.Constant);
        }

        public static string Written(object value) {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>Puts what is typed into a cell as Excel reads it: a formula, a number, TRUE or FALSE, or text ("'" keeps text as text).</summary>
        public void Type(int row, int column, object typed) {
            // Every cell is refused on a protected sheet here; Excel still lets unlocked cells be
            // typed into.
            if (Protected) throw Refused("The cell is on a protected sheet");
            Cell cell = At(row, column, true);
            cell.Formula = null;
            cell.Constant = null;
            string text = typed as string;
            double number;
            // Numbers are read in the invariant culture only, so dates, percentages and currency
            // stay text here, where Excel turns them into numbers by the user's locale.
            if (text == null) cell.Constant = typed is int ? (object)(double)(int)typed : typed;
            else if (text.Length > 1 && text[0] == '=') cell.Formula = text;
            else if (text.StartsWith("'")) cell.Constant = text.Substring(1);
            else if (text.Length == 0) cell.Constant = null;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) cell.Constant = number;
            else if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) cell.Constant = true;
            else if (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) cell.Constant = false;
            else cell.Constant = text;
            Tidy(row, column);
        }

        /// <summary>A cell left with nothing in it is dropped, so it no longer counts as used.</summary>
        public void Tidy(int row, int column) {
            Cell cell = At(row, column, false);
            if (cell != null && cell.Empty) Cells_.Remove(Box.Key(row, column));
        }

        public object LookAt(int row, int column, string field) {
            Cell cell = At(row, column, false);
            object value;
            if (cell != null && cell.Look != null && cell.Look.TryGetValue(field, out value)) return value;
            return DefaultLook[field];
        }

        public void SetLook(int row, int column, string field, object value) {
            if (Protected) throw Refused("The cell is on a protected sheet");
            Cell cell = At(row, column, true);
            if (Equals(DefaultLook[field], value)) {
                if (cell.Look != null) cell.Look.Remove(field);
                if (cell.Look != null && cell.Look.Count == 0) cell.Look = null;
            } else {
                if (cell.Look == null) cell.Look = new Dictionary<string, object>();
                cell.Look[field] = value;
            }
            Tidy(row, column);
        }

        /// <summary>The text a cell shows: its value in its number format.</summary>
        public string Shown(int row, int column) {
            object value = ValueAt(row, column);
            if (value == null) return "";
            if (value is int) return Errors.Text((int)value);
            if (!(value is double)) return Written(value);
            // The format is passed to .NET's custom numeric format strings, so Excel codes such as
            // dates, bracketed colours or conditions, and the General rules, are not read as Excel
            // reads them.
            string format = (string)LookAt(row, column, "NumberFormat");
            if (format == "General") return ((double)value).ToString("0.##########", CultureInfo.InvariantCulture);
            if (format == "@") return Written(value);
            return ((double)value).ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>The rows the filter hides.</summary>
        public bool RowHidden(int row) {
            return Filter != null && Filter.Hides(this, row);
        }

        public static COMException Refused(string message) {
            return new COMException(message, unchecked((int)0x800A03EC));
        }
    }
}
