/*
 * Carries out one EditOperation at a time on a PowerPoint presentation, choosing the path by the
 * operation's name and returning a dictionary of ids. Most paths find their slide by id through
 * Reading.FindSlide and their shape by scanning that slide's Shapes. They read fields through
 * EditOperation and check them with EditChecks before the deck changes, and any problem the model
 * can correct is thrown as EditRefused with a code and a hint. Made builds the common result of
 * slide id, slide index and shape id, to which some operations add entries. Charts go through
 * ChartSteps and ChartBuilder and are held to the same clock the editor was given.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Rensaren.Driver.Core;
using Rensaren.PowerPointDriver.Core;

namespace Rensaren.PowerPointDriver {
    /// <summary>
    /// Applies one operation of a plan to the open deck. Fields are read through EditOperation, so a
    /// field the model got wrong is refused before PowerPoint is touched; each result says what
    /// the operation made or changed, with the ids of anything it made.
    /// </summary>
    internal sealed class DeckEditor : IDeckEditor {
        /// <summary>
        /// The deck every operation acts on; slide counts for positions are read from it at the
        /// moment of each call, not cached.
        /// </summary>
        private readonly Presentation _deck;
        private readonly Func<TimeSpan> _elapsed;

        /// <param name="elapsed">The edit's clock, which a chart's build is held to as well.</param>
        public DeckEditor(Presentation deck, Func<TimeSpan> elapsed) {
            _deck = deck;
            _elapsed = elapsed;
        }

        /// <summary>
        /// Unknown names still reach the default case, so a change to EditOps needs a case here as
        /// well as in EditRunner.
        /// </summary>
        public IDictionary<string, object> Apply(EditOperation operation) {
            switch (operation.Op) {
                case EditOps.AddSlide: return AddSlide(operation);
                case EditOps.DeleteSlide: {
                    Slide slide = FindSlide(operation);
                    // The id is read before Delete, since a deleted slide can no longer be asked
                    // for it; for the same reason the result holds only the id and no index.
                    int id = slide.SlideID;
                    slide.Delete();
                    return new Dictionary<string, object> { { "slideId", (double)id } };
                }
                case EditOps.MoveSlide: {
                    Slide slide = FindSlide(operation);
                    // A moved slide's position runs from 1 to the current count; with 5 slides, 1
                    // to 5 are accepted and 6 is refused.
                    slide.MoveTo(Position(operation, _deck.Slides.Count));
                    return Made(slide, null);
                }
                case EditOps.SetText: {
                    Slide slide;
                    Shape shape = TextShape(operation, out slide);
                    // The shape's whole text is replaced, not appended to.
                    shape.TextFrame.TextRange.Text = SlideText.ForPowerPoint(operation.Text("text"));
                    return Made(slide, shape);
                }
                case EditOps.ReplaceText: return ReplaceText(operation);
                case EditOps.SetNotes: {
                    Slide slide = FindSlide(operation);
                    Shape body = Reading.NotesBody(slide);
                    // Some slides lack a notes placeholder, which Reading.NotesBody reports as
                    // null.
                    if (body == null) throw new EditRefused(EditCodes.NotFound, "The slide has no notes body to write to");
                    body.TextFrame.TextRange.Text = SlideText.ForPowerPoint(operation.Text("text"));
                    return Made(slide, null);
                }
                case EditOps.AddTextBox: {
                    Slide slide = FindSlide(operation);
                    // The text is read before AddTextbox, and the size fields are checked as its
                    // arguments, so a bad field is refused before any box exists.
                    string text = operation.Text("text");
                    Shape box = slide.Shapes.AddTextbox(OfficeValues.TextHorizontal,
                        Left(operation), Top(operation), Width(operation), Height(operation));
                    box.TextFrame.TextRange.Text = SlideText.ForPowerPoint(text);
                    return Made(slide, box);
                }
                case EditOps.AddShape: {
                    Slide slide = FindSlide(operation);
                    int kind = OfficeValues.AutoShape(operation.Text("kind"));
                    string text = operation.OptionalText("text");
                    Shape shape = slide.Shapes.AddShape(kind, Left(operation), Top(operation), Width(operation), Height(operation));
                    // Without text the new shape is left empty rather than given an empty string.
                    if (text != null) shape.TextFrame.TextRange.Text = SlideText.ForPowerPoint(text);
                    return Made(slide, shape);
                }
                case EditOps.AddConnector: return AddConnector(operation);
                case EditOps.PlaceShape: return PlaceShape(operation);
                case EditOps.DeleteShape: {
                    Slide slide = FindSlide(operation);
                    Shape shape = FindShape(slide, operation.Int("shapeId"));
                    // As with slides, the id is taken before Delete removes the shape.
                    int id = shape.Id;
                    shape.Delete();
                    return new Dictionary<string, object> { { "slideId", (double)slide.SlideID }, { "shapeId", (double)id } };
                }
                case EditOps.AddTable: return AddTable(operation);
                case EditOps.SetTableCell: return SetTableCell(operation);
                case EditOps.AddPicture: {
                    Slide slide = FindSlide(operation);
                    string path = operation.Text("path");
                    EditChecks.PicturePath(path);
                    // Without a width and height PowerPoint takes the picture's own size, which -1 asks.
                    double? width = operation.OptionalNumber("width"), height = operation.OptionalNumber("height");
                    // A missing side is checked as 1 so only the given side is judged; width 200
                    // alone gives Size(200, 1) and passes -1 for the height.
                    if (width.HasValue || height.HasValue) EditChecks.Size(width ?? 1, height ?? 1);
                    // The trimmed path is embedded, not linked: LinkToFile is false and
                    // SaveWithDocument true.
                    Shape picture = slide.Shapes.AddPicture(path.Trim(), OfficeValues.False, OfficeValues.True,
                        Left(operation), Top(operation), (float)(width ?? -1), (float)(height ?? -1));
                    return Made(slide, picture);
                }
                case EditOps.AddChart: return AddChart(operation);
                default:
                    // EditRunner turns unknown names away before any operation runs.
                    throw new EditRefused(EditCodes.Invalid, "Unknown operation " + operation.Op);
            }
        }

        private IDictionary<string, object> AddSlide(EditOperation operation) {
            string name = operation.Text("layout");
            // A new slide may go one past the end; with 4 slides the position runs from 1 to 5,
            // and leaving it out appends at 5.
            int index = operation.Has("position") ? Position(operation, _deck.Slides.Count + 1) : _deck.Slides.Count + 1;
            CustomLayout layout = null;
            // Layouts are searched across every design; the first exact, case-sensitive name match
            // wins and later ones with the same name are ignored.
            foreach (Design design in _deck.Designs)
                foreach (CustomLayout candidate in design.SlideMaster.CustomLayouts)
                    if (layout == null && candidate.Name == name) layout = candidate;
            if (layout == null)
                throw new EditRefused(EditCodes.NotFound, "No layout named " + name + ". Read the template for the layouts there are");
            return Made(_deck.Slides.AddSlide(index, layout), null);
        }

        /// <summary>
        /// The quote must stand exactly once in the text the model was shown, so the change lands
        /// where the model meant it.
        /// </summary>
        private IDictionary<string, object> ReplaceText(EditOperation operation) {
            Slide slide;
            Shape shape = TextShape(operation, out slide);
            string quote = operation.Text("quote");
            string replacement = operation.Text("text");
            SlideText.CheckQuote(quote);
            // Occurrences are counted in the ForModel form of the text, the form the model reads,
            // so zero and many are told apart with their own messages.
            int count = EditChecks.Occurrences(SlideText.ForModel(shape.TextFrame.TextRange.Text), quote);
            if (count == 0)
                throw new EditRefused(EditCodes.TextMismatch, "The quote is not in the shape's text. Read the slide again");
            if (count > 1)
                throw new EditRefused(EditCodes.TextMismatch, "The quote stands " + count + " times in the shape's text; quote more of it");
            shape.TextFrame.TextRange.Replace(quote, SlideText.ForPowerPoint(replacement));
            return Made(slide, shape);
        }

        private IDictionary<string, object> AddConnector(EditOperation operation) {
            Slide slide = FindSlide(operation);
            Shape from = FindShape(slide, operation.Int("fromShapeId"));
            Shape to = FindShape(slide, operation.Int("toShapeId"));
            // By default the connector is a straight line with an arrowhead at its end.
            bool elbow = operation.OptionalFlag("elbow") ?? false;
            bool arrow = operation.OptionalFlag("arrow") ?? true;
            // The zero coordinates only make the line; gluing both ends sets where it actually
            // runs.
            Shape line = slide.Shapes.AddConnector(elbow ? OfficeValues.ConnectorElbow : OfficeValues.ConnectorStraight, 0, 0, 0, 0);
            // Both ends are glued to the shapes' first sites, and PowerPoint then picks the sites
            // nearest each other, so the line follows the shapes when they move.
            line.ConnectorFormat.BeginConnect(from, 1);
            line.ConnectorFormat.EndConnect(to, 1);
            line.RerouteConnections();
            if (arrow) line.Line.EndArrowheadStyle = OfficeValues.ArrowheadTriangle;
            return Made(slide, line);
        }

        /// <summary>Moves or sizes a shape; a field left out keeps what the shape has.</summary>
        private IDictionary<string, object> PlaceShape(EditOperation operation) {
            Slide slide = FindSlide(operation);
            Shape shape = FindShape(slide, operation.Int("shapeId"));
            double? left = operation.OptionalNumber("left"), top = operation.OptionalNumber("top");
            double? width = operation.OptionalNumber("width"), height = operation.OptionalNumber("height");
            // An operation that names none of the four fields would change nothing, so it is
            // refused.
            if (left == null && top == null && width == null && height == null)
                throw new EditRefused(EditCodes.Invalid, "place_shape needs left, top, width or height");
            // A missing side is filled from the shape's current size, so width 0 alone is still
            // refused while the height keeps its value.
            EditChecks.Size(width ?? shape.Width, height ?? shape.Height);
            if (left.HasValue) shape.Left = (float)left.Value;
            if (top.HasValue) shape.Top = (float)top.Value;
            if (width.HasValue) shape.Width = (float)width.Value;
            if (height.HasValue) shape.Height = (float)height.Value;
            IDictionary<string, object> result = Made(slide, shape);
            // The four values are read back from the shape after setting, so the result shows what
            // PowerPoint applied.
            result["left"] = (double)shape.Left;
            result["top"] = (double)shape.Top;
            result["width"] = (double)shape.Width;
            result["height"] = (double)shape.Height;
            return result;
        }

        private IDictionary<string, object> AddTable(EditOperation operation) {
            Slide slide = FindSlide(operation);
            // The column count comes from the first row, while filling uses each row's own length.
            IList<IList<string>> rows = EditChecks.Rows(operation.List("rows"));
            Shape shape = slide.Shapes.AddTable(rows.Count, rows[0].Count,
                Left(operation), Top(operation), Width(operation), Height(operation));
            Table table = shape.Table;
            // Rows and columns are 1-based.
            for (int row = 0; row < rows.Count; row++)
                for (int column = 0; column < rows[row].Count; column++)
                    table.Cell(row + 1, column + 1).Shape.TextFrame.TextRange.Text = SlideText.ForPowerPoint(rows[row][column]);
            return Made(slide, shape);
        }

        private IDictionary<string, object> SetTableCell(EditOperation operation) {
            Slide slide = FindSlide(operation);
            Shape shape = FindShape(slide, operation.Int("shapeId"));
            int row = operation.Int("row"), column = operation.Int("column");
            string text = operation.Text("text");
            // HasTextFrame and HasTable are read late-bound through Late.Flag rather than through
            // the typed Shape.
            if (!Late.Flag(shape, "HasTable"))
                throw new EditRefused(EditCodes.Invalid, "Shape " + shape.Id + " is not a table");
            Table table = shape.Table;
            // Rows and columns are 1-based; a 3 by 2 table accepts row 3, column 2 and refuses row
            // 0 or column 3.
            if (row < 1 || row > table.Rows.Count || column < 1 || column > table.Columns.Count)
                throw new EditRefused(EditCodes.NotFound, "The table has no cell at row " + row + ", column " + column
                    + "; it has " + table.Rows.Count + " rows and " + table.Columns.Count + " columns");
            table.Cell(row, column).Shape.TextFrame.TextRange.Text = SlideText.ForPowerPoint(text);
            IDictionary<string, object> result = Made(slide, shape);
            result["row"] = (double)row;
            result["column"] = (double)column;
            return result;
        }

        private IDictionary<string, object> AddChart(EditOperation operation) {
            Slide slide = FindSlide(operation);
            ChartRequest request = ChartRequest.Parse(operation);
            ChartSteps steps = new ChartSteps(slide, Left(operation), Top(operation), Width(operation), Height(operation));
            // ChartBuilder is given a check that turns true once the edit's clock passes
            // EditRunner.BatchTime.
            ChartBuilder.Build(request, steps, () => _elapsed() > EditRunner.BatchTime);
            // steps.Shape is the chart shape that ChartSteps.Create made during the build.
            return Made(slide, steps.Shape);
        }

        /// <summary>A slide by its id; an id not there is the model's to correct, so it is refused, not failed.</summary>
        private Slide FindSlide(EditOperation operation) {
            int id = operation.Int("slideId");
            // Reading.FindSlide reports a missing id as HubRequestException; its message is kept
            // but recast as NotFound so the model can retry with a current id.
            try {
                return Reading.FindSlide(_deck, id);
            } catch (HubRequestException missing) {
                throw new EditRefused(EditCodes.NotFound, missing.Message);
            }
        }

        private static Shape FindShape(Slide slide, int id) {
            // Only the slide's own Shapes collection is scanned, one shape at a time, until the
            // first matching id.
            foreach (Shape shape in slide.Shapes)
                if (shape.Id == id) return shape;
            throw new EditRefused(EditCodes.NotFound, "No shape with id " + id + " on slide " + slide.SlideID + ". Read the slide again for current ids");
        }

        /// <summary>A shape whose text can be written: one with a text frame.</summary>
        private Shape TextShape(EditOperation operation, out Slide slide) {
            slide = FindSlide(operation);
            Shape shape = FindShape(slide, operation.Int("shapeId"));
            // Shapes without a text frame, such as tables and pictures, are turned away before any
            // write.
            if (!Late.Flag(shape, "HasTextFrame"))
                throw new EditRefused(EditCodes.Invalid, "Shape " + shape.Id + " holds no text; a table's cells take set_table_cell");
            return shape;
        }

        /// <summary>A 1-based place among the slides, from 1 up to last.</summary>
        private static int Position(EditOperation operation, int last) {
            int position = operation.Int("position");
            // The range is inclusive at both ends; callers pass Count for moves and Count + 1 for
            // new slides.
            if (position < 1 || position > last)
                throw new EditRefused(EditCodes.Invalid, "position must be between 1 and " + last);
            return position;
        }

        /// <summary>
        /// Left and top are taken as given, with no range check, so a shape may be placed partly
        /// off the slide.
        /// </summary>
        private static float Left(EditOperation operation) { return (float)operation.Number("left"); }

        private static float Top(EditOperation operation) { return (float)operation.Number("top"); }

        /// <summary>A new shape's width, which must be positive, as its height must.</summary>
        private static float Width(EditOperation operation) {
            double width = operation.Number("width");
            // The other side is passed as 1 so Size judges the width alone; Height does the same
            // in the other order.
            EditChecks.Size(width, 1);
            return (float)width;
        }

        private static float Height(EditOperation operation) {
            double height = operation.Number("height");
            EditChecks.Size(1, height);
            return (float)height;
        }

        /// <summary>What an operation made or changed, by id: the slide, and the shape where there is one.</summary>
        private static IDictionary<string, object> Made(Slide slide, Shape shape) {
            // Ids and the index are stored as doubles, and the index is the slide's 1-based place
            // when the result is made.
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (slide != null) {
                result["slideId"] = (double)slide.SlideID;
                result["index"] = (double)slide.SlideIndex;
            }
            // Without a shape, as for moved slides or notes, the result has no shapeId entry.
            if (shape != null) result["shapeId"] = (double)shape.Id;
            return result;
        }
    }
}
