// Stand-in for PowerPoint: loads the add-in as PowerPoint would (its COM class by ProgId, the
// IDTExtensibility2 calls, the ribbon from its customUI with callbacks called by name) and runs
// the commands a person types. Program feeds it from stdin; tests drive the same Run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Rensaren.Driver;

namespace Rensaren.PowerPointStandIn {
    /// <summary>
    /// Hosts the add-in the way PowerPoint does. Start creates the add-in's COM class by finding
    /// its ProgId through reflection, calls OnConnection, and collects every control in the
    /// customUI that has an id, leaving out groups. It then calls the onLoad callback with a
    /// Ribbon, calls OnStartupComplete and records the current status label. Run parses one typed
    /// command and returns any exception as an "error:" line instead of throwing. Ribbon callbacks
    /// are found as public methods of the same name on the add-in and called through reflection.
    /// </summary>
    public sealed class StandIn {
        private readonly TextWriter _notes;
        private object _addIn;
        private AddInInstance _instance;
        private Ribbon _ribbon;
        /// <summary>The ribbon's controls as the customUI declares them, in order.</summary>
        private readonly List<XElement> _controls = new List<XElement>();

        /// <param name="notes">Where what happens between commands is told (the ribbon repainting).</param>
        public StandIn(TextWriter notes) {
            _notes = notes;
            App = new App();
        }

        public App App { get; private set; }

        /// <summary>The object the add-in published for scripts through its instance.</summary>
        public object AutomationObject { get { return _instance.Object; } }

        public bool Finished { get; private set; }

