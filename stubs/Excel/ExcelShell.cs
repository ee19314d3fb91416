// Stand-in for Excel: what Excel does for the add-in - it creates the add-in's COM class by its
// ProgId, connects it, loads its ribbon and calls the callbacks the ribbon XML names, by name - and
// the commands a person types in place of using Excel's window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Rensaren.Driver;

namespace Rensaren.ExcelStandIn {
    public sealed class ExcelShell {
        /// <summary>The add-in's ProgId, as Excel's add-in list names it.</summary>
        public const string ProgId = "Rensaren.ExcelDriver";

        public const string Help =
            "open FILE | new | close BOOK | activate BOOK | books | print [BOOK!][SHEET] | type [SHEET!]A1 TEXT | "
            + "editing on|off | ribbon | press ID | dialog | answer yes|no|ok | quit";

        public readonly ExcelApp Excel = new ExcelApp();
        private readonly object _addIn;
        private readonly AddInInstance _instance = new AddInInstance();
        private readonly RibbonUI _ribbonUi = new RibbonUI();
        private readonly List<XElement> _controls;
        private bool _connected;

        /// <summary>Loads the add-in as Excel does at startup. Runs on the thread of the message loop.</summary>
        public ExcelShell() {
            // COM activation by ProgId: the class that carries it in the add-in's assembly.
            Assembly assembly = Assembly.Load("RensarenExcelDriver");
            Type type = assembly.GetTypes().First(one => {
                var progId = one.GetCustomAttribute<ProgIdAttribute>();
                return progId != null && progId.Value == ProgId;
            });
            _addIn = Activator.CreateInstance(type);
            Array custom = new object[0];
            var addIn = (IDTExtensibility2)_addIn;
            addIn.OnConnection(Excel, ConnectMode.Startup, _instance, ref custom);
            _connected = true;
            addIn.OnStartupComplete(ref custom);
            XDocument ribbon = XDocument.Parse(((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.Excel.Workbook"));
            _controls = ribbon.Descendants().Where(element => element.Attribute("id") != null
                && element.Name.LocalName != "group").ToList();
            string onLoad = (string)ribbon.Root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, _ribbonUi);
        }

        /// <summary>What the add-in set as its Object: its automation, for scripts.</summary>
        public object AddInObject { get { return _instance.Object; } }

        public bool Quit { get; private set; }

        /// <summary>Runs one typed command on Excel's main thread and returns what it prints.</summary>
        public string Run(string command) {
            command = command.Trim();
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            try {
                switch (verb) {
                    case "": return "";
                    case "open": return "opened " + Excel.Open(rest).Name;
                    case "new": return "new " + Excel.New().Name;
                    case "close": return Excel.Close(BookNamed(rest)) ? "closed " + rest : "close cancelled";
                    case "activate": BookNamed(rest).Activate(); return "active " + rest;
                    case "books": return Books();
                    case "print": return Print(rest);
                    case "type": return Type(rest);
                    case "editing": Excel.Editing = rest == "on"; return "cell edit mode " + (Excel.Editing ? "on" : "off");
                    case "ribbon": return Ribbon();
                    case "press": return Press(rest);
                    case "dialog": return Dialog(null);
                    case "answer": return Dialog(rest);
                    case "quit": return Shutdown();
                    default: return "unknown command; " + Help;
                }
            } catch (Exception error) {
                if (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
                return "error: " + error.Message;
            }
        }

        private Book BookNamed(string name) {
            Book book = name.Length == 0 ? (Book)Excel.ActiveWorkbook : Excel.Find(name);
            if (book == null) throw new ArgumentException("no open workbook " + name);
            return book;
        }

        private string Books() {
            return string.Join("\n", Excel.Books.Select(book => (book == Excel.ActiveWorkbook ? "* " : "  ") + book.Name
                + ": " + string.Join(", ", book.Sheets_.Select(sheet => sheet.Name))));
        }

        /// <summary>"Budget.txt!Data", "Data" (in the active workbook) or nothing (its active sheet).</summary>
        private Sheet SheetNamed(string text) {
            int bang = text.LastIndexOf('!');
            Book book = BookNamed(bang < 0 ? "" : text.Substring(0, bang));
            string name = bang < 0 ? text : text.Substring(bang + 1);
            Sheet sheet = name.Length == 0 ? book.ActiveSheet : book.Find(name);
            if (sheet == null) throw new ArgumentException("no sheet " + name);
            return sheet;
        }

        /// <summary>A sheet as it stands: each cell that holds or shows something, then what lies over the cells.</summary>
        private string Print(string which) {
            Sheet sheet = SheetNamed(which);
            var text = new StringBuilder();
            Book book = sheet.Book;
            text.Append(book.Name + "!" + sheet.Name + (book.ActiveSheet == sheet ? " (active)" : "")
                + (sheet.Protected ? " (protected)" : "") + (sheet.Hidden ? " (hidden)" : ""));
            var used = sheet.UsedRange;
            text.Append(" used " + used + (book.Selection != null && book.Selection.Sheet == sheet ? " selected " + book.Selection : ""));
            foreach (KeyValuePair<long, Cell> pair in sheet.Cells_.OrderBy(pair => pair.Key)) {
                int row = Box.RowOf(pair.Key), column = Box.ColumnOf(pair.Key);
                Cell cell = pair.Value;
                object value = sheet.ValueAt(row, column);
                text.Append("\n" + Box.Name(row, column) + ": " + (value is int ? Errors.Text((int)value) : Sheet.Written(value)));
                if (cell.Formula != null) text.Append("  formula " + cell.Formula);
                string shown = sheet.Shown(row, column);
                if (shown != (value is int ? Errors.Text((int)value) : Sheet.Written(value))) text.Append("  shown \"" + shown + "\"");
                if (cell.Look != null)
                    text.Append("  {" + string.Join(", ", cell.Look.OrderBy(look => look.Key).Select(look => look.Key + "=" + Sheet.Written(look.Value))) + "}");
                if (cell.List != null) text.Append("  list " + cell.List + (cell.Dropdown ? " (dropdown)" : ""));
                if (sheet.RowHidden(row)) text.Append("  (row hidden by the filter)");
            }
            if (sheet.Filter != null) text.Append("\n" + sheet.Filter);
            foreach (object over in sheet.Conditions.Cast<object>().Concat(sheet.Charts).Concat(sheet.Pivots)) text.Append("\n" + over);
            return text.ToString();
        }

        /// <summary>What a person types into a cell of the active workbook.</summary>
        private string Type(string text) {
            int space = text.IndexOf(' ');
            string where = space < 0 ? text : text.Substring(0, space);
            int bang = where.LastIndexOf('!');
            Sheet sheet = SheetNamed(bang < 0 ? "" : where.Substring(0, bang));
            Box cell = Box.Parse(bang < 0 ? where : where.Substring(bang + 1));
            if (cell == null || cell.Cells != 1) throw new ArgumentException("not a cell: " + where);
            sheet.Type(cell.Top, cell.Left, space < 0 ? "" : text.Substring(space + 1));
            return sheet.Name + "!" + cell + " = " + sheet.FormulaAt(cell.Top, cell.Left);
        }

        /// <summary>Each control of the ribbon with what its callbacks say now.</summary>
        private string Ribbon() {
            var lines = new List<string>();
            foreach (XElement control in _controls) {
                string id = (string)control.Attribute("id");
                string line = id + " \"" + Read(control, "label") + "\"";
                if (control.Attribute("getEnabled") != null) line += Enabled(control) ? " enabled" : " disabled";
                string supertip = Read(control, "supertip");
                if (!string.IsNullOrEmpty(supertip)) line += " - " + supertip;
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        /// <summary>A button pressed: its onAction called by name, unless its getEnabled says it is greyed out.</summary>
        private string Press(string id) {
            XElement control = _controls.FirstOrDefault(one => (string)one.Attribute("id") == id);
            if (control == null || control.Attribute("onAction") == null) return "no button " + id;
            if (control.Attribute("getEnabled") != null && !Enabled(control)) return id + " is disabled";
            Call((string)control.Attribute("onAction"), new RibbonControl(id));
            return "pressed " + id;
        }

        private bool Enabled(XElement control) {
            return (bool)Call((string)control.Attribute("getEnabled"), new RibbonControl((string)control.Attribute("id")));
        }

        /// <summary>A property as the ribbon shows it: from its get callback where it has one, else as written.</summary>
        private string Read(XElement control, string property) {
            string getter = (string)control.Attribute("get" + char.ToUpperInvariant(property[0]) + property.Substring(1));
            if (getter != null) return (string)Call(getter, new RibbonControl((string)control.Attribute("id")));
            return (string)control.Attribute(property);
        }

        /// <summary>A callback looked up by name on the add-in, as IDispatch does.</summary>
        private object Call(string name, object argument) {
            return _addIn.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                null, _addIn, new[] { argument });
        }

        /// <summary>
        /// The message box the add-in shows, if any: its caption and buttons; with an answer, the
        /// button of that name pressed, as a person clicking it.
        /// </summary>
        private static string Dialog(string answer) {
            Form shown = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible);
            if (shown == null) return "no dialog";
            var buttons = Controls(shown).OfType<Button>().ToList();
            if (answer == null)
                return "dialog \"" + shown.Text + "\" " + string.Join(" ", buttons.Select(button => "[" + button.Text + "]"));
            Button pressed = buttons.FirstOrDefault(button => string.Equals(button.Text.Replace("&", ""), answer, StringComparison.OrdinalIgnoreCase));
            if (pressed == null) return "no button " + answer;
            pressed.PerformClick();
            return "answered " + answer;
        }

        private static IEnumerable<Control> Controls(Control parent) {
            foreach (Control child in parent.Controls) {
                yield return child;
                foreach (Control inner in Controls(child)) yield return inner;
            }
        }

        private string Shutdown() {
            if (_connected) {
                Array custom = new object[0];
                var addIn = (IDTExtensibility2)_addIn;
                addIn.OnBeginShutdown(ref custom);
                addIn.OnDisconnection(DisconnectMode.HostShutdown, ref custom);
                _connected = false;
            }
            Quit = true;
            return "bye";
        }

        /// <summary>The add-in's entry in Excel's COM add-in list; the add-in sets its Object.</summary>
        public sealed class AddInInstance {
            public object Object { get; set; }
        }

        private sealed class RibbonControl : IRibbonControl {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; private set; }
            public object Context { get { return null; } }
            public string Tag { get { return ""; } }
        }

        /// <summary>The ribbon's own object: its controls are read afresh on every ribbon command, so invalidating only counts.</summary>
        private sealed class RibbonUI : IRibbonUI {
            public int Invalidated;
            public void Invalidate() { Invalidated++; }
            public void InvalidateControl(string controlId) { Invalidated++; }
        }
    }
}
