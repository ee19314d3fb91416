using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Office.Interop.Word;
using Rensaren.Driver;
using Rensaren.Driver.Core;
using Rensaren.WordDriver.Core;
using Process = System.Diagnostics.Process;

namespace Rensaren.WordDriver
{
    /// <summary>Adapts Word to the shared connection.</summary>
    internal sealed class WordHost : IDriverHost
    {
        private readonly Application _word;
        private DriverConnection _connection;
        private Action _changed;
        private CloseSettle _settle;

        private const string WordProcess = "WINWORD";

        public WordHost(Application word)
        {
            _word = word;
        }

        public DriverIdentity Identity { get { return WordIdentity.Driver; } }

        private void OnDocumentArrived(Document document)
        {
            _connection.ForgetAttempt();
        }

        // A rollback that cannot restore the document must surface; a batch that applied clears the warning.
        private void Warn(IDictionary<string, object> receipt, string undoLabel)
        {
            object status;
            receipt.TryGetValue("status", out status);
            object applied;
            receipt.TryGetValue("applied", out applied);
            if (status as string == "rollback_failed")
            {
                _connection.SetWarning(
                    Messages.RollbackFailed(undoLabel, applied is double ? (int)(double)applied : 0));
                return;
            }
            if (status as string == "applied")
            {
                _connection.SetWarning(null);
            }
        }

        public string ModalTitle()
        {
            return ModalWindow.Find(Rensaren.Driver.Windows.OfThisProcess(), WordIdentity.FrameClass);
        }

        public object Execute(string method, object target, string key,
            IDictionary<string, object> parameters, IList<string> forbidden)
        {
            Document document = (Document)target;
            if (method == "document.selection") return Reading.Selection(document, key);
            if (method == "document.edit")
            {
                // Refusal is checked on the raw parameters before Parse, so a refused kind is
                // reported even when the rest of the request would fail validation.
                ForbiddenOperation action = EditRequest.FirstForbidden(parameters, forbidden);
                if (action != null) return Edits.Forbidden(action);
                EditRequest request = EditRequest.Parse(parameters);
                IDictionary<string, object> receipt = Edits.Apply(document, request);
                Warn(receipt, request.UndoLabel);
                return receipt;
            }
            // Only selection, edit and read are served; any other method name throws here.
            if (method != "document.read") throw DriverConnection.UnknownMethod();
            object layer;
            parameters.TryGetValue("layer", out layer);
            object strategy;
            parameters.TryGetValue("strategy", out strategy);
            object max;
            parameters.TryGetValue("maxChars", out max);
            // A missing or non-numeric maxChars gives 20000. Larger values are capped at 1000000
            // before the int cast, so the cast cannot overflow. Math.Max lifts zero, negatives and
            // fractions below one to 1: 2.5e9 gives 1000000, -5 gives 1 and 0.4 gives 1.
            int cap = Math.Max(1, max is double ? (int)Math.Min((double)max, 1000000d) : 20000);
            // The layer takes precedence over the strategy. With neither recognised, the plain
            // text reading is returned.
            if (layer as string == "revisions") return Reading.Revisions(document, cap);
            if (layer as string == "comments") return Reading.Comments(document, cap);
            if (layer as string == "own") return Reading.Own(document, cap);
            if (strategy as string == "outline") return Reading.Outline(document, cap);
            return Reading.Text(document, cap);
        }

        public void BeforeConnect()
        {
            List<MarkerFile> orphans;
            try
            {
                // Markers left by Word processes that are no longer running.
                orphans = Recovery.Orphans(Edits.MarkerDirectory, Process.GetCurrentProcess().Id, Running);
            }
            catch (Exception ex)
            {
                Journal.Write(Edits.MarkerDirectory, "Recovery failed: " + ex.Message);
                return;
            }
            foreach (MarkerFile marker in orphans)
            {
                try
                {
                    Dictionary<string, object> outcome = Bracket.Recover(_word, marker, OpenDocument(marker.Document), SavedSince(marker));
                    // Removing the marker stops the next Word recovering from it again; what is left over
                    // is kept in a pending marker of its own.
                    BracketMarker.Remove(marker.Path);
                    // An empty outcome means nothing was left over from recovery.
                    if (outcome.Count == 0)
                        Journal.Write(Edits.MarkerDirectory, "Recovered the person's settings left by Word process " + marker.ProcessId);
                    else
                    {
                        BracketMarker.WritePending(Path.GetDirectoryName(marker.Path), marker.ProcessId,
                            marker.Document, outcome, marker.StartedAt ?? DateTime.UtcNow);
                        Journal.Write(Edits.MarkerDirectory, "Kept " + string.Join(", ", outcome.Keys) + " left by Word process " + marker.ProcessId + " for later");
                    }
                }
                catch (Exception ex)
                {
                    Journal.Write(Edits.MarkerDirectory, "Recovery of Word process " + marker.ProcessId + " failed: " + ex.Message);
                }
            }
        }

