// Stand-in for PowerPoint: the Excel workbook behind a chart, as far as the add-in reaches it
// late-bound (Worksheets.Item, Name, Cells.Clear, Cells.Item(row, column).Value2, Close).
using System;
using System.Collections.Generic;

namespace Rensaren.PowerPointStandIn {
    public sealed class Book {
        private readonly DeckChart _chart;
        public Book(DeckChart chart) { _chart = chart; }

        public bool Closed { get; private set; }
        public Sheets Worksheets { get { return new Sheets(_chart.Sheet); } }
        public void Close() { Closed = true; }
    }

    public sealed class Sheets {
        private readonly Sheet _sheet;
        public Sheets(Sheet sheet) { _sheet = sheet; }
        public int Count { get { return 1; } }

        public Sheet Item(int index) {
            if (index != 1) throw new ArgumentOutOfRangeException("index");
            return _sheet;
        }
    }

    /// <summary>A chart's one sheet: its cells by row and column, both 1-based.</summary>
    public sealed class Sheet {
        public readonly Dictionary<Tuple<int, int>, object> Values = new Dictionary<Tuple<int, int>, object>();
        public string Name { get { return "Sheet1"; } }

        public object Value(int row, int column) {
            object value;
            return Values.TryGetValue(Tuple.Create(row, column), out value) ? value : null;
        }

        /// <summary>Answers Cells, read late-bound as a range over the whole sheet.</summary>
        public CellRange Cells { get { return new CellRange(this, 0, 0); } }
    }

    /// <summary>The whole sheet (row 0) or one cell of it.</summary>
    public sealed class CellRange {
        private readonly Sheet _sheet;
        private readonly int _row, _column;
        public CellRange(Sheet sheet, int row, int column) { _sheet = sheet; _row = row; _column = column; }

        public void Clear() {
            if (_row == 0) _sheet.Values.Clear();
            else _sheet.Values.Remove(Tuple.Create(_row, _column));
        }

        public CellRange Item(int row, int column) {
            if (row < 1 || column < 1) throw new ArgumentOutOfRangeException("row");
            return new CellRange(_sheet, row, column);
        }

        public object Value2 {
            get { return _sheet.Value(_row, _column); }
            set { _sheet.Values[Tuple.Create(_row, _column)] = value; }
        }
    }
}
