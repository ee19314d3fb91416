// Stand-in for Word: it does Word's part for the add-in (creates its COM class, connects it, asks
// for its ribbon and calls the ribbon's callbacks by the names the ribbon XML gives) and runs the
// commands a person types.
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

namespace Rensaren.WordStandIn {
    /// <summary>The COM add-in object Word hands the add-in; scripts reach the add-in through Object.</summary>
    public sealed class AddInInstance {
        public string ProgId { get; set; }
        public object Object { get; set; }
    }

    public sealed class RibbonUI : IRibbonUI {
        public int Invalidated;
        public void Invalidate() { Invalidated++; }
        /// <summary>
        /// In Office, invalidating makes the ribbon call its get callbacks again. Here both methods
        /// only add to a count, and the callbacks run afresh whenever the ribbon or press command
        /// asks for a value.
        /// </summary>
        public void InvalidateControl(string controlId) { Invalidated++; }
    }

    public sealed class RibbonControl : IRibbonControl {
        public RibbonControl(string id, object context) { Id = id; Context = context; }
        public string Id { get; private set; }
        public object Context { get; private set; }
        /// <summary>
        /// Office returns the control's tag attribute here; this stub always gives an empty string,
        /// whatever the ribbon XML says.
        /// </summary>
        public string Tag { get { return ""; } }
    }

    public sealed class StandIn {
        public const string ProgId = "Rensaren.WordDriver";
        public readonly WordApp App = new WordApp();
        public readonly AddInInstance Instance = new AddInInstance { ProgId = ProgId };
        public readonly RibbonUI Ribbon = new RibbonUI();
        private object _addIn;
        private XElement _group;
        private int _untitled;
        public bool Quit { get; private set; }

