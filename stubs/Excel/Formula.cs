// Stand-in for Excel: the formula arithmetic. Numbers, references (A1, Sheet!A1), + - * /,
// brackets and SUM over ranges; anything else is Excel's #NAME? error.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rensaren.ExcelStandIn {
    /// A cell error as Value2 gives it: an int, the error number less 2146828288.
    internal static class Errors {
        public static readonly int Div0 = Code(2007), Value = Code(2015), Ref = Code(2023), Name = Code(2029);

        private static int Code(long number) { return (int)(number - 2146828288L); }

        public static string Text(int code) {
            if (code == Div0) return "#DIV/0!";
            if (code == Value) return "#VALUE!";
            if (code == Ref) return "#REF!";
            // Any other code reads as #NAME? in this stub, while Excel has further errors such as
            // #N/A, #NUM! and #NULL!, each shown with its own text.
            return "#NAME?";
        }
    }

    internal sealed class Formula {
        private readonly Sheet _sheet;
        private readonly string _text;
        private int _at;

        private Formula(Sheet sheet, string text) {
            _sheet = sheet;
            _text = text;
        }

        /// <summary>The result of a formula written without its "=": a double, text, a bool or an error (int).</summary>
        public static object Evaluate(Sheet sheet, string text) {
            var formula = new Formula(sheet, text);
            try {
                object result = formula.Sum();
                formula.Skip();
                // Text left unread, as after ^, &, a comparison or a quoted string, turns the
                // whole formula into #NAME? here, whereas Excel works out those operators and
                // literals.
                if (formula._at != text.Length) return Errors.Name;
                // A lone reference to an empty cell shows 0.
                return result ?? 0d;
            } catch (FormatException) {
                return Errors.Name;
            }
        }

        private object Sum() {
            object left = Product();
            while (Peek('+') || Peek('-')) {
                char op = _text[_at++];
                left = Arithmetic(left, Product(), op);
            }
            return left;
        }

        private object Product() {
            object left = Unary();
            while (Peek('*') || Peek('/')) {
                char op = _text[_at++];
                left = Arithmetic(left, Unary(), op);
            }
            return left;
        }

        private object Unary() {
            if (Peek('-')) { _at++; return Arithmetic(0d, Unary(), '-'); }
            if (Peek('+')) { _at++; return Unary(); }
            return Primary();
        }

        private object Primary() {
            Skip();
            if (Peek('(')) {
                _at++;
                object inner = Sum();
                Expect(')');
                return inner;
            }
            int start = _at;
            while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || "$._!".IndexOf(_text[_at]) >= 0)) _at++;
            string word = _text.Substring(start, _at - start);
            if (word.Length == 0) throw new FormatException();
            double number;
            if (char.IsDigit(word[0]) || word[0] == '.') {
                if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) throw new FormatException();
                return number;
            }
            if (Peek('(')) {
                _at++;
                if (!string.Equals(word, "SUM", StringComparison.OrdinalIgnoreCase)) throw new FormatException();
                return Total();
            }
            // Any other word must be a single cell reference, so TRUE, FALSE or a defined name
            // throws and ends as #NAME? here, while Excel reads TRUE and FALSE as logical values.
            object value = null;
            foreach (object cell in Cells(word, false)) value = cell;
            return value;
        }

        /// <summary>SUM: numbers in the ranges and values given; text and blanks in ranges are passed over.</summary>
        private object Total() {
            double total = 0;
            do {
                Skip();
                int start = _at;
                while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || "$:!_".IndexOf(_text[_at]) >= 0)) _at++;
                string word = _text.Substring(start, _at - start);
                Skip();
                IEnumerable<object> items;
                if (word.Length > 0 && !char.IsDigit(word[0]) && (Peek(',') || Peek(')'))) {
                    items = Cells(word, true);
                } else {
                    _at = start;
                    items = new[] { Sum() };
                }
                foreach (object item in items) {
                    if (item is int) return item;
                    if (item is double) total += (double)item;
                }
                Skip();
            } while (Peek(',') && _at++ >= 0);
            Expect(')');
            return total;
        }

        /// <summary>The values of the cells a reference names; a range only where one is allowed.</summary>
        private IEnumerable<object> Cells(string reference, bool range) {
            Sheet sheet = _sheet;
            int bang = reference.IndexOf('!');
            if (bang >= 0) {
                sheet = _sheet.Book.Find(reference.Substring(0, bang));
                reference = reference.Substring(bang + 1);
                if (sheet == null) return new object[] { Errors.Ref };
            }
            Box box = Box.Parse(reference);
            if (box == null || (!range && box.Cells != 1)) throw new FormatException();
            var values = new List<object>();
            foreach (long cell in box.Each()) values.Add(sheet.ValueAt(Box.RowOf(cell), Box.ColumnOf(cell)));
            return values;
        }

        private static object Arithmetic(object left, object right, char op) {
            if (left is int) return left;
            if (right is int) return right;
            double a, b;
            if (!Number(left, out a) || !Number(right, out b)) return Errors.Value;
            switch (op) {
                case '+': return a + b;
                case '-': return a - b;
                case '*': return a * b;
                default: return b == 0 ? (object)Errors.Div0 : a / b;
            }
        }

        /// <summary>Blanks count as 0 and text that reads as a number as that number, as in Excel's arithmetic.</summary>
        private static bool Number(object value, out double number) {
            number = 0;
            if (value == null) return true;
            if (value is double) { number = (double)value; return true; }
            if (value is bool) { number = (bool)value ? 1 : 0; return true; }
            return value is string && double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private void Skip() {
            while (_at < _text.Length && _text[_at] == ' ') _at++;
        }

        private bool Peek(char wanted) {
            Skip();
            return _at < _text.Length && _text[_at] == wanted;
        }

        private void Expect(char wanted) {
            if (!Peek(wanted)) throw new FormatException();
            _at++;
        }
    }
}
