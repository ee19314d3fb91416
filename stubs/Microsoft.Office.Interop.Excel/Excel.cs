// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): the interfaces, enums
// and members the Excel add-in calls, and no others. Excel's stand-in (stubs/Excel) implements
// them; against real Excel the published assembly of the same name takes this one's place.
// Properties the add-in reads or writes late bound, by name (Value2, Formula, Text, NumberFormat,
// Font.Bold and the like), are not declared here: the object behind the interface carries them.
using System.Collections;

namespace Microsoft.Office.Interop.Excel {
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public interface Application {
        Workbooks Workbooks { get; }
        /// <summary>Null while no workbook is open.</summary>
        Workbook ActiveWorkbook { get; }
        /// <summary>Off, Excel deletes a sheet without asking the person first.</summary>
        bool DisplayAlerts { get; set; }
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_NewWorkbookEventHandler NewWorkbook;
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
    }

    public interface Workbooks : IEnumerable {
        int Count { get; }
    }

    public interface Workbook {
        Application Application { get; }
        string Name { get; }
        string FullName { get; }
        /// <summary>Empty for a workbook never saved.</summary>
        string Path { get; }
        Sheets Worksheets { get; }
        void Activate();
        PivotCaches PivotCaches();
    }

    public interface Sheets : IEnumerable {
        int Count { get; }
        /// <summary>By 1-based position or by name.</summary>
        object this[object Index] { get; }
        /// <summary>Returns the new worksheet, placed before or after the sheet given.</summary>
        object Add(object Before, object After, object Count, object Type);
    }

    public interface Worksheet {
        string Name { get; set; }
        XlSheetVisibility Visible { get; }
        /// <summary>
        /// Excel's Range is a property with arguments, which C# declares only by indexer: this is
        /// the sheet's whole range, and indexing it by an address gives that range, so
        /// sheet.Range["A1:B2"] reads as it does against Excel.
        /// </summary>
        Range Range { get; }
        Range Cells { get; }
        Range UsedRange { get; }
        bool ProtectContents { get; }
        bool AutoFilterMode { get; set; }
        Shapes Shapes { get; }
        /// <summary>The sheet's pivot tables, as a PivotTables collection when Index is missing.</summary>
        object PivotTables(object Index);
        void Delete();
        void Activate();
    }

    public interface Range {
        /// <summary>The range at an A1 address, counted from this range's top left cell.</summary>
        Range this[object Address] { get; }
        int Row { get; }
        int Column { get; }
        Range Rows { get; }
        Range Columns { get; }
        int Count { get; }
        Areas Areas { get; }
        Font Font { get; }
        Interior Interior { get; }
        /// <summary>The table the range is part of, or null.</summary>
        ListObject ListObject { get; }
        FormatConditions FormatConditions { get; }
        Validation Validation { get; }
        object ClearContents();
        object Select();
        /// <summary>Throws a COMException (0x800A03EC) when no cell is of the type asked for.</summary>
        Range SpecialCells(XlCellType Type, object Value);
        object Sort(object Key1, XlSortOrder Order1, object Key2, object Type, XlSortOrder Order2,
                    object Key3, XlSortOrder Order3, XlYesNoGuess Header, object OrderCustom,
                    object MatchCase, XlSortOrientation Orientation, XlSortMethod SortMethod,
                    XlSortDataOption DataOption1, XlSortDataOption DataOption2,
                    XlSortDataOption DataOption3);
        object AutoFilter(object Field, object Criteria1, XlAutoFilterOperator Operator,
                          object Criteria2, object VisibleDropDown);
    }

    public interface Areas : IEnumerable {
        int Count { get; }
    }

    /// <summary>Read and written late bound: Bold, Italic, Underline, Name, Size, Color.</summary>
    public interface Font {
    }

    /// <summary>Read and written late bound: Color, Pattern.</summary>
    public interface Interior {
    }

    public interface ListObject {
    }

    public interface FormatConditions {
        object Add(XlFormatConditionType Type, object Operator, object Formula1, object Formula2,
                   object String, object TextOperator, object DateOperator, object ScopeType);
        object AddColorScale(int ColorScaleType);
        object AddDatabar();
    }

    public interface Validation {
        void Add(XlDVType Type, object AlertStyle, object Operator, object Formula1, object Formula2);
        void Delete();
        bool InCellDropdown { get; set; }
    }

    public interface Shapes {
        Shape AddChart2(int Style, XlChartType XlChartType, object Left, object Top, object Width,
                        object Height, object NewLayout);
    }

    public interface Shape {
        Chart Chart { get; }
        void Delete();
    }

    public interface Chart {
        void SetSourceData(Range Source, object PlotBy);
        bool HasTitle { get; set; }
        ChartTitle ChartTitle { get; }
    }

    public interface ChartTitle {
        string Text { get; set; }
    }

    public interface PivotTables : IEnumerable {
    }

    public interface PivotTable {
        string Name { get; }
        /// <summary>The field of that name; its Orientation is set late bound.</summary>
        object PivotFields(object Index);
        object AddDataField(object Field, object Caption, object Function);
    }

    public interface PivotCaches {
        PivotCache Create(XlPivotTableSourceType SourceType, object SourceData, object Version);
    }

    public interface PivotCache {
        PivotTable CreatePivotTable(object TableDestination, object TableName, object ReadData,
                                    object DefaultVersion);
    }

    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlCellType { xlCellTypeConstants = 2, xlCellTypeFormulas = -4123, xlCellTypeAllValidation = -4174 }
    public enum XlSpecialCellsValue { xlNumbers = 1, xlTextValues = 2, xlLogical = 4, xlErrors = 16 }
    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlSortOrientation { xlSortRows = 2, xlSortColumns = 1 }
    public enum XlSortMethod { xlPinYin = 1, xlStroke = 2 }
    public enum XlSortDataOption { xlSortNormal = 0, xlSortTextAsNumbers = 1 }
    public enum XlAutoFilterOperator { xlAnd = 1, xlOr = 2, xlFilterValues = 7 }
    public enum XlFormatConditionType { xlCellValue = 1, xlExpression = 2 }
    public enum XlFormatConditionOperator {
        xlBetween = 1, xlNotBetween = 2, xlEqual = 3, xlNotEqual = 4, xlGreater = 5, xlLess = 6
    }
    public enum XlDVType { xlValidateList = 3 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1 }
    public enum XlChartType {
        xlColumnClustered = 51, xlBarClustered = 57, xlLine = 4, xlPie = 5, xlXYScatter = -4169, xlArea = 1
    }
    public enum XlPivotFieldOrientation { xlHidden = 0, xlRowField = 1, xlColumnField = 2, xlPageField = 3, xlDataField = 4 }
    public enum XlConsolidationFunction {
        xlSum = -4157, xlCount = -4112, xlAverage = -4106, xlMax = -4136, xlMin = -4139
    }
    public enum XlPivotTableSourceType { xlDatabase = 1 }
}