        private static bool Running(int processId)
        {
            Process process;
            try { process = Process.GetProcessById(processId); }
            catch (Exception) { return false; }  // the usual case, and not an access problem
            using (process)
            {
                // The pid may have been reused by something else.
                try
                {
                    if (!string.Equals(process.ProcessName, WordProcess, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch (Exception) { return false; }  // not Word, or not ours to ask

                // If the exit state cannot be read, the process is treated as running, so its
                // marker is not treated as orphaned.
                try { return !process.HasExited; }
                catch (Exception) { return true; }
            }
        }

        // Whether the document has been saved since the bracket was started, judged from the file; a
        // marker without a start time or a missing file counts as saved.
        private static bool SavedSince(MarkerFile marker)
        {
            // Only a write strictly later than the start counts as saved. Any failure to read the
            // file also counts as saved.
            try { return !marker.StartedAt.HasValue || !File.Exists(marker.Document) || File.GetLastWriteTimeUtc(marker.Document) > marker.StartedAt.Value; }
            catch (Exception) { return true; }
        }

        // Matches by full name, case-insensitively.
        private Document OpenDocument(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            try
            {
                foreach (Document document in _word.Documents)
                {
                    if (string.Equals(document.FullName, fullName, StringComparison.OrdinalIgnoreCase)) return document;
                }
            }
            catch (Exception) { /* no access */ }
            return null;
        }

        // The connection the add-in's shell made. Documents that arrive are told to it from now on,
        // connected or not, so that a verdict of an earlier attempt is dropped.
        public void Attach(DriverConnection connection)
        {
            _connection = connection;
            _word.DocumentOpen += OnDocumentArrived;
            _word.NewDocument += OnDocumentArrived;
        }

        // Word's events reach the connection only while it is connected.
        public void Subscribe(Action changed)
        {
            _changed = changed;
            _word.DocumentChange += OnDocumentChange;
            _word.DocumentBeforeClose += OnBeforeClose;
            _word.WindowActivate += OnWindowActivate;
        }

        public void Unsubscribe()
        {
            _word.DocumentChange -= OnDocumentChange;
            _word.DocumentBeforeClose -= OnBeforeClose;
            _word.WindowActivate -= OnWindowActivate;
            _changed = null;
            // A close still settling would otherwise report to a connection that is gone.
            if (_settle != null) _settle.Stop();
        }

        private void OnDocumentChange() { if (_changed != null) _changed(); }

        private void OnBeforeClose(Document document, ref bool cancel)
        {
            OnDocumentChange();
            // Word has not torn the document down yet at this point, so the change is reported again
            // once the close has settled.
            if (_settle == null) _settle = new CloseSettle(OnDocumentChange);
            _settle.Restart();
        }

        private void OnWindowActivate(Document document, Window window) { OnDocumentChange(); }

        public IList<TrackedDocument> OpenDocuments(bool withMetrics)
        {
            List<TrackedDocument> documents = new List<TrackedDocument>();
            Documents open;
            try { open = _word.Documents; }
            catch (Exception) { return documents; }
            foreach (Document document in open)
            {
                try { documents.Add(Describe(document, withMetrics)); }
                catch (Exception) { /* closing between reads loses that one entry */ }
            }
            return documents;
        }

        public object ActiveDocument()
        {
            // ActiveDocument is read only when a document is open; with none, the result is null.
            // Any error also yields null.
            try { return _word.Documents.Count > 0 ? _word.ActiveDocument : null; }
            catch (Exception) { return null; }
        }

        // Word's own name and path. The path is null when the document has none or it cannot be read.
        // Each metric is optional and is left out on any error.
        private static TrackedDocument Describe(Document document, bool withMetrics)
        {
            string path = null;
            try { if (!string.IsNullOrEmpty(document.Path)) path = document.FullName; }
            catch (Exception) { /* path unknown is recorded as null */ }
            // Without metrics, the entry carries null rather than an empty map.
            if (!withMetrics) return new TrackedDocument(document, document.Name, path, null);
            Dictionary<string, object> metrics = new Dictionary<string, object>();
            Count(metrics, "paragraphs", delegate() { return document.Paragraphs.Count; });
            Count(metrics, "tables", delegate() { return document.Tables.Count; });
            Count(metrics, "revisions", delegate() { return document.Revisions.Count; });
            Count(metrics, "comments", delegate() { return document.Comments.Count; });
            return new TrackedDocument(document, document.Name, path, metrics);
        }

        private static void Count(IDictionary<string, object> metrics, string name, Func<int> read)
        {
            // Counts are stored as doubles, the same numeric type the rest of the code reads from
            // requests.
            try { metrics[name] = (double)read(); }
            catch (Exception) { /* unanswerable while the document is busy: the metric is simply absent */ }
        }
    }
}
