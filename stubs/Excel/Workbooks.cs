// Stand-in for Excel: the application with its workbooks and their sheets, and the events Excel
// raises as workbooks open, come to the front and close. Workbooks load from small text files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Rensaren.ExcelStandIn {
    public sealed class ExcelApp : Excel.Application {
        internal readonly List<Book> Books = new List<Book>();
        private Book _active;

        public Excel.Workbooks Workbooks { get { return new BookList(Books); } }
        public Excel.Workbook ActiveWorkbook { get { return _active; } }
        public bool DisplayAlerts { get; set; }

        /// <summary>While a person is typing into a cell, Excel turns calls away with 0x800AC472.</summary>
        internal bool Editing;

        public event Excel.AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event Excel.AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event Excel.AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event Excel.AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public ExcelApp() {
            DisplayAlerts = true;
        }

        internal Book Find(string name) {
            return Books.FirstOrDefault(book => string.Equals(book.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A workbook read from its file, brought to the front.</summary>
        internal Book Open(string path) {
            var book = Book.Load(this, path);
            Books.Add(book);
            _active = book;
            if (WorkbookOpen != null) WorkbookOpen(book);
            if (WorkbookActivate != null) WorkbookActivate(book);
            return book;
        }

        internal Book New() {
            int number = 1;
            while (Find("Book" + number) != null) number++;
            var book = new Book(this, "Book" + number, "");
            book.AddSheet("Sheet1");
            Books.Add(book);
            _active = book;
            if (NewWorkbook != null) NewWorkbook(book);
            if (WorkbookActivate != null) WorkbookActivate(book);
            return book;
        }

        internal void Activate(Book book) {
            if (_active == book) return;
            _active = book;
            if (WorkbookActivate != null) WorkbookActivate(book);
        }

        /// <summary>Closes a workbook unless a handler cancels; the next one comes to the front.</summary>
        internal bool Close(Book book) {
            bool cancel = false;
            if (WorkbookBeforeClose != null) WorkbookBeforeClose(book, ref cancel);
            if (cancel) return false;
            Books.Remove(book);
            if (_active == book) {
                _active = null;
                if (Books.Count > 0) Activate(Books[Books.Count - 1]);
            }
            return true;
        }
    }

    internal sealed class BookList : Excel.Workbooks {
        private readonly List<Book> _books;
        public BookList(List<Book> books) { _books = books; }
        public int Count { get { return _books.Count; } }
        public IEnumerator GetEnumerator() { return _books.ToList().GetEnumerator(); }
    }

    public sealed class Book : Excel.Workbook {
        private readonly ExcelApp _excel;
        internal readonly List<Sheet> Sheets_ = new List<Sheet>();
        internal Sheet ActiveSheet;
        internal XRange Selection;

        internal Book(ExcelApp excel, string name, string folder) {
            _excel = excel;
            Name = name;
            Path = folder;
        }

        public Excel.Application Application { get { return _excel; } }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string FullName { get { return Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name); } }
        public Excel.Sheets Worksheets {
            get {
                if (_excel.Editing) throw new COMException("Excel is in cell edit mode", unchecked((int)0x800AC472));
                return new SheetList(this);
            }
        }
        public void Activate() { _excel.Activate(this); }
        public Excel.PivotCaches PivotCaches() { return new PivotCaches(); }

        internal Sheet Find(string name) {
            return Sheets_.FirstOrDefault(sheet => string.Equals(sheet.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal Sheet AddSheet(string name) {
            var sheet = new Sheet(this, name);
            Sheets_.Add(sheet);
            if (ActiveSheet == null) sheet.Activate();
            return sheet;
        }

        /// <summary>
        /// A workbook from a text file: "sheet NAME" starts a sheet, "hidden" and "protected"
        /// mark it, "A1 text" types into a cell as a person would (=formula, number, text), and
        /// "format B2:C3 Field=value ..." sets the look (NumberFormat, Bold, FillColor and the like).
        /// </summary>
        internal static Book Load(ExcelApp excel, string path) {
            var book = new Book(excel, System.IO.Path.GetFileName(path), System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            Sheet sheet = null;
            // Protection comes last, once the file has filled the sheet in.
            var protect = new List<Sheet>();
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int space = line.IndexOf(' ');
                string head = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? "" : line.Substring(space + 1);
                if (head == "sheet") { sheet = book.AddSheet(rest); continue; }
                if (sheet == null) sheet = book.AddSheet("Sheet1");
                if (head == "hidden") sheet.Hidden = true;
                else if (head == "protected") protect.Add(sheet);
                else if (head == "format") Format(sheet, rest);
                else {
                    Box cell = Box.Parse(head);
                    if (cell == null || cell.Cells != 1) throw new FormatException("Not a cell: " + line);
                    sheet.Type(cell.Top, cell.Left, rest);
                }
            }
            foreach (Sheet locked in protect) locked.Protected = true;
            if (book.Sheets_.Count == 0) book.AddSheet("Sheet1");
            book.ActiveSheet = book.Sheets_.FirstOrDefault(one => !one.Hidden) ?? book.Sheets_[0];
            book.Selection = new XRange(book.ActiveSheet, new Box(1, 1, 1, 1));
            return book;
        }

        private static void Format(Sheet sheet, string text) {
            string[] parts = text.Split(' ');
            var range = new XRange(sheet, Box.Parse(parts[0]));
            foreach (string part in parts.Skip(1)) {
                string[] pair = part.Split('=');
                double number;
                object value = pair[0] == "NumberFormat" ? pair[1] : pair[1] == "true" ? true : pair[1] == "false" ? false
                    : double.TryParse(pair[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? (object)number : pair[1];
                range.SetLook(pair[0], value);
            }
        }
    }

    internal sealed class SheetList : Excel.Sheets {
        private readonly Book _book;
        public SheetList(Book book) { _book = book; }
        public int Count { get { return _book.Sheets_.Count; } }
        public IEnumerator GetEnumerator() { return _book.Sheets_.ToList().GetEnumerator(); }

        public object this[object Index] {
            get {
                Sheet sheet = Index is int ? _book.Sheets_.ElementAtOrDefault((int)Index - 1) : _book.Find(Index as string);
                if (sheet == null) throw Sheet.Refused("Subscript out of range");
                return sheet;
            }
        }

        /// <summary>A new sheet named "SheetN", after the sheet given or before it.</summary>
        public object Add(object Before, object After, object Count, object Type) {
            // Count and Type are ignored, so one worksheet is added on every call, unlike Excel,
            // which adds as many sheets as Count asks for, of the given Type.
            int number = 1;
            while (_book.Find("Sheet" + number) != null) number++;
            var sheet = new Sheet(_book, "Sheet" + number);
            int at = After is Sheet ? _book.Sheets_.IndexOf((Sheet)After) + 1
                : Before is Sheet ? _book.Sheets_.IndexOf((Sheet)Before) : _book.Sheets_.IndexOf(_book.ActiveSheet);
            _book.Sheets_.Insert(Math.Max(0, at), sheet);
            sheet.Activate();
            return sheet;
        }
    }
}
