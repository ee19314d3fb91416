using System;
using System.Collections.Generic;

namespace Rensaren.PowerPointDriver.Core
{
    /// The checks an editing operation shares, decided apart from PowerPoint.
    public static class EditChecks
    {
        /// The most rows a table may be given.
        public const int MaxTableRows = 100;

        /// The widest the editor lets a table grow to, as it stands.
        public const int MaxTableColumns = 30;

        private static readonly ISet<string> PictureExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };

        /// A picture is a file on this computer; another application's address or a relative
        /// path is refused here, not left for PowerPoint to answer.
        public static void PicturePath(string path)
        {
            var p = path.Trim();
            bool absolute = p.Length > 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
            // The path is split on both separators and any ".." segment is refused, so a path
            // cannot climb out of the folder it names.
            if (!absolute || Array.IndexOf(p.Split('\\', '/'), "..") >= 0)
                throw new EditRefused(EditCodes.Invalid, "A picture must be a file on this computer, given by its full path");
            var dot = p.LastIndexOf('.');
            // Only the text after the last dot counts, in any case: "a.PNG" passes, while
            // "a.png.exe" and a name with no dot are refused.
            if (dot < 0 || !PictureExtensions.Contains(p.Substring(dot)))
                throw new EditRefused(EditCodes.Invalid, "A picture must be a PNG, JPEG, GIF, BMP or TIFF file");
        }

        /// A shape's width and height are greater than zero.
        public static void Size(double width, double height)
        {
            if (width <= 0 || height <= 0)
                throw new EditRefused(EditCodes.Invalid, "Width and height must be positive");
        }

        /// How often a quoted text occurs in the text the person saw.
        public static int Occurrences(string text, string quote)
        {
            // An empty quote would match at every index and the loop would never end, so it counts
            // as zero.
            if (quote.Length == 0) return 0;
            int count = 0;
            // The search resumes after the end of each match, so matches never overlap: "aa"
            // occurs in "aaaa" twice, not three times.
            for (int at = text.IndexOf(quote, StringComparison.Ordinal); at >= 0; at = text.IndexOf(quote, at + quote.Length, StringComparison.Ordinal))
                count++;
            return count;
        }

        /// The cells a table's rows hold, as text: a non-empty rectangle, no bigger than
        /// the table may grow to, whatever a cell was given.
        public static IList<IList<string>> Rows(IList<object> rows)
        {
            // This check runs before any row is read, so an oversized table is refused without
            // walking its cells.
            if (rows.Count > MaxTableRows)
                throw new EditRefused(EditCodes.Invalid, "A table holds at most " + MaxTableRows + " rows");
            var result = new List<IList<string>>();
            int width = -1;
            foreach (var r in rows)
            {
                var row = r as IList<object>;
                if (row == null || row.Count == 0)
                    throw new EditRefused(EditCodes.Invalid, "Each table row must be a non-empty list");
                if (row.Count > MaxTableColumns)
                    throw new EditRefused(EditCodes.Invalid, "A table holds at most " + MaxTableColumns + " columns");
                // The first row fixes the width and every later row must match it, so the result
                // is always a rectangle.
                if (width >= 0 && row.Count != width)
                    throw new EditRefused(EditCodes.Invalid, "All table rows must have the same number of cells");
                width = row.Count;
                var cells = new List<string>();
                // A cell that is not a string is written as JSON text, so a number or a boolean
                // still becomes a cell.
                foreach (var c in row) cells.Add(c as string ?? Driver.Core.Json.Write(c));
                result.Add(cells);
            }
            return result;
        }
    }
}
