/*
 * Runs an assistant's edit of a Word document inside a bracket. On entry it reads the person's
 * application and document settings and saves them to a marker file. It then switches them to the
 * values the assistant works with (revision tracking on, the assistant as user name, screen
 * updating and as-you-type formatting off), brings the document forward and opens one custom undo
 * entry. Leave closes that entry, reactivates the earlier window and writes the saved values back,
 * removing the marker only when all of them came back. Recover uses a marker left by an ended
 * session to plan and apply restoration without calling Open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Interop.Word;

namespace Rensaren.WordDriver
{
    /// <summary>
    /// Settings stay changed and the marker stays on disk until Leave runs. Enter is the only
    /// public way to open a bracket, and it calls Leave itself when opening fails.
    /// </summary>
    sealed class Bracket
    {
        readonly Application _word;
        readonly Document _document;
        const string ActiveWindow = "activeWindow";
        public const string Author = "ИИ-ассистент";
        const string Initials = "ИИ";
        const string TrackRevisions = "trackRevisions";

        /// <summary>
        /// Each name is read and written through Late and LateSet. Each is wanted off, and none is
        /// required.
        /// </summary>
        static readonly string[] AutoFormatOptions =
        {
            "AutoFormatAsYouTypeReplaceQuotes",         // straight quotes become «»
            "AutoFormatAsYouTypeReplaceSymbols",
            "AutoFormatAsYouTypeReplaceOrdinals",
            "AutoFormatAsYouTypeReplaceFractions",
            "AutoFormatAsYouTypeReplaceHyperlinks",
            "AutoFormatAsYouTypeApplyNumberedLists",
            "AutoFormatAsYouTypeApplyBulletedLists",
        };
        /// <summary>
        /// One managed setting. Read and Write are closures over the live Word objects captured in
        /// the constructor.
        /// </summary>
        sealed class Setting
        {
            public string Name;
            public Func<object> Read;
            public Action<object> Write;
            public object Wanted;
            public bool Required;
            public bool PerDocument;      // a per-document setting is remembered only for the document it came from
            /// <summary>
            /// Set only when the first read in Open succeeds. A setting that is not Known is never
            /// written or restored.
            /// </summary>
            public bool Known;
            /// <summary>
            /// The value Leave puts back, taken either from the live read or from a leftover
            /// marker.
            /// </summary>
            public object Original;
        }

        /// <summary>
        /// Path returned by BracketMarker.Write. It stays null if Open fails before the marker is
        /// written.
        /// </summary>
        string _marker;
        /// <summary>
        /// Set only when BringForward had to switch documents.
        /// </summary>
        Window _previousWindow;
        bool _recording;
        readonly List<Setting> _settings = new List<Setting>();
        /// <summary>
        /// Settings Leave must consider, in the order Open touched them.
        /// </summary>
        readonly List<Setting> _changed = new List<Setting>();

        Bracket(Application word, Document document)
        {
            _document = document;
            _word = word;
            var options = _word.Options;

            // Recover may pass a null document, and then only application-wide settings are
            // managed.
            if (document != null)
                Add(TrackRevisions,
                    () => _document.TrackRevisions, v => { _document.TrackRevisions = (bool)v; },
                    true, true, true);

            // Together with revision tracking, this is one of the two required settings. A failed
            // read or write of either refuses the bracket, while any other setting is skipped on
            // failure.
            Add("userName", () => _word.UserName, v => { _word.UserName = (string)v; }, Author, true);
            Add("userInitials", () => _word.UserInitials, v => { _word.UserInitials = (string)v; }, Initials, false);

            Add("useLocalUserInfo", () => Late(options, "UseLocalUserInfo"), v => LateSet(options, "UseLocalUserInfo", v), true, false);

            Add("screenUpdating", () => _word.ScreenUpdating, v => { _word.ScreenUpdating = (bool)v; }, false, false);
            Add("checkLanguage", () => _word.CheckLanguage, v => { _word.CheckLanguage = (bool)v; }, false, false);

            Add("smartCutPaste", () => Late(options, "SmartCutPaste"), v => LateSet(options, "SmartCutPaste", v), false, false);

            Add("updateFieldsAtPrint", () => Late(options, "UpdateFieldsAtPrint"), v => LateSet(options, "UpdateFieldsAtPrint", v), false, false);
            Add("updateLinksAtPrint", () => Late(options, "UpdateLinksAtPrint"), v => LateSet(options, "UpdateLinksAtPrint", v), false, false);

            // As-you-type replacements: straight quotes become «», two hyphens become a dash, «1/2» becomes ½,
            // an address becomes a link. None of it the assistant's words.
            foreach (var option in AutoFormatOptions)
            {
                Add(option,
                    () => Late(options, option), v => LateSet(options, option, v), false, false);
            }
        }

        // Open the bracket and keep it, returning it only once the document is actually changeable.
        public static Bracket Enter(Document document, string undoName, string markerDirectory)
        {
            Bracket result;
            // A failure here happens before anything is read or changed, so there is nothing to
            // restore.
            try { result = new Bracket(document.Application, document); }
            catch (Exception e) { throw new BracketRefusedException("bracket_failed", e.Message); }
            try
            {
                result.Open(undoName, markerDirectory);
                return result;
            }
            catch (Exception error)
            {
                // A refusal code from Open is kept, and any other error becomes bracket_failed.
                // Leave undoes whatever Open got to, and its list of what stayed changed travels
                // on the exception.
                var refused = error as BracketRefusedException ?? new BracketRefusedException("bracket_failed", error.Message);
                refused.Unrestored = result.Leave();
                throw refused;
            }
        }

        void Add(string name, Func<object> read, Action<object> write, object wanted, bool required, bool perDocument = false)
            => _settings.Add(new Setting { Name = name, Read = read, Write = write, Wanted = wanted, Required = required, PerDocument = perDocument });

        void Open(string undoName, string markerDirectory)
        {
            var undo = _word.UndoRecord;
            // Both checks run before any setting is read or the marker written, so a refusal here
            // leaves nothing to restore.
            if (undo.IsRecordingCustomRecord)
                throw new BracketRefusedException("editor_busy", "another add-in is recording an undo entry in Word");
            if (_document.RemovePersonalInformation)
                throw new BracketRefusedException("author_hidden", "the document removes personal information, so Word would sign the assistant's changes «Author»; the person can turn this off in the Trust Center privacy options of the document");

            int owner = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Only a marker written under this same process id counts as leftover.
            var leftover = Rensaren.WordDriver.Core.BracketMarker.Leftover(markerDirectory, owner);

            string name = DocumentName();
            var recorded = new Dictionary<string, object>();
            foreach (var setting in _settings)
            {
                try
                {
                    var now = setting.Read();
                    // After a crashed session the live value may still be the assistant's, so the
                    // original comes from the marker this process left behind, when there is one.
                    setting.Original = leftover == null ? now : leftover.Original(setting.Name, now, setting.Wanted, setting.PerDocument, name);
                    setting.Known = true;
                    recorded[setting.Name] = setting.Original;
                }
                catch (Exception) { if (setting.Required) throw new BracketRefusedException("bracket_failed", "Word did not tell its " + setting.Name); }
            }

            // The marker is written only once we know the values.
            try { _marker = Rensaren.WordDriver.Core.BracketMarker.Write(markerDirectory, owner, name, recorded); }
            catch (Exception error) { throw new BracketRefusedException("bracket_failed", "the add-in could not save the person's settings before editing: " + error.Message); }

            foreach (var setting in _settings)
            {
                if (!setting.Known) continue;
                try
                {
                    var value = setting.Read();
                    // Example: screenUpdating reads true and is wanted false, so it is written and
                    // tracked. After a crash, the leftover gives the original as true while the
                    // live value is already false. Then nothing is written, but the setting is
                    // still tracked, since it differs from the original, and Leave puts true back.
                    bool changed = !Equals(value, setting.Wanted);
                    if (changed)
                        setting.Write(setting.Wanted);
                    if (changed || !Equals(value, setting.Original))
                        _changed.Add(setting);
                }
                catch (Exception)
                {
                    if (setting.Required) throw new BracketRefusedException("bracket_failed", "Word refused to set " + setting.Name);
                }
            }

            // Runs after the settings are changed, so a failure here reaches Leave through Enter
            // and they are restored too.
            BringForward();

            // The undo entry. Every throw from Open goes to Leave, which puts the settings back and the marker out.
            undo.StartCustomRecord(undoName);
            if (!undo.IsRecordingCustomRecord)
                throw new BracketRefusedException("bracket_failed", "Word did not open the undo entry");
            _recording = true;
        }

        void BringForward()
        {
            try
            {
                var window = _word.ActiveWindow;
                // Already the active window's document, so there is no window to return to.
                if (window.Document == _document) return;
                _document.Activate();
                // Recorded only after Activate succeeds, so Leave reactivates only a window that
                // was actually left.
                _previousWindow = window;
            }
            catch (Exception error)
            {
                throw new BracketRefusedException("bracket_failed", "Word did not bring the document forward: " + error.Message);
            }
        }

        /// <summary>
        /// Reads every setting it can and hands the marker's values, the live values and the wanted
        /// values to Recovery.Plan. With them goes a flag that is true only when the document was
        /// not saved since and Recovery.Identifies accepts the marker's document name. It returns
        /// the plan's pending values plus any step that failed, including one whose name matches no
        /// setting.
        /// </summary>
        public static Dictionary<string, object> Recover(Application word, Rensaren.WordDriver.Core.MarkerFile marker, Document document, bool savedSince)
        {
            var bracket = new Bracket(word, document);
            var values = new Dictionary<string, object>();
            var wanted = new Dictionary<string, object>();
            foreach (var setting in bracket._settings)
            {
                wanted[setting.Name] = setting.Wanted;
                // An unreadable setting is simply absent from values.
                try { values[setting.Name] = setting.Read(); } catch (Exception) { }
            }
            var plan = Rensaren.WordDriver.Core.Recovery.Plan(marker.Settings, values, wanted, document != null, !savedSince && Rensaren.WordDriver.Core.Recovery.Identifies(marker.Document));
            foreach (var step in plan.Steps)
            {
                // A step that cannot be applied must not cost us the others.
                try { bracket._settings.Find(one => one.Name == step.Name).Write(step.Value); }
                catch (Exception) { plan.Pending[step.Name] = step.Value; }
            }
            return plan.Pending;
        }

        /// <summary>
        /// If Open left tracking untouched because it was already on, this adds it so Leave
        /// compares it with its original too. Appended last, it is restored first. It does nothing
        /// if tracking is already listed or was never read.
        /// </summary>
        public void RestoreTrackingOnLeave()
        {
            foreach (var setting in _settings)
                if (setting.Name == TrackRevisions && setting.Known && !_changed.Contains(setting))
                    _changed.Add(setting);
        }

        // Close the undo entry. Safe to call twice, and safe once the bracket has put everything back.
        public void EndRecord()
        {
            if (!_recording) return;
            // Cleared before the call, so a failing EndCustomRecord is not attempted again.
            _recording = false;
            try { _word.UndoRecord.EndCustomRecord(); } catch (Exception) { }
        }

        // What could not be put back. The marker is removed only when everything came back.
        public IList<string> Leave()
        {
            // Closed first, so the restoring writes fall outside the assistant's undo entry.
            EndRecord();
            var failed = new List<string>();
            if (_previousWindow != null)
            {
                try { _previousWindow.Activate(); } catch (Exception) { failed.Add(ActiveWindow); }
                _previousWindow = null;
            }
            // Walks in reverse. If userName and then screenUpdating were changed, screenUpdating
            // is restored first.
            for (int i = _changed.Count - 1; i >= 0; i--)
            {
                try
                {
                    object now = null;
                    bool known = true;
                    try { now = _changed[i].Read(); } catch (Exception) { known = false; }
                    // Restore.Needed decides from whether the read worked, the live value and the
                    // original. A failed write is reported by the setting's name.
                    if (Rensaren.WordDriver.Core.Restore.Needed(known, now, _changed[i].Original))
                        _changed[i].Write(_changed[i].Original);
                }
                catch (Exception) { failed.Add(_changed[i].Name); }
            }
            _changed.Clear();
            // The marker is kept while anything is unrestored, so its values stay available as a
            // leftover or for Recover.
            if (failed.Count > 0) return failed;
            try { Rensaren.WordDriver.Core.BracketMarker.Remove(_marker); }
            catch (Exception) { failed.Add("marker"); ForgetMarkerValues(); }
            return failed;
        }

        // If the marker cannot be removed, at least what it recorded should not outlive the bracket.
        void ForgetMarkerValues()
        {
            // Rewrites the marker in the same directory, under this process id and document name,
            // with an empty settings dictionary.
            try { Rensaren.WordDriver.Core.BracketMarker.Write(System.IO.Path.GetDirectoryName(_marker), System.Diagnostics.Process.GetCurrentProcess().Id, DocumentName(), new Dictionary<string, object>()); }
            catch (Exception) { }
        }

        string DocumentName()
        {
            try { return _document.FullName; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reflection by property name reaches the options that are set by name rather than through
        /// typed interop members. Any exception goes to the caller's catch, where a setting that is
        /// not required is skipped.
        /// </summary>
        static object Late(object target, string property)
            => target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null);
        static void LateSet(object target, string property, object value)
            => target.GetType().InvokeMember(property, BindingFlags.SetProperty, null, target, new[] { value });
    }
}
