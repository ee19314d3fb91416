// Stand-in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint), which NuGet
// does not serve here. Nothing in it is Microsoft's: it declares only the interfaces, enums and
// members the add-in calls, written from those calls, and PowerPoint's stand-in implements them.
// Members the add-in reaches late-bound (Late.Get and friends) are not declared here: the
// stand-in's objects answer them by name.
using System.Collections;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3,
    }

    public enum PpPlaceholderType
    {
        ppPlaceholderBody = 2,
    }

    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);
    public delegate void EApplication_AfterNewPresentationEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);

    /// <summary>PowerPoint itself: its open presentations and the events the add-in follows.</summary>
    public interface Application
    {
        Presentations Presentations { get; }
        Presentation ActivePresentation { get; }
        DocumentWindows Windows { get; }

        event EApplication_PresentationOpenEventHandler PresentationOpen;
        event EApplication_AfterNewPresentationEventHandler AfterNewPresentation;
        event EApplication_PresentationCloseEventHandler PresentationClose;
        event EApplication_WindowActivateEventHandler WindowActivate;
    }

    public interface Presentations : IEnumerable
    {
    }

    public interface Presentation
    {
        string Name { get; }
        string Path { get; }
        string FullName { get; }
        Slides Slides { get; }
        Designs Designs { get; }
        PageSetup PageSetup { get; }
        DocumentWindows Windows { get; }
    }

    public interface PageSetup
    {
        float SlideWidth { get; }
        float SlideHeight { get; }
    }

    public interface DocumentWindows
    {
        int Count { get; }
        DocumentWindow this[int index] { get; }
    }

    public interface DocumentWindow
    {
        View View { get; }
        Selection Selection { get; }
    }

    public interface View
    {
        /// <summary>What the view shows: a Slide in the normal view, something else in others.</summary>
        object Slide { get; }
    }

    public interface Selection
    {
        PpSelectionType Type { get; }
        SlideRange SlideRange { get; }
        ShapeRange ShapeRange { get; }
        TextRange TextRange { get; }
    }

    /// <summary>Some slides; a slide's notes page is one too, and then Shapes are its own.</summary>
    public interface SlideRange : IEnumerable
    {
        Shapes Shapes { get; }
    }

    public interface ShapeRange : IEnumerable
    {
    }

    public interface Slides
    {
        int Count { get; }
        Slide this[int index] { get; }
        Slide FindBySlideID(int SlideID);
        Slide AddSlide(int Index, CustomLayout pCustomLayout);
    }

    public interface Slide
    {
        int SlideID { get; }
        int SlideIndex { get; }
        CustomLayout CustomLayout { get; }
        SlideShowTransition SlideShowTransition { get; }
        Shapes Shapes { get; }
        SlideRange NotesPage { get; }
        void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight);
        void Delete();
        void MoveTo(int toPos);
    }

    /// <summary>Its Hidden flag is read late-bound.</summary>
    public interface SlideShowTransition
    {
    }

    public interface Designs : IEnumerable
    {
    }

    public interface Design
    {
        string Name { get; }
        Master SlideMaster { get; }
    }

    /// <summary>Its theme is read late-bound.</summary>
    public interface Master
    {
        CustomLayouts CustomLayouts { get; }
    }

    public interface CustomLayouts : IEnumerable
    {
    }

    public interface CustomLayout
    {
        int Index { get; }
        string Name { get; }
        Shapes Shapes { get; }
    }

    public interface Shapes : IEnumerable
    {
        Placeholders Placeholders { get; }
        // Office's own enums (orientation, shape and connector types, tri-state flags) are passed as
        // the numbers OfficeValues names, since they live in Office's core library and not here.
        Shape AddTextbox(int Orientation, float Left, float Top, float Width, float Height);
        Shape AddShape(int Type, float Left, float Top, float Width, float Height);
        Shape AddConnector(int Type, float BeginX, float BeginY, float EndX, float EndY);
        Shape AddTable(int NumRows, int NumColumns, float Left, float Top, float Width, float Height);
        Shape AddPicture(string FileName, int LinkToFile, int SaveWithDocument, float Left, float Top, float Width, float Height);
        Shape AddChart2(int Style, int Type, float Left, float Top, float Width, float Height, bool NewLayout);
    }

    public interface Placeholders : IEnumerable
    {
    }

    public interface Shape
    {
        int Id { get; }
        string Name { get; }
        float Left { get; set; }
        float Top { get; set; }
        float Width { get; set; }
        float Height { get; set; }
        string AlternativeText { get; }
        PlaceholderFormat PlaceholderFormat { get; }
        TextFrame TextFrame { get; }
        Table Table { get; }
        Chart Chart { get; }
        GroupShapes GroupItems { get; }
        ConnectorFormat ConnectorFormat { get; }
        LineFormat Line { get; }
        void RerouteConnections();
        void Delete();
    }

    public interface ConnectorFormat
    {
        void BeginConnect(Shape ConnectedShape, int ConnectionSite);
        void EndConnect(Shape ConnectedShape, int ConnectionSite);
    }

    public interface LineFormat
    {
        int EndArrowheadStyle { get; set; }
    }

    public interface GroupShapes : IEnumerable
    {
    }

    public interface PlaceholderFormat
    {
        PpPlaceholderType Type { get; }
    }

    /// <summary>Its HasText flag is read late-bound.</summary>
    public interface TextFrame
    {
        TextRange TextRange { get; }
    }

    public interface TextRange
    {
        string Text { get; set; }
        TextRange Replace(string FindWhat, string ReplaceWhat);
    }

    public interface Table
    {
        Rows Rows { get; }
        Columns Columns { get; }
        Cell Cell(int Row, int Column);
    }

    public interface Rows
    {
        int Count { get; }
    }

    public interface Columns
    {
        int Count { get; }
    }

    public interface Cell
    {
        Shape Shape { get; }
    }

    /// <summary>Its chart type is read late-bound.</summary>
    public interface Chart
    {
        bool HasTitle { get; set; }
        ChartTitle ChartTitle { get; }
        ChartData ChartData { get; }
        void SetSourceData(string Source, object PlotBy);
    }

    public interface ChartTitle
    {
        string Text { get; set; }
    }

    /// <summary>The data behind a chart; its workbook is Excel's, reached late-bound.</summary>
    public interface ChartData
    {
        void Activate();
        object Workbook { get; }
    }
}
