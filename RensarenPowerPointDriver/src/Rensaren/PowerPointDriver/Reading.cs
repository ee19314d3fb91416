/*
 * Reads the open deck into plain dictionaries and lists of strings, doubles and booleans;
 * SlideImage only exports one slide to a temporary file. Nearly every COM read is wrapped in
 * Attempt, which returns a fallback on any exception. As a result, one unreadable property, shape,
 * layout or master yields a default value or an entry marked "unreadable" instead of failing the
 * whole reply. Slides hands paging to SlideWindow under a stopwatch budget, and Template walks
 * designs, masters, layouts and theme fonts and colors. Selection reports the first window's
 * active slide and its selection. Ids, indexes and sizes are all cast to double before they are
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using Rensaren.Driver.Core;
using Rensaren.PowerPointDriver.Core;

namespace Rensaren.PowerPointDriver {
    // Reads the open deck without writing to it: the slides, the theme, and where the selection is.
    internal static class Reading {
        /// <summary>
        /// A selected text longer than this is cut to its first 500 characters.
        /// </summary>
        private const int SelectionChars = 500;
        // A large deck is read shape by shape, which takes many COM calls, so a read keeps at most
        // twenty seconds and hands the rest on with a continuation point rather than timing out mid-read.
        private static readonly TimeSpan ReadingTime = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The page of the deck's slides that fits the time budget; the reply says where to ask next.
        /// </summary>
        public static object Slides(Presentation deck, IDictionary<string, object> parameters) {
            // The stopwatch starts before SlideWindow.Read, so the budget counts from the start of
            // this request. The lambda below is the out-of-time check handed to it. A slide whose
            // read throws becomes {index, unreadable: true}, carrying the index it was asked for.
            Stopwatch watch = Stopwatch.StartNew();
            return SlideWindow.Read(
                deck.Slides.Count,
                parameters,
                index => Attempt(
                    () => Slide(deck.Slides[index]),
                    Unreadable("index", index)),
                () => watch.Elapsed > ReadingTime);
        }

        public static object Template(Presentation deck) {
            List<object> masters = new List<object>();
            foreach (Design design in deck.Designs) {
                // A design whose master cannot be read becomes {name: "", unreadable: true}, so
                // the list keeps one entry per design.
                masters.Add(Attempt(
                    () => Master(design),
                    Unreadable("name", "")));
            }
            return new Dictionary<string, object> {
                { "slideWidth", (double)deck.PageSetup.SlideWidth },
                { "slideHeight", (double)deck.PageSetup.SlideHeight },
                { "masters", masters },
            };
        }

        /// <summary>
        /// One master is read as its name, its fonts and colors, and its layouts. A layout that cannot
        /// be read is marked as unreadable rather than refusing the deck.
        /// </summary>
        private static IDictionary<string, object> Master(Design design) {
            Master master = design.SlideMaster;
            List<object> layouts = new List<object>();
            // Each layout is read as a unit: if its Index, its Name or the enumeration of its
            // placeholders throws, the whole layout is replaced by an unreadable marker with an
            // empty name.
            foreach (CustomLayout custom in master.CustomLayouts) {
                layouts.Add(Attempt(
                    () => new Dictionary<string, object> {
                        { "index", (double)custom.Index },
                        { "name", custom.Name },
                        { "placeholders", Placeholders(custom.Shapes) },
                    },
                    Unreadable("name", "")));
            }
            // The name, fonts and colors fall back separately, to an empty string or an empty
            // dictionary, so one failing theme read does not hide the others.
            return new Dictionary<string, object> {
                { "name", Attempt(() => design.Name, "") },
                { "fonts", Attempt(() => Fonts(master), new Dictionary<string, object>()) },
                { "colors", Attempt(() => Colors(master), new Dictionary<string, object>()) },
                { "layouts", layouts },
            };
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, holding one identifying key plus the
        /// "unreadable" flag.
        /// </summary>
        private static IDictionary<string, object> Unreadable(string name, object value) {
            return new Dictionary<string, object> { { name, value }, { "unreadable", true } };
        }

        public static object Selection(Presentation deck) {
            Dictionary<string, object> result = new Dictionary<string, object> {
                { "activeSlideId", null },
                { "kind", "none" },
            };
            // With no document window, the default reply (a null slide id and kind "none") is
            // returned. Windows is one-based, so [1] is the first window.
            if (deck.Windows.Count == 0) return result;
            DocumentWindow window = deck.Windows[1];

            // When the view does not hold a Slide, or reading it throws, activeSlideId stays null.
            Slide active = Attempt(() => window.View.Slide as Slide, null);
            if (active != null) result["activeSlideId"] = (double)active.SlideID;

            Selection selection = Attempt(() => window.Selection, null);
            if (selection == null) return result;
            // A failed read of the selection type counts as no selection, which leaves kind as
            // "none".
            PpSelectionType type = Attempt(() => selection.Type, PpSelectionType.ppSelectionNone);
            if (type == PpSelectionType.ppSelectionSlides) {
                List<object> ids = new List<object>();
                // The enumerations of SlideRange and ShapeRange are not wrapped in Attempt, so a
                // throw there leaves Selection.
                foreach (Slide slide in selection.SlideRange) ids.Add((double)slide.SlideID);
                result["kind"] = "slides";
                result["slideIds"] = ids;
            } else if (type == PpSelectionType.ppSelectionShapes || type == PpSelectionType.ppSelectionText) {
                List<object> ids = new List<object>();
                foreach (Shape shape in selection.ShapeRange) ids.Add((double)shape.Id);
                // A text selection reports the ids of the shapes holding it together with the
                // text, under kind "text".
                result["kind"] = type == PpSelectionType.ppSelectionText ? "text" : "shapes";
                result["shapeIds"] = ids;
                if (type == PpSelectionType.ppSelectionText) {
                    string text = Attempt(() => SlideText.ForModel(selection.TextRange.Text), "");
                    // For example, a selection of 1,200 characters is reported as its first 500.
                    result["text"] = text.Length > SelectionChars ? text.Substring(0, SelectionChars) : text;
                }
            }
            return result;
        }

        /// <summary>
        /// The slide drawn to a temporary file and read back as base-64 for the model to look at; the deck
        /// is never saved. The size asks a cap (default 1280); too large a file is retried at half the
        /// size until the smallest, and only then refused.
        /// </summary>
        public static object SlideImage(Presentation deck, IDictionary<string, object> parameters) {
            // A missing slideId is passed to FindSlide as 0.
            Slide slide = FindSlide(deck, Parameters.Int(parameters, "slideId", 0));
            int side = SlideImageSize.Side(Parameters.Int(parameters, "maxSide", SlideImageSize.DefaultSide));
            float slideWidth = deck.PageSetup.SlideWidth;
            float slideHeight = deck.PageSetup.SlideHeight;

            // A folder with a fresh GUID per call keeps concurrent exports from sharing a file.
            // The finally block below removes it.
            string directory = Path.Combine(Path.GetTempPath(), "rensaren-slide-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try {
                string file = Path.Combine(directory, "slide.png");
                while (true) {
                    int width;
                    int height;
                    // Width and height are refitted from the slide's proportions on every pass,
                    // because side shrinks between passes.
                    SlideImageSize.Fit(slideWidth, slideHeight, side, out width, out height);
                    slide.Export(file, "PNG", width, height);
                    byte[] bytes = File.ReadAllBytes(file);
                    // The first export within MaxBytes is returned. Otherwise the loop throws once
                    // side is already at or below SmallestSide, or else retries at Side(side / 2);
                    // a 1280 request, for example, is retried at Side(640).
                    if (bytes.Length <= SlideImageSize.MaxBytes) {
                        return new Dictionary<string, object> {
                            { "mimeType", "image/png" },
                            { "width", (double)width },
                            { "height", (double)height },
                            { "data", Convert.ToBase64String(bytes) },
                        };
                    }
                    if (side <= SlideImageSize.SmallestSide)
                        throw new HubRequestException(-32000, "The slide image is too large even at the smallest size", null);
                    side = SlideImageSize.Side(side / 2);
                }
            } finally {
                // A failure to delete the folder is ignored, so it never replaces the returned
                // image or an exception already in flight.
                try { Directory.Delete(directory, true); } catch (Exception) { }
            }
        }

        public static Slide FindSlide(Presentation deck, int slideId) {
            try {
                // Any exception from the lookup becomes a -32000 hub error telling the caller to
                // read the deck again.
                return deck.Slides.FindBySlideID(slideId);
            } catch (Exception) {
                throw new HubRequestException(
                    -32000, "No slide with id " + slideId + ". Read the presentation again for current ids", null);
            }
        }

        private static IDictionary<string, object> Slide(Slide slide) {
            List<object> shapes = new List<object>();
            // Each shape goes through ShapeOrMark, so one bad shape becomes {kind: "other",
            // unreadable: true}. SlideID and SlideIndex are read directly, so a throw there marks
            // the whole slide unreadable in Slides.
            foreach (Shape shape in slide.Shapes) shapes.Add(ShapeOrMark(shape));
            Dictionary<string, object> result = new Dictionary<string, object> {
                { "slideId", (double)slide.SlideID },
                { "index", (double)slide.SlideIndex },
                { "layout", Attempt(() => slide.CustomLayout.Name, "") },
                { "hidden", Attempt(() => Late.Flag(slide.SlideShowTransition, "Hidden"), false) },
                { "shapes", shapes },
            };
            // The notes key is present only when the notes text is not empty.
            string notes = Notes(slide);
            if (notes != "") result["notes"] = notes;
            return result;
        }

        private static IDictionary<string, object> ShapeOrMark(Shape shape) {
            return Attempt(
                () => Shape(shape),
                Unreadable("kind", "other"));
        }

        private static IDictionary<string, object> Shape(Shape shape) {
            // Type is read late-bound, and a failed read passes 0 to SlideVocabulary.ShapeKind.
            string kind = SlideVocabulary.ShapeKind(Attempt(() => Late.Int(shape, "Type"), 0));
            // shapeId is read without Attempt, so a throw sends the whole shape to ShapeOrMark's
            // marker. Position and size values fall back to 0 individually.
            Dictionary<string, object> result = new Dictionary<string, object> {
                { "shapeId", (double)shape.Id },
                { "name", Attempt(() => shape.Name, "") },
                { "kind", kind },
                { "left", (double)Attempt(() => shape.Left, 0f) },
                { "top", (double)Attempt(() => shape.Top, 0f) },
                { "width", (double)Attempt(() => shape.Width, 0f) },
                { "height", (double)Attempt(() => shape.Height, 0f) },
            };
            if (kind == "placeholder") result["placeholder"] = SlideVocabulary.Placeholder(
                Attempt(() => (int)shape.PlaceholderFormat.Type, 0));
            string alt = Attempt(() => shape.AlternativeText, "");
            if (alt != "") result["alt"] = alt;
            string text = Text(shape);
            if (text != null) result["text"] = text;
            // Each capability flag whose read fails counts as false, and the key is then left out.
            if (Attempt(() => Late.Flag(shape, "HasTable"), false))
                result["table"] = Attempt(() => Table(shape.Table), new List<object>());
            if (Attempt(() => Late.Flag(shape, "HasChart"), false))
                result["chart"] = new Dictionary<string, object> {
                    { "type", Attempt(() => ChartRequest.TypeName(Late.Int(shape.Chart, "ChartType")), "") },
                    { "title", Attempt(() => shape.Chart.HasTitle ? shape.Chart.ChartTitle.Text : "", "") },
                };
            if (kind == "group") {
                List<object> children = new List<object>();
                // Children go through ShapeOrMark too, so nested groups recurse and each child's
                // failure stays isolated.
                foreach (Shape child in shape.GroupItems) children.Add(ShapeOrMark(child));
                result["items"] = children;
            }
            if (Attempt(() => Late.Flag(shape, "HasSmartArt"), false))
                result["text"] = Attempt(() => SmartArtText(shape), "");
            return result;
        }

        /// <summary>
        /// A shape's text, or null when it has none. Every step is read separately, since any of the
        /// COM calls on the way can throw.
        /// </summary>
        private static string Text(Shape shape) {
            // Each gate returns null on failure as well as on false, so the caller leaves out the
            // "text" key.
            if (!Attempt(() => Late.Flag(shape, "HasTextFrame"), false)) return null;
            if (!Attempt(() => Late.Flag(shape.TextFrame, "HasText"), false)) return null;
            return Attempt(() => SlideText.ForModel(shape.TextFrame.TextRange.Text), null);
        }

        /// <summary>
        /// A diagram's text, one line a node, read late-bound through Shape.SmartArt.
        /// </summary>
        private static string SmartArtText(Shape shape) {
            List<string> lines = new List<string>();
            object nodes = Late.Get(Late.Get(shape, "SmartArt"), "AllNodes");
            // The AllNodes collection is read from 1 to Count. A node whose text cannot be read
            // adds an empty line, so there is still one line per node.
            int count = Late.Int(nodes, "Count");
            for (int index = 1; index <= count; index++) {
                object node = Late.Get(nodes, "Item", index);
                lines.Add(Attempt(
                    () => (string)Late.Get(Late.Get(Late.Get(node, "TextFrame2"), "TextRange"), "Text"), ""));
            }
            return string.Join("\n", lines);
        }

        private static List<object> Table(Table table) {
            List<object> rows = new List<object>();
            // Rows and columns are one-based, and each cell becomes a dictionary with a single
            // text entry, "" when unreadable.
            for (int row = 1; row <= table.Rows.Count; row++) {
                List<object> cells = new List<object>();
                for (int column = 1; column <= table.Columns.Count; column++) {
                    // Fresh copies on each pass give the lambda this cell's row and column rather
                    // than the shared loop variables.
                    int r = row, c = column;
                    cells.Add(new Dictionary<string, object> {
                        { "text", Attempt(() => SlideText.ForModel(table.Cell(r, c).Shape.TextFrame.TextRange.Text), "") },
                    });
                }
                rows.Add(cells);
            }
            return rows;
        }

        private static string Notes(Slide slide) {
            return Attempt(() => {
                // Without a notes page the result is "", and any throw inside this block also
                // gives "".
                if (!Late.Flag(slide, "HasNotesPage")) return "";
                Shape body = NotesBody(slide);
                return body == null ? "" : SlideText.ForModel(body.TextFrame.TextRange.Text);
            }, "");
        }

        /// <summary>
        /// The body placeholder of a slide's own notes page. The placeholder is located by type, never
        /// by a name that could be in another language.
        /// </summary>
        public static Shape NotesBody(Slide slide) {
            // The first body placeholder found is returned, or null when there is none. Throws are
            // not caught here, so public callers must handle them.
            foreach (Shape shape in slide.NotesPage.Shapes.Placeholders)
                if (shape.PlaceholderFormat.Type == PpPlaceholderType.ppPlaceholderBody) return shape;
            return null;
        }

        /// <summary>
        /// Each placeholder of a layout with its type, name and position.
        /// </summary>
        private static List<object> Placeholders(Shapes shapes) {
            List<object> result = new List<object>();
            foreach (Shape shape in shapes.Placeholders) {
                result.Add(new Dictionary<string, object> {
                    { "type", SlideVocabulary.Placeholder(Attempt(() => (int)shape.PlaceholderFormat.Type, 0)) },
                    { "name", Attempt(() => shape.Name, "") },
                    { "left", (double)Attempt(() => shape.Left, 0f) },
                    { "top", (double)Attempt(() => shape.Top, 0f) },
                    { "width", (double)Attempt(() => shape.Width, 0f) },
                    { "height", (double)Attempt(() => shape.Height, 0f) },
                });
            }
            return result;
        }

        /// <summary>
        /// The heading and body fonts the theme names, each read from the first font of its set.
        /// The font item is 1-based.
        /// </summary>
        private static IDictionary<string, object> Fonts(Master master) {
            // If Theme or ThemeFontScheme throws, Fonts throws, and Master's Attempt supplies an
            // empty dictionary.
            object fonts = Late.Get(Late.Get(master, "Theme"), "ThemeFontScheme");
            return new Dictionary<string, object> {
                { "headings", Attempt(() => FontName(fonts, "MajorFont"), "") },
                { "body", Attempt(() => FontName(fonts, "MinorFont"), "") },
            };
        }

        private static string FontName(object fonts, string role) {
            return (string)Late.Get(Late.Get(Late.Get(fonts, role), "Item", 1), "Name");
        }

        /// <summary>
        /// The master's theme colors, under the names the vocabulary gives them, each written as hexadecimal.
        /// </summary>
        private static IDictionary<string, object> Colors(Master master) {
            object scheme = Late.Get(Late.Get(master, "Theme"), "ThemeColorScheme");
            Dictionary<string, object> result = new Dictionary<string, object>();
            for (int index = 0; index < SlideVocabulary.ThemeColors.Count; index++) {
                // ThemeColors is zero-based while the scheme's Colors is one-based, so
                // ThemeColors[0] is read from slot 1. A failed slot gives "".
                int slot = index + 1;
                result[SlideVocabulary.ThemeColors[index]] = Attempt(
                    () => SlideVocabulary.Hex(Late.Int(Late.Get(scheme, "Colors", slot), "RGB")), "");
            }
            return result;
        }

        /// <summary>
        /// Reads one value, falling back when the read throws.
        /// </summary>
        private static T Attempt<T>(Func<T> read, T fallback) {
            // Every exception type is caught, COM errors and bad casts alike. The fallback is
            // built before read runs, so a marker dictionary is created even when the read
            // succeeds.
            try { return read(); } catch (Exception) { return fallback; }
        }
    }
}
