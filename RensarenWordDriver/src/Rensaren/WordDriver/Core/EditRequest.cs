using System;
using System.Collections.Generic;
using Rensaren.Driver.Core;

namespace Rensaren.WordDriver.Core
{
    /// <summary>
    /// The edit request, checked rather than trusted: every operation's shape is verified before anything
    /// touches the document.
    /// </summary>
    public sealed class EditRequest
    {
        /// <summary>JSON-RPC's "Invalid request" - the request is not what the surface promises.</summary>
        private const double InvalidRequest = -32600;

        /// <summary>The longest the undo entry's name may be. Longer text is clipped, and characters are
        /// never left as one half of a pair.</summary>
        private const int MaxUndoName = 64;

        /// <summary>The control characters allowed inside the text of a request: a tab, a manual line
        /// break and Word's two hyphen characters. Anything else is a control and is refused.</summary>
        private const string InlineControls = "\t\x0b\x1e\x1f";

        /// <summary>The assistant's label for the batch, cut back to a length that is never half a
        /// character pair.</summary>
        public string UndoLabel { get; private set; }

        /// <summary>The operations, in request order.</summary>
        public List<EditOperation> Operations { get; private set; }

        /// <summary>
        /// Checks the request and turns it into operations. Everything here happens before the document is
        /// opened for writing; a request that fails any of it has not been applied, not in part or at all.
        /// </summary>
        public static EditRequest Parse(IDictionary<string, object> parameters)
        {
            string label = Get(parameters, "undoLabel") as string;
            if (string.IsNullOrWhiteSpace(label)) throw Invalid("undoLabel is required");
            IList<object> raws = Get(parameters, "operations") as IList<object>;
            if (raws == null || raws.Count == 0) throw Invalid("operations is a non-empty list");
            List<EditOperation> operations = new List<EditOperation>();
            foreach (object raw in raws)
            {
                IDictionary<string, object> entry = raw as IDictionary<string, object>;
                string op = Get(entry, "op") as string;
                object indexValue = Get(entry, "index");
                if (!IsCount(indexValue)) throw Invalid("every operation needs its index in the request");
                // IsCount has already bounded the value to 0..int.MaxValue, so this cast cannot
                // overflow.
                EditOperation operation = new EditOperation { Op = op, Index = (int)(double)indexValue };
                // export_pdf is not addressed. It skips every paragraph, text and format check and
                // keeps Paragraph 0 and Expected null.
                if (op == "export_pdf")
                {
                    operations.Add(operation);
                    continue;
                }
                object paragraphValue = Get(entry, "paragraph");
                string expected = Get(entry, "expected") as string;
                // Expected may be empty, as it is for an empty paragraph. Only add_comment and
                // rewrite_own refuse it below.
                if (!IsCount(paragraphValue) || expected == null || HasControl(expected))
                    throw Invalid("an addressed operation needs a paragraph and the plain text expected in it");
                if (expected.Length == 0 && op == "add_comment") throw Invalid("a comment needs text to be on");
                operation.Paragraph = (int)(double)paragraphValue;
                operation.Expected = expected;
                bool paragraphFormats = op == "format_paragraph" || op == "insert_paragraph";
                bool textFormats = op == "format_text" || op == "insert_paragraph";
                // Format is parsed for every addressed operation; unknown ops reach it too before
                // being refused. insert_paragraph accepts both paragraph and text formats.
                operation.Format = FormatRequest.Parse(entry, paragraphFormats, textFormats, Invalid);
                if (op == "rewrite_own" || op == "revoke_own")
                {
                    if (op == "rewrite_own")
                    {
                        if (expected.Length == 0) throw Invalid("rewrite_own needs the assistant's own text to be on");
                        operation.Replacement = Get(entry, "replacement") as string;
                        // Unlike replace_text, rewrite_own refuses an empty replacement.
                        if (string.IsNullOrEmpty(operation.Replacement) || HasControl(operation.Replacement))
                            throw Invalid("rewrite_own needs a plain replacement");
                    }
                }
                else if (op == "format_paragraph" || op == "format_text")
                {
                    if (!operation.Format.HasParagraph && !operation.Format.HasText)
                        throw Invalid(op + " changes nothing");
                }
                else if (op == "replace_text")
                {
                    operation.Replacement = Get(entry, "replacement") as string;
                    // An empty replacement is allowed here, which removes the expected text.
                    if (operation.Replacement == null || HasControl(operation.Replacement))
                        throw Invalid("replace_text needs a plain replacement");
                }
                else if (op == "insert_paragraph" || op == "add_comment")
                {
                    operation.Text = Get(entry, "text") as string;
                    // Whitespace-only text is refused as well as missing text.
                    if (string.IsNullOrWhiteSpace(operation.Text) || HasControl(operation.Text))
                        throw Invalid(op + " needs plain text");
                    if (op == "insert_paragraph")
                    {
                        string position = Get(entry, "position") as string;
                        if (position != "before" && position != "after")
                            throw Invalid("insert_paragraph goes before or after");
                        operation.After = position == "after";
                    }
                }
                else
                {
                    throw Invalid("unknown operation");
                }
                operations.Add(operation);
            }
            // The label is clipped only after every operation has passed, so a failing request
            // builds nothing.
            return new EditRequest { UndoLabel = Clip(label, MaxUndoName), Operations = operations };
        }

