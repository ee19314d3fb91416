// Stand-in for PowerPoint: a presentation held in memory behind the interop interfaces the add-in
// is built against. The members that are not on those interfaces (Type, HasTable, Hidden, Theme…)
// are the ones the add-in reaches late-bound, by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace Rensaren.PowerPointStandIn {
    /// <summary>A list behind one of PowerPoint's 1-based collections.</summary>
    public class Many<T> : IEnumerable {
        public readonly List<T> Items = new List<T>();
        public Many() { }
        public Many(IEnumerable<T> items) { Items.AddRange(items); }
        public int Count { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public sealed class DeckList : Many<Deck>, PP.Presentations { }

    public sealed class WindowList : Many<DeckWindow>, PP.DocumentWindows {
        public WindowList(IEnumerable<DeckWindow> windows) : base(windows) { }
        public PP.DocumentWindow this[int index] { get { return Items[index - 1]; } }
    }

    public sealed class SlideList : Many<DeckSlide>, PP.Slides, PP.SlideRange {
        private readonly Deck _deck;
        public SlideList(Deck deck) { _deck = deck; }
        public SlideList(IEnumerable<DeckSlide> slides) : base(slides) { }
        public PP.Slide this[int index] { get { return Items[index - 1]; } }
        public PP.Shapes Shapes { get { return Items[0].Shapes; } }

        public PP.Slide FindBySlideID(int slideId) {
            DeckSlide slide = Items.Find(s => s.SlideID == slideId);
            // PowerPoint fails the call for an id it does not hold.
            if (slide == null) throw new ArgumentException("Item " + slideId + " not found in the Slides collection.");
            return slide;
        }

        /// <summary>A new slide takes its layout's placeholders, empty.</summary>
        public PP.Slide AddSlide(int index, PP.CustomLayout layout) {
            if (index < 1 || index > Items.Count + 1) throw new ArgumentOutOfRangeException("Index");
            DeckLayout from = (DeckLayout)layout;
            DeckSlide slide = new DeckSlide(_deck, _deck.NextSlideId++, from);
            foreach (DeckShape holder in from.ShapeItems.Items)
                slide.Add(14, holder.Name, holder.Left, holder.Top, holder.Width, holder.Height).PlaceholderKind = holder.PlaceholderKind;
            Items.Insert(index - 1, slide);
            _deck.Record("added slide " + slide.SlideID + " (" + from.Name + ")");
            return slide;
        }
    }

    public sealed class ShapeList : Many<DeckShape>, PP.Shapes, PP.ShapeRange, PP.Placeholders, PP.GroupShapes {
        /// <summary>The slide shapes are added to; null for shapes that only list others.</summary>
        private readonly DeckSlide _slide;
        public ShapeList(DeckSlide slide) { _slide = slide; }
        public ShapeList(IEnumerable<DeckShape> shapes) : base(shapes) { }
        public PP.Placeholders Placeholders { get { return new ShapeList(Items.Where(s => s.PlaceholderKind != 0)); } }

        public PP.Shape AddTextbox(int orientation, float left, float top, float width, float height) {
            // The orientation argument is ignored here, so every text box comes out the same way,
            // unlike PowerPoint, which sets the new box's text direction from it.
            return Added(_slide.Add(17, "TextBox", left, top, width, height));
        }

        public PP.Shape AddShape(int type, float left, float top, float width, float height) {
            DeckShape shape = _slide.Add(1, "AutoShape", left, top, width, height);
            shape.AutoShapeType = type;
            return Added(shape);
        }

        public PP.Shape AddConnector(int type, float beginX, float beginY, float endX, float endY) {
            // Only Office's elbow connector, type 2, is told apart here, and a curved connector is
            // kept like a straight one, unlike PowerPoint, which draws each connector type as
            // asked.
            DeckShape shape = _slide.Add(9, "Connector", Math.Min(beginX, endX), Math.Min(beginY, endY),
                Math.Abs(endX - beginX), Math.Abs(endY - beginY), false);
            shape.Connector = new Connector(shape) { Elbow = type == 2 };
            return Added(shape);
        }

        public PP.Shape AddTable(int rows, int columns, float left, float top, float width, float height) {
            DeckShape shape = _slide.Add(19, "Table", left, top, width, height, false);
            shape.TableItem = new DeckTable(_slide, rows, columns);
            return Added(shape);
        }

        /// <summary>
        /// Reads the picture as PowerPoint would, which fails for a file not there. A Windows path's
        /// drive is taken as this machine's root, so "C:\pictures\a.png" is /pictures/a.png.
        /// </summary>
        public PP.Shape AddPicture(string fileName, int linkToFile, int saveWithDocument, float left, float top, float width, float height) {
            string local = fileName.Length > 2 && fileName[1] == ':' ? fileName.Substring(2).Replace('\\', '/') : fileName;
            using (Image image = Image.FromFile(local)) {
                // -1 asks for the picture's own size, in points.
                if (width < 0) width = image.Width * 72f / image.HorizontalResolution;
                if (height < 0) height = image.Height * 72f / image.VerticalResolution;
            }
            DeckShape shape = _slide.Add(13, "Picture", left, top, width, height, false);
            shape.AlternativeText = Path.GetFileName(local);
            return Added(shape);
        }

        public PP.Shape AddChart2(int style, int type, float left, float top, float width, float height, bool newLayout) {
            // The style and newLayout arguments are ignored here, unlike PowerPoint, which applies
            // the asked chart style and layout to the new chart.
            DeckShape shape = _slide.Add(3, "Chart", left, top, width, height, false);
            shape.ChartItem = new DeckChart(shape) { ChartType = type };
            return Added(shape);
        }

        private PP.Shape Added(DeckShape shape) {
            _slide.Deck.Record("added " + shape.Name + " (shape " + shape.Id + ") on slide " + _slide.SlideID);
            return shape;
        }
    }

    public sealed class DesignList : Many<DeckDesign>, PP.Designs { }

    public sealed class LayoutList : Many<DeckLayout>, PP.CustomLayouts { }

    public sealed class Counted : PP.Rows, PP.Columns {
        private readonly Func<int> _count;
        public Counted(Func<int> count) { _count = count; }
        public int Count { get { return _count(); } }
    }

    /// <summary>One open presentation.</summary>
    public sealed class Deck : PP.Presentation, PP.PageSetup {
        public Deck(App app, string name, string path, string fullName) {
            Application = app;
            Name = name;
            Path = path;
            FullName = fullName;
            SlideItems = new SlideList(this);
            Window = new DeckWindow(this);
        }

        public App Application { get; private set; }
        public string Name { get; set; }
        public string Path { get; private set; }
        public string FullName { get; private set; }
        public readonly SlideList SlideItems;
        public readonly DesignList DesignItems = new DesignList();
        public DeckWindow Window { get; private set; }
        public float SlideWidth { get; set; } = 960;
        public float SlideHeight { get; set; } = 540;
        /// <summary>PowerPoint numbers a deck's slides from 256 and never hands an id out twice.</summary>
        public int NextSlideId = 256;

        public PP.Slides Slides { get { return SlideItems; } }
        public PP.Designs Designs { get { return DesignItems; } }
        public PP.PageSetup PageSetup { get { return this; } }
        public PP.DocumentWindows Windows { get { return new WindowList(new[] { Window }); } }

        /// <summary>Set once the file is read: from then on every change goes on PowerPoint's Undo.</summary>
        public bool Loaded;

        public void Record(string change) {
            if (Loaded) Application.Record(Name + ": " + change);
        }

        public DeckLayout Layout(string name) {
            foreach (DeckDesign design in DesignItems.Items)
                foreach (DeckLayout layout in design.Layouts.Items)
                    if (layout.Name == name) return layout;
            throw new ArgumentException("No layout named " + name);
        }
    }

    public sealed class DeckWindow : PP.DocumentWindow, PP.View, PP.Selection {
        public DeckWindow(Deck deck) { Deck = deck; }

        public Deck Deck { get; private set; }
        /// <summary>The slide the view shows, or null when the deck has none.</summary>
        public DeckSlide Current;
        public PP.PpSelectionType Type { get; set; }
        public List<DeckSlide> SelectedSlides = new List<DeckSlide>();
        public List<DeckShape> SelectedShapes = new List<DeckShape>();
        public string SelectedText = "";

        public PP.View View { get { return this; } }
        public PP.Selection Selection { get { return this; } }
        public object Slide { get { return Current; } }
        public PP.SlideRange SlideRange { get { return new SlideList(SelectedSlides); } }
        public PP.ShapeRange ShapeRange { get { return new ShapeList(SelectedShapes); } }
        public PP.TextRange TextRange { get { return new Fragment(SelectedText); } }
    }

    /// <summary>A piece of text apart from any shape: what is selected, or what a Replace put in.</summary>
    public sealed class Fragment : PP.TextRange {
        public Fragment(string text) { Text = text; }
        public string Text { get; set; }

        public PP.TextRange Replace(string findWhat, string replaceWhat) {
            int at = Text.IndexOf(findWhat, StringComparison.Ordinal);
            if (at < 0) return null;
            Text = Text.Substring(0, at) + replaceWhat + Text.Substring(at + findWhat.Length);
            return new Fragment(replaceWhat);
        }
    }

    public sealed class DeckDesign : PP.Design, PP.Master {
        public DeckDesign(string name) { Name = name; Theme = new Theme(); }
        public string Name { get; private set; }
        public readonly LayoutList Layouts = new LayoutList();
        public PP.Master SlideMaster { get { return this; } }
        public PP.CustomLayouts CustomLayouts { get { return Layouts; } }
        /// <summary>Read late-bound by the add-in.</summary>
        public Theme Theme { get; private set; }
    }

    /// <summary>A master's theme: its fonts and its twelve colours, each kept with red in the low byte.</summary>
    public sealed class Theme {
        public string Headings = "Calibri Light";
        public string Body = "Calibri";
        public int[] Rgb = new int[12];
        public Theme ThemeFontScheme { get { return this; } }
        public Theme ThemeColorScheme { get { return this; } }
        public FontSet MajorFont { get { return new FontSet(Headings); } }
        public FontSet MinorFont { get { return new FontSet(Body); } }
        public ThemeColor Colors(int index) { return new ThemeColor(Rgb[index - 1]); }
    }

    public sealed class FontSet {
        private readonly string _name;
        public FontSet(string name) { _name = name; }
        public ThemeFont Item(int index) {
            if (index != 1) throw new ArgumentOutOfRangeException("index");
            return new ThemeFont { Name = _name };
        }
    }

    public sealed class ThemeFont { public string Name { get; set; } }

    public sealed class ThemeColor {
        public ThemeColor(int rgb) { RGB = rgb; }
        public int RGB { get; private set; }
    }

    public sealed class DeckLayout : PP.CustomLayout {
        public DeckLayout(DeckDesign design, string name) { Design = design; Name = name; }
        public DeckDesign Design { get; private set; }
        public string Name { get; private set; }
        public int Index { get { return Design.Layouts.Items.IndexOf(this) + 1; } }
        public readonly ShapeList ShapeItems = new ShapeList((DeckSlide)null);
        public PP.Shapes Shapes { get { return ShapeItems; } }
    }

    public sealed class DeckSlide : PP.Slide {
        public DeckSlide(Deck deck, int id, DeckLayout layout) {
            Deck = deck;
            SlideID = id;
            Layout = layout;
            ShapeItems = new ShapeList(this);
            Notes = new NotesPage(this);
        }

        public Deck Deck { get; private set; }
        public int SlideID { get; private set; }
        public DeckLayout Layout;
        public readonly ShapeList ShapeItems;
        public NotesPage Notes { get; private set; }
        public int NextShapeId = 2;
        public readonly Transition Transition = new Transition();

        public int SlideIndex { get { return Deck.SlideItems.Items.IndexOf(this) + 1; } }
        public PP.CustomLayout CustomLayout { get { return Layout; } }
        public PP.SlideShowTransition SlideShowTransition { get { return Transition; } }
        public PP.Shapes Shapes { get { return ShapeItems; } }
        public PP.SlideRange NotesPage { get { return Notes; } }
        /// <summary>Read late-bound: every slide here has its notes page.</summary>
        public int HasNotesPage { get { return -1; } }

        /// <summary>Stands in for the renderer: a blank PNG of the asked size.</summary>
        public void Export(string fileName, string filterName, int scaleWidth, int scaleHeight) {
            if (filterName != "PNG") throw new ArgumentException("Only PNG is exported here");
            // Only the PNG filter is accepted here and anything else throws, unlike PowerPoint,
            // whose slide Export also writes other graphic filters such as JPG and GIF.
            using (Bitmap image = new Bitmap(scaleWidth, scaleHeight)) {
                using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.White);
                image.Save(fileName, ImageFormat.Png);
            }
        }

        public void Delete() {
            Deck.SlideItems.Items.Remove(this);
            if (Deck.Window.Current == this) Deck.Window.Current = Deck.SlideItems.Items.FirstOrDefault();
            Deck.Record("deleted slide " + SlideID);
        }

        public void MoveTo(int position) {
            if (position < 1 || position > Deck.SlideItems.Count) throw new ArgumentOutOfRangeException("toPos");
            Deck.SlideItems.Items.Remove(this);
            Deck.SlideItems.Items.Insert(position - 1, this);
            Deck.Record("moved slide " + SlideID + " to " + position);
        }

        /// <summary>A new shape is named as PowerPoint names one: its kind and a number.</summary>
        public DeckShape Add(int type, string name, float left, float top, float width, float height, bool hasText = true) {
            int id = NextShapeId++;
            if (name.IndexOf(' ') < 0) name += " " + (id - 1).ToString(CultureInfo.InvariantCulture);
            DeckShape shape = new DeckShape(this, id, type, name) {
                Left = left, Top = top, Width = width, Height = height, Text = hasText ? "" : null,
            };
            ShapeItems.Items.Add(shape);
            shape.Placed = true;
            return shape;
        }

        public DeckShape FindShape(int id) { return ShapeItems.Items.Find(s => s.Id == id); }
    }

    /// <summary>Its Hidden flag is read late-bound, as Office's -1 or 0.</summary>
    public sealed class Transition : PP.SlideShowTransition {
        public int Hidden { get; set; }
    }

    /// <summary>A slide's notes page: one body placeholder holding the notes text.</summary>
    public sealed class NotesPage : Many<object>, PP.SlideRange {
        public NotesPage(DeckSlide slide) {
            Body = new DeckShape(slide, 2, 14, "Notes Placeholder 2") { PlaceholderKind = 2, Placed = true };
        }
        public DeckShape Body { get; private set; }
        public PP.Shapes Shapes { get { return new ShapeList(new[] { Body }); } }
    }

    /// <summary>One shape; a table's cell is one too.</summary>
    public sealed class DeckShape : PP.Shape, PP.PlaceholderFormat, PP.TextFrame, PP.TextRange {
        public DeckShape(DeckSlide slide, int id, int type, string name) {
            Slide = slide;
            Id = id;
            Type = type;
            Name = name;
        }

        public DeckSlide Slide { get; private set; }
        public int Id { get; private set; }
        /// <summary>Office's shape type number, read late-bound.</summary>
        public int Type { get; set; }
        public string Name { get; set; }
        private float _left, _top, _width, _height;
        public float Left { get { return _left; } set { _left = value; Changed("left"); } }
        public float Top { get { return _top; } set { _top = value; Changed("top"); } }
        public float Width { get { return _width; } set { _width = value; Changed("width"); } }
        public float Height { get { return _height; } set { _height = value; Changed("height"); } }
        public string AlternativeText { get; set; } = "";
        /// <summary>Office's AutoShape number, for shapes added as one.</summary>
        public int AutoShapeType;
        public Connector Connector;
        public LineFormat LineItem = new LineFormat();
        /// <summary>The placeholder type, 0 for a shape that is none.</summary>
        public int PlaceholderKind;
        /// <summary>PowerPoint's text, paragraphs ended by "\r"; null for a shape with no text frame.</summary>
        private string _text = "";
        public string Text { get { return _text; } set { _text = value; Changed("text"); } }
        public DeckTable TableItem;
        public DeckChart ChartItem;

        public int HasTextFrame { get { return Text != null ? -1 : 0; } }
        public int HasText { get { return string.IsNullOrEmpty(Text) ? 0 : -1; } }
        public int HasTable { get { return TableItem != null ? -1 : 0; } }
        public int HasChart { get { return ChartItem != null ? -1 : 0; } }
        /// <summary>
        /// Fixed at 0 here, so no shape ever reports SmartArt, unlike PowerPoint, where a SmartArt
        /// graphic gives -1.
        /// </summary>
        public int HasSmartArt { get { return 0; } }

        public PP.PlaceholderFormat PlaceholderFormat {
            get {
                if (PlaceholderKind == 0) throw new InvalidOperationException("This shape is not a placeholder.");
                return this;
            }
        }
        PP.PpPlaceholderType PP.PlaceholderFormat.Type { get { return (PP.PpPlaceholderType)PlaceholderKind; } }

        public PP.TextFrame TextFrame {
            get {
                if (Text == null) throw new InvalidOperationException("This shape has no text frame.");
                return this;
            }
        }
        public PP.TextRange TextRange { get { return this; } }

        public PP.Table Table {
            get {
                if (TableItem == null) throw new InvalidOperationException("This shape is not a table.");
                return TableItem;
            }
        }

        public PP.Chart Chart {
            get {
                if (ChartItem == null) throw new InvalidOperationException("This shape is not a chart.");
                return ChartItem;
            }
        }

        public PP.GroupShapes GroupItems { get { throw new InvalidOperationException("This shape is not a group."); } }

        public PP.ConnectorFormat ConnectorFormat {
            get {
                if (Connector == null) throw new InvalidOperationException("This shape is not a connector.");
                return Connector;
            }
        }

        public PP.LineFormat Line { get { return LineItem; } }

        /// <summary>The first occurrence replaced, as PowerPoint's Replace does; null when there is none.</summary>
        public PP.TextRange Replace(string findWhat, string replaceWhat) {
            // Matching here is ordinal and so always case-sensitive, unlike PowerPoint's Replace,
            // which ignores case unless MatchCase is asked for.
            int at = Text.IndexOf(findWhat, StringComparison.Ordinal);
            if (at < 0) return null;
            Text = Text.Substring(0, at) + replaceWhat + Text.Substring(at + findWhat.Length);
            return new Fragment(replaceWhat);
        }

        /// <summary>Takes the line between the nearest sides of the two shapes it joins.</summary>
        public void RerouteConnections() {
            if (Connector == null || Connector.Begin == null || Connector.End == null)
                throw new InvalidOperationException("The connector is not joined at both ends.");
            DeckShape a = Connector.Begin, b = Connector.End;
            bool across = Math.Abs((a.Left + a.Width / 2) - (b.Left + b.Width / 2)) >= Math.Abs((a.Top + a.Height / 2) - (b.Top + b.Height / 2));
            float x1 = across ? (a.Left < b.Left ? a.Left + a.Width : a.Left) : a.Left + a.Width / 2;
            float y1 = across ? a.Top + a.Height / 2 : (a.Top < b.Top ? a.Top + a.Height : a.Top);
            float x2 = across ? (a.Left < b.Left ? b.Left : b.Left + b.Width) : b.Left + b.Width / 2;
            float y2 = across ? b.Top + b.Height / 2 : (a.Top < b.Top ? b.Top : b.Top + b.Height);
            _left = Math.Min(x1, x2); _top = Math.Min(y1, y2); _width = Math.Abs(x2 - x1); _height = Math.Abs(y2 - y1);
            Changed("route");
        }

        public void Delete() {
            Slide.ShapeItems.Items.Remove(this);
            Slide.Deck.Record("deleted shape " + Id + " on slide " + Slide.SlideID);
        }

        /// <summary>Set once the shape stands on its slide (or notes page, or table); layouts' shapes never are.</summary>
        public bool Placed;

        /// <summary>A change to a shape that stands on a slide goes on PowerPoint's Undo.</summary>
        private void Changed(string what) {
            if (Placed) Slide.Deck.Record("changed " + what + " of " + Name + " on slide " + Slide.SlideID);
        }
    }

    public sealed class Connector : PP.ConnectorFormat {
        private readonly DeckShape _line;
        public Connector(DeckShape line) { _line = line; }
        public bool Elbow;
        public DeckShape Begin, End;
        /// <summary>
        /// The connection site argument is ignored in both calls here, and the line keeps its place
        /// until RerouteConnections runs, unlike PowerPoint, which moves the connector's end onto
        /// the given site of the shape at once.
        /// </summary>
        public void BeginConnect(PP.Shape shape, int site) { Begin = (DeckShape)shape; _line.Slide.Deck.Record("joined " + _line.Name + " to " + Begin.Name); }
        public void EndConnect(PP.Shape shape, int site) { End = (DeckShape)shape; _line.Slide.Deck.Record("joined " + _line.Name + " to " + End.Name); }
    }

    public sealed class LineFormat : PP.LineFormat {
        public int EndArrowheadStyle { get; set; }
    }

    public sealed class DeckTable : PP.Table {
        public DeckTable(DeckSlide slide, int rows, int columns) {
            for (int row = 0; row < rows; row++) {
                List<DeckShape> cells = new List<DeckShape>();
                for (int column = 0; column < columns; column++) cells.Add(new DeckShape(slide, 0, 1, "Cell") { Placed = true });
                Cells.Add(cells);
            }
        }

        public readonly List<List<DeckShape>> Cells = new List<List<DeckShape>>();
        public PP.Rows Rows { get { return new Counted(() => Cells.Count); } }
        public PP.Columns Columns { get { return new Counted(() => Cells.Count == 0 ? 0 : Cells[0].Count); } }
        public PP.Cell Cell(int row, int column) { return new TableCell(Cells[row - 1][column - 1]); }
    }

    public sealed class TableCell : PP.Cell {
        public TableCell(DeckShape shape) { Shape = shape; }
        public PP.Shape Shape { get; private set; }
    }

    /// <summary>A chart; its data lives in a sheet of its own, which an Excel-like workbook opens.</summary>
    public sealed class DeckChart : PP.Chart, PP.ChartTitle, PP.ChartData {
        private readonly DeckShape _shape;

        public DeckChart(DeckShape shape) {
            _shape = shape;
            // A new chart comes with sample data, as PowerPoint's does.
            for (int row = 2; row <= 5; row++) {
                Sheet.Values[Tuple.Create(row, 1)] = "Category " + (row - 1);
                for (int column = 2; column <= 4; column++) Sheet.Values[Tuple.Create(row, column)] = (double)(row + column);
            }
            for (int column = 2; column <= 4; column++) Sheet.Values[Tuple.Create(1, column)] = "Series " + (column - 1);
            SetSourceData("='Sheet1'!$A$1:$D$5", 2);
            _made = true;
        }

        /// <summary>Set once the chart's own sample data is in: from then on changes go on the Undo list.</summary>
        private readonly bool _made;

        /// <summary>Excel's chart type number, read late-bound.</summary>
        public int ChartType { get; set; }
        public string Title;
        public readonly Sheet Sheet = new Sheet();
        public Book Book;
        public List<object> Categories = new List<object>();
        public List<KeyValuePair<object, List<object>>> Series = new List<KeyValuePair<object, List<object>>>();

        public bool HasTitle {
            get { return Title != null; }
            set { Title = value ? Title ?? "" : null; Record("title"); }
        }

        public PP.ChartTitle ChartTitle {
            get {
                if (Title == null) throw new InvalidOperationException("The chart has no title.");
                return this;
            }
        }

        public string Text { get { return Title; } set { Title = value; Record("title"); } }
        public PP.ChartData ChartData { get { return this; } }

        /// <summary>
        /// Here it only makes the workbook object, with no Excel window or process, unlike
        /// PowerPoint, which opens the chart's data in Excel.
        /// </summary>
        public void Activate() { Book = new Book(this); }

        public object Workbook {
            get {
                if (Book == null || Book.Closed) throw new InvalidOperationException("The chart's data is not activated.");
                return Book;
            }
        }

        /// <summary>The chart draws from the range: names in its first row, categories down its first column.</summary>
        public void SetSourceData(string source, object plotBy) {
            // Only a range that starts at A1 of the chart's one sheet is read here, and plotBy is
            // ignored so each column below row 1 is always one series, unlike PowerPoint, which
            // takes any range and plots by rows when asked.
            System.Text.RegularExpressions.Match range = System.Text.RegularExpressions.Regex.Match(
                source, @"^='?(.+?)'?!\$A\$1:\$([A-Z]+)\$(\d+)$");
            if (!range.Success || range.Groups[1].Value.Replace("''", "'") != Sheet.Name)
                throw new ArgumentException("Not a range of the chart's sheet: " + source);
            int columns = range.Groups[2].Value.Aggregate(0, (n, c) => n * 26 + (c - 'A' + 1));
            int rows = int.Parse(range.Groups[3].Value, CultureInfo.InvariantCulture);
            Categories = Enumerable.Range(2, rows - 1).Select(row => Sheet.Value(row, 1)).ToList();
            Series = Enumerable.Range(2, columns - 1).Select(column => new KeyValuePair<object, List<object>>(
                Sheet.Value(1, column), Enumerable.Range(2, rows - 1).Select(row => Sheet.Value(row, column)).ToList())).ToList();
            Record("data");
        }

        private void Record(string what) {
            if (_made && _shape.Placed) _shape.Slide.Deck.Record("changed the " + what + " of " + _shape.Name + " on slide " + _shape.Slide.SlideID);
        }
    }
}
