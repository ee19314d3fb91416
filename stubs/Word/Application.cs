// Stand-in for Word: the application object the add-in is handed, with its documents, the person's
// settings, the undo record and the events Word raises as documents open, close and come to the front.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Rensaren.WordStandIn {
    public sealed class WordApp : MarshalByRefObject {
        public readonly List<Doc> Open = new List<Doc>();
        public Doc Active;
        public readonly UndoRecordImpl Undo = new UndoRecordImpl();
        public readonly OptionsImpl Settings = new OptionsImpl();

        public object Documents { get { return new Docs(this); } }

        public object ActiveDocument {
            get {
                // Word refuses the call when no document is open.
                if (Active == null) throw new COMException("This command is not available because no document is open.");
                return Active;
            }
        }

        public object ActiveWindow { get { return ((Doc)ActiveDocument).Window; } }
        public bool ScreenUpdating { get; set; } = true;
        public string UserName { get; set; } = "Пользователь";
        public string UserInitials { get; set; } = "П";
        public object Options { get { return Settings; } }
        public bool CheckLanguage { get; set; } = true;
        public object UndoRecord { get { return Undo; } }

        private readonly Dictionary<string, List<Delegate>> _handlers = new Dictionary<string, List<Delegate>>();

        /// <summary>An event handler the add-in adds or removes, by the event's name.</summary>
        public void Listen(string name, Delegate handler, bool add) {
            List<Delegate> list;
            if (!_handlers.TryGetValue(name, out list)) _handlers[name] = list = new List<Delegate>();
            if (add) list.Add(handler); else list.Remove(handler);
        }

        /// <summary>Raises an event; returns the arguments as the handlers left them, for Cancel.</summary>
        private object[] Raise(string name, params object[] arguments) {
            List<Delegate> list;
            if (!_handlers.TryGetValue(name, out list)) return arguments;
            foreach (var handler in list.ToArray()) {
                for (int i = 0; i < arguments.Length; i++) arguments[i] = Dispatch.Wrap(arguments[i]);
                try { handler.DynamicInvoke(arguments); }
                catch (System.Reflection.TargetInvocationException error) { Console.Error.WriteLine("add-in handler failed: " + error.InnerException); }
            }
            return arguments;
        }

        /// <summary>A document arrives in front, with the events Word raises for it.</summary>
        public void Arrive(Doc document, bool created) {
            Open.Add(document);
            Active = document;
            Raise(created ? "NewDocument" : "DocumentOpen", document);
            Raise("WindowActivate", document, document.Window);
            Raise("DocumentChange");
        }

        /// <summary>Closes a document unless a handler cancels; the next one comes to the front.</summary>
        public bool Close(Doc document) {
            if ((bool)Raise("DocumentBeforeClose", document, false)[1]) return false;
            Open.Remove(document);
            if (Active == document) {
                Active = Open.Count > 0 ? Open[Open.Count - 1] : null;
                if (Active != null) Raise("WindowActivate", Active, Active.Window);
            }
            Raise("DocumentChange");
            return true;
        }

        public void Activate(Doc document) {
            if (Active == document) return;
            Active = document;
            Raise("WindowActivate", document, document.Window);
            Raise("DocumentChange");
        }
    }

    public sealed class Docs : MarshalByRefObject {
        private readonly WordApp _app;
        public Docs(WordApp app) { _app = app; }
        public IEnumerator GetEnumerator() { return new List<Doc>(_app.Open).GetEnumerator(); }
        public int Count { get { return _app.Open.Count; } }
    }

    /// <summary>Word keeps one custom undo record at a time; changes made inside it undo as one entry.</summary>
    public sealed class UndoRecordImpl : MarshalByRefObject {
        public bool IsRecordingCustomRecord { get; private set; }
        /// <summary>Tells one record from the next, so each document pushes one entry per record.</summary>
        public int Serial;
        public string Name;

        public void StartCustomRecord(string Name = "") {
            if (IsRecordingCustomRecord) return;
            IsRecordingCustomRecord = true;
            this.Name = Name;
            Serial++;
        }

        public void EndCustomRecord() { IsRecordingCustomRecord = false; }
    }

    /// <summary>The options the add-in reads and writes by name.</summary>
    public sealed class OptionsImpl : MarshalByRefObject {
        public bool UseLocalUserInfo { get; set; }
        public bool SmartCutPaste { get; set; } = true;
        public bool UpdateFieldsAtPrint { get; set; }
        public bool UpdateLinksAtPrint { get; set; }
        public bool AutoFormatAsYouTypeReplaceQuotes { get; set; } = true;
        public bool AutoFormatAsYouTypeReplaceSymbols { get; set; } = true;
        public bool AutoFormatAsYouTypeReplaceOrdinals { get; set; } = true;
        public bool AutoFormatAsYouTypeReplaceFractions { get; set; } = true;
        public bool AutoFormatAsYouTypeReplaceHyperlinks { get; set; } = true;
        public bool AutoFormatAsYouTypeApplyNumberedLists { get; set; } = true;
        public bool AutoFormatAsYouTypeApplyBulletedLists { get; set; } = true;
    }
}
