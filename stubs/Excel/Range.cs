// Stand-in for Excel: a range of cells on a sheet, one or more rectangles, with the properties the
// add-in reads and writes by name (Value2, Formula, Text, NumberFormat, Font.Bold and the like).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Rensaren.ExcelStandIn {
    public sealed class XRange : Excel.Range {
        internal readonly Sheet Sheet;
        internal readonly List<Box> Boxes;
        /// <summary>What Count counts: cells, or (for Rows and Columns) the first rectangle's rows or columns.</summary>
        private readonly char _counting;

        internal XRange(Sheet sheet, Box box) : this(sheet, new List<Box> { box }, 'c') {
        }

        internal XRange(Sheet sheet, List<Box> boxes, char counting) {
            Sheet = sheet;
            Boxes = boxes;
            _counting = counting;
        }

        internal Box First { get { return Boxes[0]; } }

        /// <summary>An address such as "B2:C3" or "A1,C4:D5", counted from this range's top left cell.</summary>
        public Excel.Range this[object Address] {
            get {
                var boxes = new List<Box>();
                foreach (string part in ((string)Address).Split(',')) {
                    Box box = Box.Parse(part);
                    if (box == null || box.Bottom + First.Top - 1 > Box.MaxRow || box.Right + First.Left - 1 > Box.MaxColumn)
                        throw Sheet.Refused("Not an address: " + Address);
                    boxes.Add(new Box(box.Top + First.Top - 1, box.Left + First.Left - 1, box.Bottom + First.Top - 1, box.Right + First.Left - 1));
                }
                return new XRange(Sheet, boxes, 'c');
            }
        }

        public int Row { get { return First.Top; } }
        public int Column { get { return First.Left; } }
        public Excel.Range Rows { get { return new XRange(Sheet, Boxes, 'r'); } }
        public Excel.Range Columns { get { return new XRange(Sheet, Boxes, 'k'); } }

        public int Count {
            get {
                if (_counting == 'r') return First.Bottom - First.Top + 1;
                if (_counting == 'k') return First.Right - First.Left + 1;
                // Capped at int.MaxValue here, whereas Excel's Count raises an overflow error on a
                // range this large, such as all the cells of a sheet.
                return (int)Math.Min(int.MaxValue, Boxes.Sum(box => box.Cells));
            }
        }

        public Excel.Areas Areas { get { return new AreaList(Boxes.Select(box => new XRange(Sheet, box)).ToList()); } }
        public Excel.Font Font { get { return new Looks(this, "Font"); } }
        public Excel.Interior Interior { get { return new Looks(this, "Fill"); } }
        /// <summary>
        /// Always null in this stub, unlike Excel, which gives the table the range lies in.
        /// </summary>
        public Excel.ListObject ListObject { get { return null; } }
        public Excel.FormatConditions FormatConditions { get { return new ConditionList(this); } }
        public Excel.Validation Validation { get { return new InputList(this); } }

        /// <summary>Late bound: each cell's value, a 1-based array for more than one cell.</summary>
        public object Value2 { get { return Block((row, column) => Sheet.ValueAt(row, column)); } }

        /// <summary>Late bound: each cell's formula, or its constant written out; writing types into each cell.</summary>
        public object Formula {
            get { return Block((row, column) => Sheet.FormulaAt(row, column)); }
            set {
                var cells = value as object[,];
                foreach (Box box in Boxes)
                    for (int row = box.Top; row <= box.Bottom; row++)
                        for (int column = box.Left; column <= box.Right; column++)
                            Sheet.Type(row, column, cells == null ? value
                                : cells[cells.GetLowerBound(0) + row - box.Top, cells.GetLowerBound(1) + column - box.Left]);
            }
        }

        /// <summary>
        /// Only the first cell's text, whatever the range's size; Excel gives null when the cells
        /// of a larger range show different text.
        /// </summary>
        public object Text { get { return Sheet.Shown(Row, Column); } }

        /// <summary>The stand-in holds no array formulas.</summary>
        public object HasArray { get { return false; } }

        public object NumberFormat { get { return Look("NumberFormat"); } set { SetLook("NumberFormat", value); } }
        public object HorizontalAlignment { get { return Look("HorizontalAlignment"); } set { SetLook("HorizontalAlignment", value); } }
        public object VerticalAlignment { get { return Look("VerticalAlignment"); } set { SetLook("VerticalAlignment", value); } }
        public object WrapText { get { return Look("WrapText"); } set { SetLook("WrapText", value); } }

        /// <summary>Where the range starts, in points, with every column 48 points wide and every row 15 high.</summary>
        public object Left { get { return (Column - 1) * 48d; } }
        public object Top { get { return (Row - 1) * 15d; } }

        public object ClearContents() {
            Each((row, column) => Sheet.Type(row, column, null));
            return true;
        }

        public object Select() {
            if (Sheet.Book.ActiveSheet != Sheet) throw Sheet.Refused("Select method of Range class failed");
            Sheet.Book.Selection = this;
            return true;
        }

        public Excel.Range SpecialCells(Excel.XlCellType Type, object Value) {
            var found = new List<Box>();
            foreach (KeyValuePair<long, Cell> pair in Sheet.Cells_.OrderBy(pair => pair.Key)) {
                int row = Box.RowOf(pair.Key), column = Box.ColumnOf(pair.Key);
                if (!Boxes.Any(box => box.Contains(row, column))) continue;
                Cell cell = pair.Value;
                bool wanted;
                // Any Value given keeps only cells whose value is an error, whatever flags it
                // carries, and any Type but formulas or validation is taken as constants; in
                // Excel, Value is a mask of numbers, text, logical values and errors.
                if (Type == Excel.XlCellType.xlCellTypeAllValidation) wanted = cell.List != null;
                else if ((Type == Excel.XlCellType.xlCellTypeFormulas) != (cell.Formula != null)) wanted = false;
                else if (cell.Formula == null && cell.Constant == null) wanted = false;
                else wanted = !(Value is Excel.XlSpecialCellsValue) || Sheet.ValueAt(row, column) is int;
                if (wanted) found.Add(new Box(row, column, row, column));
            }
            if (found.Count == 0) throw Sheet.Refused("No cells were found.");
            return new XRange(Sheet, found, 'c');
        }

        public object Sort(object Key1, Excel.XlSortOrder Order1, object Key2, object Type, Excel.XlSortOrder Order2,
                           object Key3, Excel.XlSortOrder Order3, Excel.XlYesNoGuess Header, object OrderCustom,
                           object MatchCase, Excel.XlSortOrientation Orientation, Excel.XlSortMethod SortMethod,
                           Excel.XlSortDataOption DataOption1, Excel.XlSortDataOption DataOption2,
                           Excel.XlSortDataOption DataOption3) {
            var keys = new List<Tuple<int, bool>>();
            foreach (var key in new[] { Tuple.Create(Key1, Order1), Tuple.Create(Key2, Order2), Tuple.Create(Key3, Order3) }) {
                var cell = key.Item1 as XRange;
                if (cell != null) keys.Add(Tuple.Create(cell.Column, key.Item2 == Excel.XlSortOrder.xlDescending));
            }
            // Only the key columns and their orders are used; MatchCase, Orientation, the data
            // options and the other arguments are ignored, and xlGuess is taken as no header,
            // where Excel would guess from the first row.
            Sorting.Sort(Sheet, First, keys, Header == Excel.XlYesNoGuess.xlYes);
            return true;
        }

        /// <summary>
        /// Operator, Criteria2 and VisibleDropDown are ignored, so one criterion on one field is
        /// kept; Excel can join two criteria with an operator and keeps the criteria of other
        /// fields when a new field is filtered.
        /// </summary>
        public object AutoFilter(object Field, object Criteria1, Excel.XlAutoFilterOperator Operator, object Criteria2, object VisibleDropDown) {
            // One AutoFilter per sheet: a new one takes the place of the one there.
            Sheet.Filter = new Filter(First, First.Left + Convert.ToInt32(Field) - 1, Criteria1);
            return true;
        }

        internal void Each(Action<int, int> visit) {
            foreach (Box box in Boxes)
                for (int row = box.Top; row <= box.Bottom; row++)
                    for (int column = box.Left; column <= box.Right; column++) visit(row, column);
        }

        /// <summary>One field of the look: the same across the first rectangle, or DBNull where it differs.</summary>
        internal object Look(string field) {
            object common = null;
            for (int row = First.Top; row <= First.Bottom; row++)
                for (int column = First.Left; column <= First.Right; column++) {
                    object one = Sheet.LookAt(row, column, field);
                    if (common == null) common = one;
                    else if (!Equals(common, one)) return DBNull.Value;
                }
            return common;
        }

        internal void SetLook(string field, object value) {
            if (value is int) value = (double)(int)value;
            if (value is float) value = (double)(float)value;
            if (value is Enum) value = Convert.ToDouble(value);
            // Excel fills a cell given a colour without a pattern solidly.
            Each((row, column) => {
                if (field == "FillColor" && Equals(Sheet.LookAt(row, column, "FillPattern"), -4142d)) Sheet.SetLook(row, column, "FillPattern", 1d);
                Sheet.SetLook(row, column, field, value);
            });
        }

        private object Block(Func<int, int, object> read) {
            if (First.Cells == 1) return read(First.Top, First.Left);
            var block = (object[,])Array.CreateInstance(typeof(object),
                new[] { First.Bottom - First.Top + 1, First.Right - First.Left + 1 }, new[] { 1, 1 });
            for (int row = First.Top; row <= First.Bottom; row++)
                for (int column = First.Left; column <= First.Right; column++)
                    block[row - First.Top + 1, column - First.Left + 1] = read(row, column);
            return block;
        }

        public override string ToString() {
            return string.Join(",", Boxes.Select(box => box.ToString()));
        }
    }

    internal sealed class AreaList : Excel.Areas {
        private readonly List<XRange> _areas;
        public AreaList(List<XRange> areas) { _areas = areas; }
        public int Count { get { return _areas.Count; } }
        public IEnumerator GetEnumerator() { return _areas.GetEnumerator(); }
    }

    /// A range's font or fill, read and written late bound by the names Excel gives them.
    public sealed class Looks : Excel.Font, Excel.Interior {
        private readonly XRange _range;
        private readonly string _part;

        internal Looks(XRange range, string part) {
            _range = range;
            _part = part;
        }

        public object Bold { get { return _range.Look("Bold"); } set { _range.SetLook("Bold", value); } }
        public object Italic { get { return _range.Look("Italic"); } set { _range.SetLook("Italic", value); } }
        public object Underline { get { return _range.Look("Underline"); } set { _range.SetLook("Underline", value); } }
        public object Name { get { return _range.Look("FontName"); } set { _range.SetLook("FontName", value); } }
        public object Size { get { return _range.Look("FontSize"); } set { _range.SetLook("FontSize", value); } }
        public object Color { get { return _range.Look(_part + "Color"); } set { _range.SetLook(_part + "Color", value); } }
        public object Pattern { get { return _range.Look("FillPattern"); } set { _range.SetLook("FillPattern", value); } }
    }

    /// A range's input rule: only lists, as the add-in makes them.
    internal sealed class InputList : Excel.Validation {
        private readonly XRange _range;
        public InputList(XRange range) { _range = range; }

        public void Add(Excel.XlDVType Type, object AlertStyle, object Operator, object Formula1, object Formula2) {
            bool taken = false;
            _range.Each((row, column) => { Cell cell = _range.Sheet.At(row, column, false); taken |= cell != null && cell.List != null; });
            // Excel refuses a second rule on a cell; it has to be deleted first.
            if (taken) throw Sheet.Refused("The range already has an input rule");
            _range.Each((row, column) => _range.Sheet.At(row, column, true).List = (string)Formula1);
        }

        public void Delete() {
            _range.Each((row, column) => {
                Cell cell = _range.Sheet.At(row, column, false);
                if (cell == null) return;
                cell.List = null;
                cell.Dropdown = false;
                _range.Sheet.Tidy(row, column);
            });
        }

        public bool InCellDropdown {
            get { Cell cell = _range.Sheet.At(_range.Row, _range.Column, false); return cell != null && cell.Dropdown; }
            set { _range.Each((row, column) => { Cell cell = _range.Sheet.At(row, column, false); if (cell != null && cell.List != null) cell.Dropdown = value; }); }
        }
    }
}
