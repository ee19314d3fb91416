using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rensaren.ExcelDriver.Core {
    /// Turns raw cell values into one spelling. Errors become names and dates become serial numbers.
    public static class CellValues {
        /// Value2 returns a cell error as an int HRESULT; adding this base leaves the error number.
        private const long ErrorBase = 2146828288L;

        private static readonly Dictionary<long, string> Errors = new Dictionary<long, string> {
            { 2000, "#NULL!" }, { 2007, "#DIV/0!" }, { 2015, "#VALUE!" }, { 2023, "#REF!" },
            { 2029, "#NAME?" }, { 2036, "#NUM!" }, { 2042, "#N/A" }, { 2043, "#GETTING_DATA" },
            { 2045, "#SPILL!" }, { 2046, "#CONNECT!" }, { 2047, "#BLOCKED!" }, { 2048, "#UNKNOWN!" },
            { 2049, "#FIELD!" }, { 2050, "#CALC!" }
        };

        public static object Normalize(object raw) {
            if (raw == null || raw is DBNull) {
                return null;
            }
            // Value2 gives a cell error as an int, so every int is read as an error; integer
            // numbers arrive as doubles.
            if (raw is int) {
                return ErrorName((int)raw);
            }
            if (raw is double || raw is string || raw is bool) {
                return raw;
            }
            if (raw is DateTime) {
                // Dates become OLE serial numbers, the form Value2 uses, so 1900-01-01 becomes 2.
                return ((DateTime)raw).ToOADate();
            }
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        /// Names an error value read from a cell; an unknown one becomes "#ERROR".
        public static string ErrorName(int hresult) {
            string name;
            // An int error code such as -2146826281 plus the base gives 2007, "#DIV/0!".
            return Errors.TryGetValue(hresult + ErrorBase, out name) ? name : "#ERROR";
        }

        public static bool IsError(object value) {
            string text = value as string;
            return text != null && Errors.ContainsValue(text);
        }

        /// A run of blanks comes back as "" from the array, which is what a person means by empty.
        public static bool IsEmpty(object value) {
            return value == null || (value as string) == "";
        }

        public static bool IsFormula(object formula) {
            string text = formula as string;
            // A lone "=" is text, not a formula, hence the length check.
            return text != null && text.Length > 1 && text[0] == '=';
        }

        /// Comparing the rendered value with the formula settles whether the calculation has
        /// produced anything yet.
        public static bool IsLiveFormula(object value, object formula) {
            return IsFormula(formula) && !object.Equals(value, formula);
        }

        public static bool ShownPlainly(object value, string shown) {
            if (shown == Plain(value)) {
                return true;
            }
            // Also accepts the number as written in the current culture, so 1,5 on a comma decimal
            // machine matches 1.5.
            return value is double && shown == ((double)value).ToString("R", CultureInfo.CurrentCulture);
        }

        /// Locale free text that reads as the number it holds. Invariant so a comma decimal machine
        /// is compared with the digits it will receive, not the digits it displays.
        public static string Plain(object value) {
            return value is double
                ? ((double)value).ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