        /// <summary>Creates the add-in's COM class by its ProgId and connects it, as PowerPoint does at start.</summary>
        public void Start(string assemblyName, string progId) {
            Assembly assembly = Assembly.Load(assemblyName);
            Type type = assembly.GetTypes().First(t => {
                ProgIdAttribute id = t.GetCustomAttribute<ProgIdAttribute>();
                return id != null && id.Value == progId;
            });
            _addIn = Activator.CreateInstance(type);
            _instance = new AddInInstance { ProgId = progId };
            Array custom = new object[0];
            IDTExtensibility2 extensibility = (IDTExtensibility2)_addIn;
            extensibility.OnConnection(App, ConnectMode.Startup, _instance, ref custom);
            string xml = ((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.PowerPoint.Presentation");
            XElement root = XElement.Parse(xml);
            _controls.AddRange(root.Descendants().Where(e => e.Attribute("id") != null && e.Name.LocalName != "group"));
            _ribbon = new Ribbon(this);
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, _ribbon);
            extensibility.OnStartupComplete(ref custom);
            _ribbon.Painted = StatusLabel();
        }

        /// <summary>Runs one typed command on PowerPoint's main thread and gives what it prints.</summary>
        public string Run(string command) {
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            App.PersonActs();
            try {
                switch (words[0]) {
                    case "": return "";
                    case "open": {
                        Deck deck = DeckFile.Load(App, rest);
                        App.Open(deck, false);
                        return "opened " + deck.Name + " (" + deck.SlideItems.Count + " slides)\n";
                    }
                    case "close": {
                        Deck deck = Find(rest);
                        App.Close(deck);
                        return "closed " + deck.Name + "\n";
                    }
                    case "activate": {
                        Deck deck = Find(rest);
                        App.Activate(deck);
                        return "active " + deck.Name + "\n";
                    }
                    case "list":
                        return string.Concat(App.Decks.Items.Select(d =>
                            (d == App.Active ? "* " : "  ") + d.Name + " (" + d.SlideItems.Count + " slides)\n"));
                    case "ribbon": return RibbonText();
                    case "press": return Press(rest);
                    case "print": return Print(rest.Length == 0 ? Active() : Find(rest));
                    case "view": return View(rest);
                    case "select": return Select(rest);
                    case "history": {
                        List<List<string>> entries = App.UndoEntries.Where(entry => entry.Count > 0).ToList();
                        return string.Concat(entries.Select((entry, index) =>
                            "undo " + (entries.Count - index) + ": " + string.Join("; ", entry) + "\n").Reverse());
                    }
                    case "quit":
                        Quit();
                        return "bye\n";
                    case "help": return Help;
                    default: return "unknown command " + words[0] + "; type help\n";
                }
            } catch (Exception error) {
                if (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
                return "error: " + error.Message + "\n";
            }
        }

        private const string Help =
            "open <file> | close <name> | activate <name> | list | ribbon | press <button id> | print [name]\n"
            + "view <slide index> | select none | select slides <id>... | select shapes <id>...\n"
            + "select text <shape id> <start> <length> | history (PowerPoint's Undo list) | quit\n";

        /// <summary>PowerPoint unloading at exit: the shutdown calls, in PowerPoint's order.</summary>
        public void Quit() {
            if (Finished) return;
            Finished = true;
            Array custom = new object[0];
            IDTExtensibility2 extensibility = (IDTExtensibility2)_addIn;
            extensibility.OnBeginShutdown(ref custom);
            extensibility.OnDisconnection(DisconnectMode.HostShutdown, ref custom);
        }

        private Deck Active() {
            if (App.Active == null) throw new InvalidOperationException("no presentation is open");
            return App.Active;
        }

        private Deck Find(string name) {
            Deck deck = App.Decks.Items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (deck == null) throw new InvalidOperationException("no open presentation named " + name);
            return deck;
        }

        // -- The ribbon ----------------------------------------------------------

        /// <summary>Calls a callback the customUI names, by that name, as PowerPoint does through IDispatch.</summary>
        private object Call(string name, params object[] arguments) {
            MethodInfo method = _addIn.GetType().GetMethod(name);
            if (method == null) throw new MissingMethodException("the add-in has no callback " + name);
            return method.Invoke(_addIn, arguments);
        }

        private object Ask(XElement control, string callback) {
            return Call((string)control.Attribute(callback), new Control((string)control.Attribute("id")));
        }

        private string Text(XElement control, string name) {
            string getter = "get" + char.ToUpperInvariant(name[0]) + name.Substring(1);
            if (control.Attribute(getter) != null) return (string)Ask(control, getter);
            return (string)control.Attribute(name);
        }

        internal string StatusLabel() {
            XElement label = _controls.FirstOrDefault(c => c.Attribute("getLabel") != null);
            return label == null ? null : Text(label, "label");
        }

        private string RibbonText() {
            StringBuilder text = new StringBuilder();
            foreach (XElement control in _controls) {
                text.Append((string)control.Attribute("id")).Append(": \"").Append(Text(control, "label")).Append('"');
                if (control.Attribute("getEnabled") != null)
                    text.Append((bool)Ask(control, "getEnabled") ? " enabled" : " disabled");
                string screentip = Text(control, "screentip");
                if (!string.IsNullOrEmpty(screentip)) text.Append(" | ").Append(screentip);
                string supertip = Text(control, "supertip");
                if (!string.IsNullOrEmpty(supertip)) text.Append(" | ").Append(supertip);
                text.Append('\n');
            }
            return text.ToString();
        }

        private string Press(string id) {
            XElement control = _controls.FirstOrDefault(c => (string)c.Attribute("id") == id);
            if (control == null || control.Attribute("onAction") == null) return "no button " + id + "\n";
            if (control.Attribute("getEnabled") != null && !(bool)Ask(control, "getEnabled"))
                return id + " is disabled\n";
            Ask(control, "onAction");
            return "pressed " + id + "\n";
        }

        /// <summary>Told by the add-in that its controls changed: the status row is read again, as PowerPoint repaints it.</summary>
        internal void Repaint() {
            string label = StatusLabel();
            if (label == _ribbon.Painted) return;
            _ribbon.Painted = label;
            _notes.WriteLine("[ribbon] " + label);
        }

        // -- The view and the selection -------------------------------------------

        private string View(string index) {
            Deck deck = Active();
            deck.Window.Current = deck.SlideItems.Items[int.Parse(index, CultureInfo.InvariantCulture) - 1];
            return "viewing slide " + deck.Window.Current.SlideID + "\n";
        }

        private string Select(string what) {
            DeckWindow window = Active().Window;
            string[] words = what.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int[] numbers = words.Skip(1).Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            window.SelectedSlides.Clear();
            window.SelectedShapes.Clear();
            window.SelectedText = "";
            window.Type = Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionNone;
            switch (words.Length == 0 ? "none" : words[0]) {
                case "none": break;
                case "slides":
                    foreach (int id in numbers)
                        window.SelectedSlides.Add((DeckSlide)window.Deck.Slides.FindBySlideID(id));
                    window.Type = Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionSlides;
                    break;
                case "shapes":
                    foreach (int id in numbers) window.SelectedShapes.Add(Shape(window, id));
                    window.Type = Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes;
                    break;
                case "text":
                    DeckShape shape = Shape(window, numbers[0]);
                    window.SelectedShapes.Add(shape);
                    window.SelectedText = shape.Text.Substring(numbers[1], numbers[2]);
                    window.Type = Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText;
                    break;
                default: return "select none | slides <id>... | shapes <id>... | text <shape id> <start> <length>\n";
            }
            return "selected " + what + "\n";
        }

        private static DeckShape Shape(DeckWindow window, int id) {
            DeckShape shape = window.Current == null ? null : window.Current.FindShape(id);
            if (shape == null) throw new InvalidOperationException("no shape " + id + " on the slide in view");
            return shape;
        }

        // -- Printing a presentation --------------------------------------------

        public static string Print(Deck deck) {
            StringBuilder text = new StringBuilder();
            text.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1} slides, {2}x{3}\n",
                deck.Name, deck.SlideItems.Count, deck.SlideWidth, deck.SlideHeight);
            foreach (DeckSlide slide in deck.SlideItems.Items) {
                text.AppendFormat(CultureInfo.InvariantCulture, "slide {0} #{1} [{2}]{3}\n",
                    slide.SlideID, slide.SlideIndex, slide.Layout.Name, slide.Transition.Hidden != 0 ? " hidden" : "");
                foreach (DeckShape shape in slide.ShapeItems.Items) {
                    string kind = DeckFile.Kinds.FirstOrDefault(k => k.Value == shape.Type).Key ?? shape.Type.ToString(CultureInfo.InvariantCulture);
                    if (shape.PlaceholderKind != 0)
                        kind += ":" + DeckFile.Placeholders.FirstOrDefault(p => p.Value == shape.PlaceholderKind).Key;
                    text.AppendFormat(CultureInfo.InvariantCulture, "  shape {0} \"{1}\" {2} at {3},{4} size {5}x{6}",
                        shape.Id, shape.Name, kind, shape.Left, shape.Top, shape.Width, shape.Height);
                    if (!string.IsNullOrEmpty(shape.Text)) text.Append(": ").Append(Line(shape.Text));
                    text.Append('\n');
                    if (shape.AlternativeText != "") text.Append("    alt: ").Append(shape.AlternativeText).Append('\n');
                    if (shape.TableItem != null)
                        foreach (List<DeckShape> row in shape.TableItem.Cells)
                            text.Append("    | ").Append(string.Join(" | ", row.Select(c => Line(c.Text)))).Append(" |\n");
                    if (shape.ChartItem != null) {
                        text.Append("    chart ").Append(shape.ChartItem.ChartType).Append(' ').Append(shape.ChartItem.Title).Append('\n');
                        text.Append("    categories: ").Append(string.Join(", ", shape.ChartItem.Categories)).Append('\n');
                        foreach (var series in shape.ChartItem.Series)
                            text.Append("    ").Append(series.Key).Append(": ").Append(string.Join(", ", series.Value)).Append('\n');
                    }
                    if (shape.Connector != null)
                        text.Append("    joins ").Append(shape.Connector.Begin?.Id).Append(" to ").Append(shape.Connector.End?.Id)
                            .Append(shape.LineItem.EndArrowheadStyle != 0 ? " with an arrow" : "").Append('\n');
                }
                if (!string.IsNullOrEmpty(slide.Notes.Body.Text)) text.Append("  notes: ").Append(Line(slide.Notes.Body.Text)).Append('\n');
            }
            return text.ToString();
        }

