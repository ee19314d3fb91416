using System.Collections.Generic;
using System.Globalization;

namespace Rensaren.PowerPointDriver.Core
{
    /// The words a deck's shapes are described in, where their assignments can be tested.
    public static class SlideVocabulary
    {
        static readonly Dictionary<int, string> ShapeKinds = new Dictionary<int, string>
        {
            { 1, "shape" }, { 3, "chart" }, { 5, "freeform" }, { 6, "group" }, { 9, "line" },
            { 11, "picture" }, { 13, "picture" }, { 14, "placeholder" }, { 15, "word_art" },
            { 16, "media" }, { 17, "text_box" }, { 19, "table" }, { 24, "smartart" },
        };

        static readonly Dictionary<int, string> Placeholders = new Dictionary<int, string>
        {
            { 1, "title" }, { 2, "body" }, { 3, "center_title" }, { 4, "subtitle" },
            { 5, "vertical_title" }, { 6, "vertical_body" }, { 7, "object" }, { 8, "chart" },
            { 9, "bitmap" }, { 10, "media" }, { 11, "org_chart" }, { 12, "table" },
            { 13, "slide_number" }, { 14, "header" }, { 15, "footer" }, { 16, "date" },
            { 17, "vertical_object" }, { 18, "picture" }
        };

        public static string ShapeKind(int type)
        {
            string kind;
            // Types not listed here, and both picture types 11 and 13, are reported as words
            // rather than numbers; any unknown type becomes "other".
            return ShapeKinds.TryGetValue(type, out kind) ? kind : "other";
        }

        public static string Placeholder(int type)
        {
            string kind;
            return Placeholders.TryGetValue(type, out kind) ? kind : "other";
        }

        /// PowerPoint keeps a colour with red in its lowest byte; the model is told the
        /// value the person sees, in RGB order.
        public static string Hex(int bgr)
        {
            // For example 0x0000FF (red in the low byte) becomes "#FF0000".
            int r = bgr & 0xff, g = (bgr >> 8) & 0xff, b = (bgr >> 16) & 0xff;
            // The invariant culture keeps the hex output the same on every system locale.
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        /// The theme roles, in the order the deck's own color scheme lists them — the
        /// words a model is shown are these.
        public static readonly IList<string> ThemeColors = new[]
        {
            "dark1", "light1", "dark2", "light2",
            "accent1", "accent2", "accent3", "accent4", "accent5", "accent6",
            "hyperlink", "followed_hyperlink"
        };
    }
}