        /// <summary>
        /// Whether the person refused a kind of change the batch will make.
        /// </summary>
        /// <returns>The refused operation and its kind, or null when none of the request's kinds is refused.</returns>
        public static ForbiddenOperation FirstForbidden(IDictionary<string, object> parameters, ICollection<string> forbidden)
        {
            // With nothing refused, the operations are not scanned at all.
            if (forbidden == null || forbidden.Count == 0) return null;
            IList<object> raws = Get(parameters, "operations") as IList<object>;
            if (raws == null) return null;
            for (int i = 0; i < raws.Count; i++)
            {
                IDictionary<string, object> entry = raws[i] as IDictionary<string, object>;
                string op = Get(entry, "op") as string;
                if (op != null && forbidden.Contains(op))
                {
                    object index = Get(entry, "index");
                    // The reported index falls back to the entry's position when the index is
                    // missing or not a count, or when it is out of range. With 3 entries and index
                    // 7, the position i is reported.
                    int reported = IsCount(index) ? (int)(double)index : i;
                    return new ForbiddenOperation(reported < raws.Count ? reported : i, op);
                }
            }
            return null;
        }

        /// <summary>The label, at most <paramref name="limit"/> characters and never half a pair.</summary>
        private static string Clip(string value, int limit)
        {
            if (value.Length <= limit) return value;
            // With the limit of 64, a high surrogate at index 63 would be split from its pair, so
            // the cut is made at 63.
            return value.Substring(0, char.IsHighSurrogate(value[limit - 1]) ? limit - 1 : limit);
        }

        /// <summary>Whether a text holds a control character other than the allowed inline ones.</summary>
        private static bool HasControl(string value)
        {
            foreach (char c in value)
            {
                // Tab, vertical tab and 0x1E/0x1F pass; CR, LF and every other control character
                // refuse the text.
                if (char.IsControl(c) && InlineControls.IndexOf(c) < 0) return true;
            }
            return false;
        }

        /// <summary>Whether a value is a non-negative whole number that fits in an int.</summary>
        private static bool IsCount(object value)
        {
            // 3.0 passes; 3.5, -1 and values above int.MaxValue do not. A non-double, such as a
            // string "3", never passes.
            return value is double && (double)value >= 0 && (double)value <= int.MaxValue
                && Math.Floor((double)value) == (double)value;
        }

        private static HubRequestException Invalid(string message)
        {
            return new HubRequestException(InvalidRequest, message, null);
        }

        /// <summary>A parameter of the request, missing when the map has none.</summary>
        private static object Get(IDictionary<string, object> map, string key)
        {
            if (map == null) return null;
            object value;
            return map.TryGetValue(key, out value) ? value : null;
        }
    }
}
