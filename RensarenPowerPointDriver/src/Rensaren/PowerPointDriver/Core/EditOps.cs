/*
 * Refusals travel as EditRefused, an exception carrying a code from EditCodes beside its message,
 * and EditOperation turns one decoded field dictionary into typed values for a single operation.
 * Every strict reader either returns a value of the expected type or throws EditRefused with
 * EditCodes.Invalid, naming the operation and the field. Each optional reader returns null when
 * the field is absent or mapped to null, and otherwise defers to its strict reader, so a present
 * value of the wrong type is still refused. Numbers must arrive as boxed doubles, and whole
 * numbers are derived from them.
 */
using System;
using System.Collections.Generic;

namespace Rensaren.PowerPointDriver.Core {
    /// <summary>
    /// Why an asked-for change was refused, with a code the reply carries.
    /// </summary>
    public sealed class EditRefused : Exception {
        public EditRefused(string code, string message) : base(message) { Code = code; }
        public string Code { get; private set; }
    }

    /// <summary>The names an operation carries, shared by the tools that describe it and the add-in that acts on it.</summary>
    public static class EditOps {
        public const string AddSlide = "add_slide";
        public const string DeleteSlide = "delete_slide";
        public const string MoveSlide = "move_slide";
        public const string SetText = "set_text";
        public const string ReplaceText = "replace_text";
        public const string SetNotes = "set_notes";
        public const string AddTextBox = "add_text_box";
        public const string AddShape = "add_shape";
        public const string AddConnector = "add_connector";
        public const string PlaceShape = "place_shape";
        public const string DeleteShape = "delete_shape";
        public const string AddTable = "add_table";
        public const string SetTableCell = "set_table_cell";
        public const string AddPicture = "add_picture";
        public const string AddChart = "add_chart";

        /// <summary>
        /// Holds the fifteen names declared above; a name added above is not in this set until it
        /// is also listed here.
        /// </summary>
        public static readonly ISet<string> All = new HashSet<string> {
            AddSlide, DeleteSlide, MoveSlide, SetText, ReplaceText, SetNotes,
            AddTextBox, AddShape, AddConnector, PlaceShape, DeleteShape,
            AddTable, SetTableCell, AddPicture, AddChart,
        };
    }

    /// <summary>
    /// One operation as it came in, with its fields read and checked. Every problem in the text the
    /// model wrote is a refusal raised here.
    /// </summary>
    public sealed class EditOperation {
        private readonly IDictionary<string, object> _fields;

        /// <summary>
        /// Op is read leniently: a missing or non-string "op" leaves Op null rather than throwing,
        /// and refusal messages then start with the field name, because concatenating null gives an
        /// empty string.
        /// </summary>
        public EditOperation(IDictionary<string, object> fields) {
            _fields = fields;
            object name;
            fields.TryGetValue("op", out name);
            Op = name as string;
        }

        public string Op { get; private set; }

        public bool Has(string name) {
            object value;
            // A key mapped to null counts as absent, which lets every Optional reader treat an
            // explicit null the same as a missing field.
            return _fields.TryGetValue(name, out value) && value != null;
        }

        public string Text(string name) {
            object value;
            if (_fields.TryGetValue(name, out value) && value is string) return (string)value;
            throw new EditRefused(EditCodes.Invalid, Op + " needs the text field " + name);
        }

        public string OptionalText(string name) {
            // A present value that is not a string still reaches Text and is refused, so "title":
            // 5 is rejected rather than ignored.
            return !Has(name) ? null : Text(name);
        }

        public double Number(string name) {
            object value;
            // Only a boxed double passes, so a boxed int is refused as well. NaN and both
            // infinities are refused, so every returned number is finite.
            if (_fields.TryGetValue(name, out value) && value is double
                && !double.IsNaN((double)value) && !double.IsInfinity((double)value)) return (double)value;
            throw new EditRefused(EditCodes.Invalid, Op + " needs the number " + name);
        }

        public double? OptionalNumber(string name) {
            return !Has(name) ? null : (double?)Number(name);
        }

        public int Int(string name) {
            double value = Number(name);
            // For example, 3.0 returns 3, 2.5 is refused because its floor is 2, and 3e9 is
            // refused because it exceeds int.MaxValue.
            if (value != Math.Floor(value) || value < int.MinValue || value > int.MaxValue)
                throw new EditRefused(EditCodes.Invalid, Op + ": " + name + " must be a whole number");
            return (int)value;
        }

        public int? OptionalInt(string name) {
            return !Has(name) ? null : (int?)Int(name);
        }

        public bool? OptionalFlag(string name) {
            object value;
            // Uses the same null-means-absent rule as Has. The string "true" is refused, since
            // only a boxed bool is accepted.
            if (!_fields.TryGetValue(name, out value) || value == null) return null;
            if (value is bool) return (bool)value;
            throw new EditRefused(EditCodes.Invalid, Op + ": " + name + " must be true or false");
        }

        public IList<object> List(string name) {
            object value;
            // A value that is not an IList<object>, such as a string, counts as missing. An empty
            // list is refused too, so every caller gets at least one element.
            IList<object> list = _fields.TryGetValue(name, out value) ? value as IList<object> : null;
            if (list == null || list.Count == 0)
                throw new EditRefused(EditCodes.Invalid, Op + " needs the list " + name);
            return list;
        }
    }
}