        private static string Line(string text) { return text.Replace("\r", "\\n").Replace("\v", "\\n"); }

        /// <summary>The add-in instance PowerPoint hands the add-in; scripts read its Object.</summary>
        public sealed class AddInInstance {
            public string ProgId { get; set; }
            public object Object { get; set; }
        }

        private sealed class Control : IRibbonControl {
            public Control(string id) { Id = id; }
            public string Id { get; private set; }
            /// <summary>
            /// Context is always null in this stub, unlike PowerPoint, which passes the window that
            /// holds the ribbon.
            /// </summary>
            public object Context { get { return null; } }
            /// <summary>
            /// Tag is always empty in this stub and ignores any tag attribute in the customUI,
            /// unlike PowerPoint, which returns that attribute's value.
            /// </summary>
            public string Tag { get { return ""; } }
        }

        private sealed class Ribbon : IRibbonUI {
            private readonly StandIn _owner;
            public Ribbon(StandIn owner) { _owner = owner; }
            public string Painted;
            /// <summary>
            /// In this stub, invalidating only rereads the first control that has getLabel and
            /// writes it to the notes when it changed. PowerPoint instead calls the getters of
            /// every control again.
            /// </summary>
            public void Invalidate() { _owner.Repaint(); }
            /// <summary>
            /// The control id is ignored here, so the status label is reread whichever control is
            /// named. PowerPoint refreshes only the named control.
            /// </summary>
            public void InvalidateControl(string controlId) { _owner.Repaint(); }
        }
    }
}
