/*
 * Declares the workbook surface that the edit layer reads and edits through. IReadableSheet gives
 * the sheet's name, visibility, values, formulas, cell text and error areas. IEditableSheet
 * extends it with checks and edits on ranges. IEditableBook looks up, adds and deletes sheets by
 * name, and builds a pivot from a source range onto a new sheet.
 */
using System.Collections.Generic;

// How the edit layer sees the workbook: a narrow surface, fake-able, with the
// real implementation in the driver itself.
namespace Rensaren.ExcelDriver.Core {
    public interface IReadableSheet {
        string Name { get; }
        bool Visible { get; }

        // Occupied range; absent on an empty sheet.
        CellRange UsedRange { get; }

        object[,] Values(CellRange range);
        object[,] Formulas(CellRange range);
        string Text(int row, int column);
        IList<CellRange> ErrorAreas();
    }

    /// <summary>
    /// Of these edits, only Filter, ConditionalFormat, Dropdown and Chart return an IUndoToken,
    /// whose Restore can be called later. The other edits return nothing.
    /// </summary>
    public interface IEditableSheet : IReadableSheet {
        bool Protected { get; }
        bool HasArrayFormula(CellRange range);
        void Write(CellRange range, object[,] cells);
        void Clear(CellRange range);
        CellFormat ReadFormat(CellRange range);
        void ApplyFormat(CellRange range, CellFormat format);
        void Sort(CellRange range, IList<SortKey> keys, bool hasHeader);
        bool HasFilter(CellRange range);
        IUndoToken Filter(CellRange range, int column, string criteria,
                          IList<string> values);
        IUndoToken ConditionalFormat(CellRange range, ConditionalRule rule);
        bool HasValidation(CellRange range);
        IUndoToken Dropdown(CellRange range, string source);
        IUndoToken Chart(CellRange source, string type, string title, CellRange at);
        bool HasPivot(string name);
        void EditPivot(string name, PivotLayout layout);
    }

    public interface IEditableBook {
        IEditableSheet Sheet(string name);                 // absent when missing
        IEditableSheet AddSheet(string name);
        void DeleteSheet(string name);
        void CreatePivot(string sourceSheet, CellRange source,
                         string newSheet, PivotLayout layout);
    }
}
