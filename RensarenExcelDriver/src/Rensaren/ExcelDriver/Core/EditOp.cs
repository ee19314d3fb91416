using System.Collections.Generic;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// One operation of an edit request, as the batch runner carries it out: its kind,
    /// where it acts, and the fields its kind reads. A field its kind does not use is
    /// left empty.
    /// </summary>
    public sealed class EditOp
    {
        /// <summary>The kind: write, clear, format, add_sheet, sort, filter, conditional_format, dropdown, chart, pivot or pivot_edit.</summary>
        public string Kind;

        /// <summary>The sheet it acts on; for a pivot, the sheet its source is on; empty for add_sheet.</summary>
        public string Sheet;

        /// <summary>The cells it acts on; set again when a sort is narrowed to the used rows.</summary>
        public CellRange Range;

        /// <summary>The sheet add_sheet or pivot adds.</summary>
        public string NewSheet;

        /// <summary>For write: what each cell gets, in the range's shape.</summary>
        public object[,] Rows;

        /// <summary>For format: the fields of the look it sets.</summary>
        public CellFormat Format;

        /// <summary>For sort: the keys, first first.</summary>
        public IList<SortKey> Keys;

        /// <summary>For sort: whether the range's first row is a header that stays in place.</summary>
        public bool HasHeader;

        /// <summary>For filter: the absolute column filtered on.</summary>
        public int FilterColumn;

        /// <summary>For filter: the condition, such as "&gt;10"; absent when values are given.</summary>
        public string Criteria;

        /// <summary>For filter: the values shown; absent when a condition is given.</summary>
        public IList<string> FilterValues;

        /// <summary>For conditional_format: the rule.</summary>
        public ConditionalRule Rule;

        /// <summary>For dropdown: the list, as "a,b,c" or a reference such as "=$A$1:$A$5".</summary>
        public string ListSource;

        /// <summary>For chart: its type, such as column or line.</summary>
        public string ChartType;

        /// <summary>For chart: its title, or nothing for none.</summary>
        public string Title;

        /// <summary>For chart: the cell its top left corner sits on.</summary>
        public CellRange At;

        /// <summary>For pivot and pivot_edit: where each field goes.</summary>
        public PivotLayout Layout;

        /// <summary>For pivot_edit: the pivot table changed, found on the sheet by this name.</summary>
        public string PivotName;
    }
}
