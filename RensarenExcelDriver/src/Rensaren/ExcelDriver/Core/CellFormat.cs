using System;
using System.Collections.Generic;

namespace Rensaren.ExcelDriver.Core
{
    /// <summary>
    /// What a cell, or a run of cells, is set to display in: the look Excel shows a
    /// cell in, apart from its contents.
    ///
    /// Each field is what the cell had when the look is read, which is also what it
    /// is put back to: a field Excel left unknown is a field left out.
    /// </summary>
    public sealed class CellFormat
    {
        /// <summary>
        /// The value one field holds, or nothing where the field is not known; setting
        /// nothing leaves the field out.
        /// </summary>
        public object this[string field]
        {
            get
            {
                object value;
                return _values.TryGetValue(field, out value) ? value : null;
            }
            set
            {
                // Setting null removes the field, so a field set to nothing counts as unknown for
                // Complete.
                if (value == null) { _values.Remove(field); }
                else { _values[field] = value; }
            }
        }

        /// <summary>Whether every field of the look is known.</summary>
        public bool Complete
        {
            // Complete counts fields and not names, so only names from Fields should ever be set;
            // any other name would throw the count off.
            get { return _values.Count == Fields.Length; }
        }

        /// <summary>The fields a cell's look carries.</summary>
        public static readonly string[] Fields =
        {
            "NumberFormat", "Bold", "Italic", "Underline", "FontName", "FontSize",
            "FontColor", "FillColor", "FillPattern",
            "HorizontalAlignment", "VerticalAlignment", "WrapText"
        };

        /// <summary>What is known of the look, by field name.</summary>
        private readonly Dictionary<string, object> _values =
            new Dictionary<string, object>(StringComparer.Ordinal);
    }
}
