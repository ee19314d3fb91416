/*
 * A JSON reader and writer built for the wire format. Parse uses Reader, a cursor over the string
 * that descends recursively through nested values; the whole text must be one value with only
 * whitespace around it. Write picks the output form from each value's runtime type, recursing into
 * dictionaries and enumerables. Quote escapes every control character and the line separators, so
 * written JSON never contains a raw line break. That keeps each HubClient message on one line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// The wire's JSON, read into the shapes every caller expects: objects as
    /// IDictionary&lt;string, object&gt;, arrays as IList&lt;object&gt;, numbers as double.
    /// </summary>
    public static class Json {
        /// <summary>Reads one JSON value; text that is not JSON throws FormatException.</summary>
        public static object Parse(string text) {
            // Null text raises FormatException rather than ArgumentNullException, so callers that
            // catch FormatException treat it as bad text.
            if (text == null) throw new FormatException("No JSON text");
            var reader = new Reader(text);
            object value = reader.Value();
            reader.Space();
            // Content after the value is rejected: "1 2" fails at the 2.
            if (reader.At < text.Length) throw new FormatException("Text after the JSON value at " + reader.At);
            return value;
        }

        /// <summary>Writes a value of the shapes Parse gives, and any other dictionary, list or number.</summary>
        public static string Write(object value) {
            var text = new StringBuilder();
            Write(text, value);
            return text.ToString();
        }

        private static void Write(StringBuilder text, object value) {
            if (value == null) { text.Append("null"); return; }
            // Strings are checked before IEnumerable because a string enumerates its chars and
            // would otherwise be written as an array.
            if (value is string) { Quote(text, (string)value); return; }
            if (value is bool) { text.Append((bool)value ? "true" : "false"); return; }
            if (value is double || value is float) {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity, so they go out as null.
                text.Append(double.IsNaN(number) || double.IsInfinity(number)
                    ? "null" : number.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Integers and decimal are written with their invariant text, for example 12345 as
            // 12345. Char's TypeCode comes before SByte, so a char is not treated as a number; it
            // falls through to be quoted.
            if (value is IConvertible && IsNumber(((IConvertible)value).GetTypeCode())) {
                text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are checked before IEnumerable because they enumerate too. Keys become
            // invariant strings.
            var map = value as IDictionary;
            if (map != null) {
                text.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in map) {
                    if (!first) text.Append(',');
                    first = false;
                    Quote(text, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    text.Append(':');
                    Write(text, entry.Value);
                }
                text.Append('}');
                return;
            }
            // Lists and arrays, including the IList<object> that Parse returns, become JSON
            // arrays.
            var list = value as IEnumerable;
            if (list != null) {
                text.Append('[');
                bool first = true;
                foreach (object item in list) {
                    if (!first) text.Append(',');
                    first = false;
                    Write(text, item);
                }
                text.Append(']');
                return;
            }
            // Anything else goes out as a quoted invariant string. For example, a DateTime, whose
            // TypeCode comes after Decimal, is written this way.
            Quote(text, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static bool IsNumber(TypeCode code) {
            // Depends on the TypeCode order, in which SByte through Decimal are the numeric types.
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        /// <summary>
        /// Characters other than those escaped below, including non-ASCII, are written as they are,
        /// and "/" is not escaped.
        /// </summary>
        private static void Quote(StringBuilder text, string value) {
            text.Append('"');
            foreach (char c in value) {
                switch (c) {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    default:
                        // Control characters and the line separators go escaped, so a message
                        // always stays on one line of the wire.
                        if (c < ' ' || c == '\u2028' || c == '\u2029')
                            text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else text.Append(c);
                        break;
                }
            }
            text.Append('"');
        }

        /// <summary>
        /// At is the cursor. Each method starts with At on the first character of its construct and
        /// leaves it just after what it used, so Fail reports where reading stopped.
        /// </summary>
        private sealed class Reader {
            private readonly string _text;

            public Reader(string text) { _text = text; }

            public int At { get; private set; }

            /// <summary>
            /// Only the four whitespace characters JSON allows are skipped.
            /// </summary>
            public void Space() {
                while (At < _text.Length && (_text[At] == ' ' || _text[At] == '\t'
                    || _text[At] == '\n' || _text[At] == '\r')) At++;
            }

            /// <summary>
            /// The value's kind is chosen from its first character; literals are matched with Word.
            /// </summary>
            public object Value() {
                Space();
                if (At >= _text.Length) throw Fail("a value");
                char c = _text[At];
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                if (Word("true")) return true;
                if (Word("false")) return false;
                // Word does not check what follows, so "nullx" matches null and the x is then
                // rejected by Parse's trailing check, or by a missing ',' inside an array or
                // object.
                if (Word("null")) return null;
                throw Fail("a value");
            }

            /// <summary>
            /// Names are compared ordinally, and a repeated name keeps its last value. A trailing
            /// comma, as in {"a":1,}, fails because the loop then needs a '"'.
            /// </summary>
            private IDictionary<string, object> Object() {
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                At++;
                Space();
                if (Take('}')) return map;
                while (true) {
                    Space();
                    if (At >= _text.Length || _text[At] != '"') throw Fail("a member name");
                    string name = String();
                    Space();
                    if (!Take(':')) throw Fail("':'");
                    map[name] = Value();
                    Space();
                    if (Take('}')) return map;
                    if (!Take(',')) throw Fail("',' or '}'");
                }
            }

            /// <summary>
            /// "[1,]" fails in Value, which finds ']' where a value should be.
            /// </summary>
            private IList<object> Array() {
                var list = new List<object>();
                At++;
                Space();
                if (Take(']')) return list;
                while (true) {
                    list.Add(Value());
                    Space();
                    if (Take(']')) return list;
                    if (!Take(',')) throw Fail("',' or ']'");
                }
            }

            private string String() {
                var text = new StringBuilder();
                At++;
                while (true) {
                    if (At >= _text.Length) throw Fail("the end of a string");
                    char c = _text[At++];
                    if (c == '"') return text.ToString();
                    if (c < ' ') throw Fail("no control character in a string");
                    if (c != '\\') { text.Append(c); continue; }
                    if (At >= _text.Length) throw Fail("an escape");
                    char escape = _text[At++];
                    switch (escape) {
                        case '"': text.Append('"'); break;
                        case '\\': text.Append('\\'); break;
                        case '/': text.Append('/'); break;
                        case 'b': text.Append('\b'); break;
                        case 'f': text.Append('\f'); break;
                        case 'n': text.Append('\n'); break;
                        case 'r': text.Append('\r'); break;
                        case 't': text.Append('\t'); break;
                        case 'u':
                            int code;
                            // Exactly four characters are parsed as hex, with no sign or spaces
                            // allowed.
                            if (At + 4 > _text.Length || !int.TryParse(_text.Substring(At, 4),
                                    NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Fail("four hex digits");
                            text.Append((char)code);
                            At += 4;
                            break;
                        default: throw Fail("an escape");
                    }
                }
            }

            /// <summary>
            /// Entered only on '-' or a digit. "-" alone fails, as does a leading zero such as
            /// "01", while "0" and "-0" pass. "1." fails for lack of a fraction digit. "-12.5e3"
            /// reads as -12500.
            /// </summary>
            private double Number() {
                int start = At;
                if (_text[At] == '-') At++;
                int digits = At;
                while (At < _text.Length && char.IsDigit(_text[At])) At++;
                // _text[digits] is only read when at least one digit was found.
                if (At == digits || (_text[digits] == '0' && At - digits > 1)) throw Fail("a number");
                if (At < _text.Length && _text[At] == '.') {
                    At++;
                    int fraction = At;
                    while (At < _text.Length && char.IsDigit(_text[At])) At++;
                    if (At == fraction) throw Fail("a digit");
                }
                if (At < _text.Length && (_text[At] == 'e' || _text[At] == 'E')) {
                    At++;
                    if (At < _text.Length && (_text[At] == '+' || _text[At] == '-')) At++;
                    int exponent = At;
                    while (At < _text.Length && char.IsDigit(_text[At])) At++;
                    if (At == exponent) throw Fail("a digit");
                }
                // The span has already passed the grammar checks, so it is parsed with invariant
                // culture.
                return double.Parse(_text.Substring(start, At - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private bool Word(string word) {
                if (string.CompareOrdinal(_text, At, word, 0, word.Length) != 0) return false;
                At += word.Length;
                return true;
            }

            private bool Take(char c) {
                // Takes the character only when it is the expected one; at the end of the text
                // nothing is taken.
                if (At < _text.Length && _text[At] == c) { At++; return true; }
                return false;
            }

            /// <summary>
            /// Returns the exception rather than throwing it, so callers write throw Fail(...) and
            /// the compiler sees that the path ends.
            /// </summary>
            private FormatException Fail(string expected) {
                return new FormatException("JSON: expected " + expected + " at " + At);
            }
        }
    }
}
