using System.Collections.Generic;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// The whole layout of a pivot table, as one request says it: each of the four
    /// areas holds the fields it is given, in order.
    /// </summary>
    public sealed class PivotLayout
    {
        /// <summary>The row fields, outermost first.</summary>
        public IList<string> Rows = new List<string>();

        /// <summary>The column fields, outermost first.</summary>
        public IList<string> Columns = new List<string>();

        /// <summary>The fields the report is filtered with.</summary>
        public IList<string> Filters = new List<string>();

        /// <summary>The values, each of a field with the way it is summarised.</summary>
        public IList<ValueField> Values = new List<ValueField>();
    }
}