        /// <summary>Word's start: the add-in is created by its ProgId and connected, then the documents open.</summary>
        public void Start(IEnumerable<string> files) {
            // Word finds an add-in in the registry by its ProgId and creates it through COM. This
            // instead loads one fixed assembly and creates the first type that carries the ProgId,
            // so no registration is needed.
            var assembly = Assembly.Load("RensarenWordDriver");
            var type = assembly.GetTypes().First(t => {
                var progId = t.GetCustomAttribute<ProgIdAttribute>();
                return progId != null && progId.Value == ProgId;
            });
            _addIn = Activator.CreateInstance(type);
            Array custom = new object[0];
            ((IDTExtensibility2)_addIn).OnConnection(Dispatch.Wrap(App), ConnectMode.Startup, Instance, ref custom);
            foreach (string file in files) Open(file);
            ((IDTExtensibility2)_addIn).OnStartupComplete(ref custom);
            string xml = ((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.Word.Document");
            var ui = XDocument.Parse(xml).Root;
            // Only the first group in the ribbon XML is read, while Office shows every tab and
            // group the XML declares.
            _group = ui.Descendants().First(e => e.Name.LocalName == "group");
            Callback((string)ui.Attribute("onLoad"), Ribbon);
        }

        /// <summary>Runs one typed command and says what came of it.</summary>
        public string Run(string line) {
            var words = (line ?? "").Trim().Split(new[] { ' ' }, 2);
            string verb = words[0].ToLowerInvariant();
            string rest = words.Length > 1 ? words[1].Trim() : "";
            try {
                switch (verb) {
                    case "": return "";
                    case "open": return "opened " + Open(rest).Name;
                    case "new": {
                        var doc = new Doc(App, "Документ" + (++_untitled), null);
                        Loader.Load(doc, new string[0]);
                        App.Arrive(doc, true);
                        return "created " + doc.Name;
                    }
                    case "close": return App.Close(Find(rest)) ? "closed" : "the close was cancelled";
                    case "activate": Find(rest).Activate(); return "active " + App.Active.Name;
                    case "docs": return string.Join("\n", App.Open.Select(d => (d == App.Active ? "* " : "  ") + d.Name));
                    case "select": {
                        var args = rest.Split(' ');
                        var doc = Find(args[0]);
                        doc.Window.SelStart = int.Parse(args[1], CultureInfo.InvariantCulture);
                        doc.Window.SelEnd = int.Parse(args[2], CultureInfo.InvariantCulture);
                        return "selected " + doc.Window.SelStart + ".." + doc.Window.SelEnd;
                    }
                    case "print": return string.Join("\n", Printer.Lines(Find(rest), true));
                    case "view": return View(rest);
                    case "user": App.UserName = rest; return "user " + App.UserName;
                    case "track": { var args = rest.Split(' '); Find(args[0]).TrackRevisions = args[1] == "on"; return "tracking " + args[1]; }
                    case "protect": {
                        var args = rest.Split(' ');
                        var doc = Find(args[0]);
                        doc.ProtectionType = args[1] == "on" ? Doc.AllowOnlyRevisions : Doc.NoProtection;
                        if (args[1] == "on") doc.TrackRevisions = true;
                        return "only tracked changes " + args[1];
                    }
                    case "settings": return Settings();
                    case "undo": { return Find(rest).Undo(1) ? "undone" : "nothing to undo"; }
                    case "press": return Press(rest);
                    case "ribbon": return RibbonState();
                    case "script": return Script(rest);
                    case "quit": {
                        Array custom = new object[0];
                        ((IDTExtensibility2)_addIn).OnBeginShutdown(ref custom);
                        ((IDTExtensibility2)_addIn).OnDisconnection(DisconnectMode.HostShutdown, ref custom);
                        Quit = true;
                        return "bye";
                    }
                    case "help": return Help;
                }
                return "unknown command; type help";
            } catch (Exception error) {
                if (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
                return "error: " + error.Message;
            }
        }

        public const string Help =
            "open FILE | new | close DOC | activate DOC | docs | select DOC START END | print DOC\n" +
            "view DOC [markup|insdel|original|inline|comments on|off] [reviewer NAME on|off]\n" +
            "user NAME | track DOC on|off | protect DOC on|off | settings | undo DOC\n" +
            "press BUTTON-ID | ribbon | script Connect|Disconnect|State|Message | quit";

        public Doc Open(string file) {
            string path = Path.GetFullPath(file);
            var doc = new Doc(App, Path.GetFileName(path), Path.GetDirectoryName(path));
            Loader.Load(doc, File.ReadAllLines(path, Encoding.UTF8));
            App.Arrive(doc, false);
            return doc;
        }

        /// <summary>A document by its name; with none given, the one in front.</summary>
        public Doc Find(string name) {
            if (name.Length == 0) return (Doc)App.ActiveDocument;
            var doc = App.Open.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (doc == null) throw new ArgumentException("no open document " + name);
            return doc;
        }

        private string View(string rest) {
            var args = rest.Split(' ');
            var doc = Find(args[0]);
            var view = doc.Window.ViewOf;
            if (args.Length == 4 && args[1] == "reviewer") {
                if (args[3] == "on") view.Hidden.Remove(args[2]); else view.Hidden.Add(args[2]);
            } else if (args.Length == 3) {
                bool on = args[2] == "on";
                switch (args[1]) {
                    case "markup": view.ShowRevisionsAndComments = on; break;
                    case "insdel": view.ShowInsertionsAndDeletions = on; break;
                    case "original": view.RevisionsView = on ? 1 : 0; break;
                    case "inline": view.MarkupMode = on ? 1 : 0; break;
                    case "comments": view.ShowComments = on; break;
                }
            }
            return "markup " + view.ShowRevisionsAndComments + ", insdel " + view.ShowInsertionsAndDeletions
                + ", view " + view.RevisionsView + ", mode " + view.MarkupMode + ", comments " + view.ShowComments
                + ", hidden reviewers [" + string.Join(", ", view.Hidden) + "], screen updating " + App.ScreenUpdating;
        }

        private string Settings() {
            var options = App.Settings;
            var text = new StringBuilder("user " + App.UserName + " (" + App.UserInitials + "), screen updating " + App.ScreenUpdating
                + ", check language " + App.CheckLanguage + ", local user info " + options.UseLocalUserInfo
                + ", smart cut and paste " + options.SmartCutPaste + ", replace quotes " + options.AutoFormatAsYouTypeReplaceQuotes);
            foreach (var doc in App.Open) text.Append("\n" + doc.Name + ": tracking " + doc.TrackRevisions);
            return text.ToString();
        }

        private XElement Control(string id) {
            var control = _group.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id);
            if (control == null) throw new ArgumentException("the ribbon has no control " + id);
            return control;
        }

        private object Callback(string name, params object[] arguments) {
            // Word finds the callback by name, as IDispatch does.
            var method = _addIn.GetType().GetMethod(name);
            if (method == null) throw new MissingMethodException("the add-in has no callback " + name);
            return method.Invoke(_addIn, arguments);
        }

        private object Get(XElement control, string property) {
            var callback = (string)control.Attribute("get" + property);
            if (callback != null) return Callback(callback, new RibbonControl((string)control.Attribute("id"), App.Active == null ? null : App.Active.Window));
            var value = (string)control.Attribute(char.ToLowerInvariant(property[0]) + property.Substring(1));
            return property == "Enabled" ? (object)(value != "false") : value;
        }

        private string Press(string id) {
            var control = Control(id);
            if (!(bool)Get(control, "Enabled")) return id + " is disabled";
            Callback((string)control.Attribute("onAction"), new RibbonControl(id, App.Active == null ? null : App.Active.Window));
            return "pressed " + id;
        }

        /// <summary>Each control of the group with its label, and a button's state.</summary>
        public string RibbonState() {
            var lines = new List<string>();
            foreach (var control in _group.Elements()) {
                string id = (string)control.Attribute("id");
                if (control.Name.LocalName == "button")
                    lines.Add(id + ": " + Get(control, "Label") + " [" + ((bool)Get(control, "Enabled") ? "enabled" : "disabled") + "]");
                else
                    lines.Add(id + ": " + Get(control, "Label") + " | " + Get(control, "Screentip") + " | " + Get(control, "Supertip"));
            }
            return string.Join("\n", lines);
        }

        /// <summary>What a script does: it reaches the add-in's object through the instance, late-bound.</summary>
        private string Script(string member) {
            var automation = Instance.Object;
            if (automation == null) return "the add-in published no object";
            // A real script's late binding goes through IDispatch on a COM-visible object. Here
            // reflection calls the .NET member directly, so the object does not need to be visible
            // to COM.
            var type = automation.GetType();
            if (member == "State" || member == "Message")
                return (string)type.InvokeMember(member, BindingFlags.GetProperty, null, automation, null);
            type.InvokeMember(member, BindingFlags.InvokeMethod, null, automation, null);
            return member + " called";
        }
    }
}
