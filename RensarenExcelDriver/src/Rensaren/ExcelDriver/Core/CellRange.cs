/*
 * Holds a rectangle of worksheet cells as 1-based row and column bounds, and converts it to and
 * from A1 text. Parse splits the text at a colon and reads each corner with Corner. It widens
 * whole-row and whole-column references out to the sheet edge, then hands the numbers to the
 * constructor, which orders the corners and rejects anything off the sheet. ToString, Address and
 * ColumnName write the notation back without dollar signs, so "$a$1:b2" comes out as "A1:B2".
 */
using System;
using System.Globalization;
using System.Text;

namespace Rensaren.ExcelDriver.Core {
    /// Plain A1 range arithmetic. Nothing here touches Excel so it runs against hand built data and
    /// the bounds can be tested without a worksheet.
    public sealed class CellRange {
        /// <summary>
        /// Excel's sheet size. The last column, 16384, is written XFD by ColumnName.
        /// </summary>
        public const int MaxRow = 1048576;
        public const int MaxColumn = 16384;

        /// <summary>
        /// Corners may come in either order: (5, 4, 2, 1) becomes rows 2..5 and columns 1..4. The
        /// bounds check runs after the swap, so zero, negative or past-limit indexes throw the same
        /// FormatException that Parse uses for bad text.
        /// </summary>
        public CellRange(int firstRow, int firstColumn, int lastRow, int lastColumn) {
            FirstRow = Math.Min(firstRow, lastRow);
            LastRow = Math.Max(firstRow, lastRow);
            FirstColumn = Math.Min(firstColumn, lastColumn);
            LastColumn = Math.Max(firstColumn, lastColumn);
            if (FirstRow < 1 || LastRow > MaxRow || FirstColumn < 1 || LastColumn > MaxColumn) {
                throw new FormatException("Range is outside the sheet");
            }
        }

        public int FirstRow { get; private set; }
        public int FirstColumn { get; private set; }
        public int LastRow { get; private set; }
        public int LastColumn { get; private set; }

        public int Rows { get { return LastRow - FirstRow + 1; } }
        public int Columns { get { return LastColumn - FirstColumn + 1; } }
        /// <summary>
        /// Long because a full sheet has 1048576 × 16384 = 17,179,869,184 cells, which is more than
        /// an int can hold.
        /// </summary>
        public long Cells { get { return (long)Rows * Columns; } }

        /// <summary>
        /// A single part is read as both corners, so "B3" means B3:B3, but a lone "B" or "3" is
        /// refused. Both corners must omit the same part: "A:C" spans rows 1 to 1048576 and "2:4"
        /// spans every column, while "A1:C" and "A:3" throw.
        /// </summary>
        public static CellRange Parse(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                throw new FormatException("Empty range");
            }
            string[] parts = text.Replace("$", "").Trim().Split(':');
            if (parts.Length > 2) {
                throw new FormatException("Not a range: " + text);
            }
            int firstRow, firstColumn, lastRow, lastColumn;
            Corner(parts[0], text, out firstRow, out firstColumn);
            Corner(parts[parts.Length - 1], text, out lastRow, out lastColumn);
            if (parts.Length == 1 && (firstRow == 0 || firstColumn == 0)) {
                throw new FormatException("Not a range: " + text);
            }
            if (firstRow == 0 != (lastRow == 0) || firstColumn == 0 != (lastColumn == 0)) {
                throw new FormatException("Not a range: " + text);
            }
            if (firstRow == 0) {
                firstRow = 1;
                lastRow = MaxRow;
            }
            if (firstColumn == 0) {
                firstColumn = 1;
                lastColumn = MaxColumn;
            }
            return new CellRange(firstRow, firstColumn, lastRow, lastColumn);
        }

        /// <summary>
        /// On each axis the overlap runs from the later start to the earlier end. For A1:B2 and
        /// C3:D4 that gives rows 3..2, which is empty, so the result is null.
        /// </summary>
        public CellRange Intersect(CellRange other) {
            int firstRow = Math.Max(FirstRow, other.FirstRow);
            int lastRow = Math.Min(LastRow, other.LastRow);
            int firstColumn = Math.Max(FirstColumn, other.FirstColumn);
            int lastColumn = Math.Min(LastColumn, other.LastColumn);
            if (firstRow > lastRow || firstColumn > lastColumn) {
                return null;
            }
            return new CellRange(firstRow, firstColumn, lastRow, lastColumn);
        }

        public bool Contains(int row, int column) {
            return row >= FirstRow && row <= LastRow && column >= FirstColumn && column <= LastColumn;
        }

        /// A single cell is written as one address, anything larger as its two corners.
        public override string ToString() {
            string first = Address(FirstRow, FirstColumn);
            return Cells == 1 ? first : first + ":" + Address(LastRow, LastColumn);
        }

        public static string Address(int row, int column) {
            return ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Bijective base 26 with no zero digit, built from the right. For 28, (27 % 26) = 1 gives
        /// "B"; then 27 / 26 = 1 gives "A"; the result is "AB". A column of 0 or less yields "".
        /// </summary>
        public static string ColumnName(int column) {
            var name = new StringBuilder();
            for (int remaining = column; remaining > 0; remaining = (remaining - 1) / 26) {
                name.Insert(0, (char)('A' + (remaining - 1) % 26));
            }
            return name.ToString();
        }

        /// <summary>
        /// ASCII letters, in either case, form the column and the digits after them form the row; a
        /// missing part is left as 0. The check inside the loop stops a long run of letters before
        /// the sum can overflow. NumberStyles.None rejects signs and spaces, so "A 1" and "A1B"
        /// throw, as do an empty corner and "A0".
        /// </summary>
        private static void Corner(string corner, string whole, out int row, out int column) {
            int index = 0;
            column = 0;
            while (index < corner.Length && char.IsLetter(corner[index]) && corner[index] < 128) {
                column = column * 26 + (char.ToUpperInvariant(corner[index]) - 'A' + 1);
                if (column > MaxColumn) {
                    throw new FormatException("Not a range: " + whole);
                }
                index++;
            }
            row = 0;
            if (index < corner.Length && !int.TryParse(corner.Substring(index),
                    NumberStyles.None, CultureInfo.InvariantCulture, out row)) {
                throw new FormatException("Not a range: " + whole);
            }
            if (row > MaxRow || (row == 0 && column == 0) || (index < corner.Length && row == 0)) {
                throw new FormatException("Not a range: " + whole);
            }
        }
    }
}
