// Stand-in for PowerPoint: reads a presentation from the small text files in samples/, one
// statement a line, in place of a .pptx. See samples/quarterly.txt for every statement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Rensaren.PowerPointStandIn {
    /// <summary>
    /// Builds a Deck from a line-based text file rather than a .pptx. Each line's first word picks
    /// a statement, and later statements add to the design, layout, slide or shape created last, so
    /// fonts, colors and layout need an earlier design, and shape needs an earlier slide. Any
    /// failure is thrown again as a FormatException carrying the file name and the line number.
    /// </summary>
    public static class DeckFile {
        /// <summary>Office's placeholder type numbers, by the words the sample files use.</summary>
        public static readonly Dictionary<string, int> Placeholders = new Dictionary<string, int> {
            { "title", 1 }, { "body", 2 }, { "center_title", 3 }, { "subtitle", 4 }, { "object", 7 },
            { "chart", 8 }, { "table", 12 }, { "slide_number", 13 }, { "footer", 15 }, { "date", 16 },
            { "picture", 18 },
        };

        /// <summary>Office's shape type numbers, by the words the sample files use.</summary>
        public static readonly Dictionary<string, int> Kinds = new Dictionary<string, int> {
            { "shape", 1 }, { "chart", 3 }, { "line", 9 }, { "picture", 13 }, { "placeholder", 14 },
            { "text_box", 17 }, { "table", 19 },
        };

        public static Deck Load(App app, string file) {
            string full = Path.GetFullPath(file);
            Deck deck = new Deck(app, Path.GetFileName(full), Path.GetDirectoryName(full), full);
            DeckDesign design = null;
            DeckLayout layout = null;
            DeckSlide slide = null;
            DeckShape shape = null;
            int number = 0;
            foreach (string raw in File.ReadAllLines(full)) {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int space = line.IndexOf(' ');
                string word = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                try {
                    switch (word) {
                        case "size":
                            string[] size = rest.Split(' ');
                            deck.SlideWidth = Number(size[0]);
                            deck.SlideHeight = Number(size[1]);
                            break;
                        case "design":
                            design = new DeckDesign(rest);
                            deck.DesignItems.Items.Add(design);
                            break;
                        case "fonts":
                            string[] fonts = rest.Split(';');
                            design.Theme.Headings = fonts[0].Trim();
                            design.Theme.Body = fonts[1].Trim();
                            break;
                        case "colors":
                            string[] colors = rest.Split(' ');
                            for (int i = 0; i < 12; i++) {
                                // PowerPoint keeps red in the low byte; the file writes RRGGBB.
                                int rgb = int.Parse(colors[i], NumberStyles.HexNumber);
                                design.Theme.Rgb[i] = ((rgb & 0xff) << 16) | (rgb & 0xff00) | ((rgb >> 16) & 0xff);
                            }
                            break;
                        case "layout":
                            layout = new DeckLayout(design, rest);
                            design.Layouts.Items.Add(layout);
                            break;
                        case "placeholder":
                            string[] p = rest.Split(new[] { ' ' }, 6);
                            DeckShape holder = new DeckShape(null, layout.ShapeItems.Count + 2, 14, p[5]) {
                                PlaceholderKind = Placeholders[p[0]],
                                Left = Number(p[1]), Top = Number(p[2]), Width = Number(p[3]), Height = Number(p[4]),
                            };
                            layout.ShapeItems.Items.Add(holder);
                            break;
                        case "slide":
                            slide = new DeckSlide(deck, deck.NextSlideId++, deck.Layout(rest));
                            deck.SlideItems.Items.Add(slide);
                            shape = null;
                            break;
                        case "shape":
                            string[] s = rest.Split(new[] { ' ' }, 6);
                            string[] kind = s[0].Split(':');
                            shape = slide.Add(Kinds[kind[0]], s[5], Number(s[1]), Number(s[2]), Number(s[3]), Number(s[4]));
                            if (kind.Length > 1) shape.PlaceholderKind = Placeholders[kind[1]];
                            // Pictures, lines, tables and charts hold no text of their own.
                            if (shape.Type == 3 || shape.Type == 9 || shape.Type == 13 || shape.Type == 19) shape.Text = null;
                            break;
                        case "text":
                            shape.Text = Paragraphs(rest);
                            break;
                        case "alt":
                            shape.AlternativeText = rest;
                            break;
                        case "row":
                            if (shape.TableItem == null) shape.TableItem = new DeckTable(slide, 0, 0);
                            List<DeckShape> cells = new List<DeckShape>();
                            foreach (string cell in rest.Split('|'))
                                cells.Add(new DeckShape(slide, 0, 1, "Cell") { Text = Paragraphs(cell.Trim()), Placed = true });
                            shape.TableItem.Cells.Add(cells);
                            break;
                        case "chart":
                            int split = rest.IndexOf(' ');
                            shape.ChartItem = new DeckChart(shape) {
                                ChartType = int.Parse(split < 0 ? rest : rest.Substring(0, split), CultureInfo.InvariantCulture),
                                Title = split < 0 ? null : rest.Substring(split + 1),
                            };
                            break;
                        case "notes":
                            slide.Notes.Body.Text = Paragraphs(rest);
                            break;
                        case "hidden":
                            slide.Transition.Hidden = -1;
                            break;
                        default:
                            throw new FormatException("unknown statement " + word);
                    }
                } catch (Exception error) {
                    throw new FormatException(file + ":" + number + ": " + error.Message, error);
                }
            }
            deck.Window.Current = deck.SlideItems.Items.FirstOrDefault();
            deck.Loaded = true;
            return deck;
        }

        /// <summary>A file writes a paragraph break as \n; PowerPoint keeps it as "\r".</summary>
        public static string Paragraphs(string text) { return text.Replace("\\n", "\r"); }

        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
    }
}
