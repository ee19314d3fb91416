using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Office.Interop.PowerPoint;
using Rensaren.Driver;
using Rensaren.Driver.Core;
using Rensaren.PowerPointDriver.Core;

namespace Rensaren.PowerPointDriver {
    /// <summary>Adapts PowerPoint to the shared connection.</summary>
    internal sealed class PowerPointHost : IDriverHost {
        private readonly Application _powerPoint;
        private DriverConnection _connection;
        private Action _changed;
        private CloseSettle _settle;

        public PowerPointHost(Application powerPoint) {
            _powerPoint = powerPoint;
        }

        public DriverIdentity Identity { get { return PowerPointIdentity.Driver; } }

        /// <summary>
        /// Follows presentations arriving for as long as the add-in is loaded, not only while
        /// connected: a refused or unanswered attempt is forgotten when one arrives.
        /// </summary>
        public void Attach(DriverConnection connection) {
            _connection = connection;
            _powerPoint.PresentationOpen += OnPresentationArrived;
            _powerPoint.AfterNewPresentation += OnNewPresentation;
        }

        public void Detach() {
            if (_connection == null) return;
            _powerPoint.PresentationOpen -= OnPresentationArrived;
            _powerPoint.AfterNewPresentation -= OnNewPresentation;
            _connection = null;
        }

        private void OnPresentationArrived(Presentation presentation) {
            _connection.ForgetAttempt();
        }

        private void OnNewPresentation(Presentation presentation) { OnPresentationArrived(presentation); }

        public void BeforeConnect() {
            // PowerPoint leaves nothing behind from an earlier session that needs recovering.
        }

        public void Subscribe(Action changed) {
            _changed = changed;
            _powerPoint.PresentationOpen += OnOpen;
            _powerPoint.AfterNewPresentation += OnOpen;
            _powerPoint.PresentationClose += OnClose;
            _powerPoint.WindowActivate += OnWindowActivate;
        }

        public void Unsubscribe() {
            if (_changed == null) return;
            _powerPoint.PresentationOpen -= OnOpen;
            _powerPoint.AfterNewPresentation -= OnOpen;
            _powerPoint.PresentationClose -= OnClose;
            _powerPoint.WindowActivate -= OnWindowActivate;
            _changed = null;
            if (_settle != null) _settle.Stop();
        }

        private void OnChange() { if (_changed != null) _changed(); }

        private void OnOpen(Presentation presentation) { OnChange(); }

        private void OnClose(Presentation presentation) {
            OnChange();
            // PowerPoint still lists the presentation while it says it is closing, so the change
            // is reported again once the close has settled.
            if (_settle == null) _settle = new CloseSettle(OnChange);
            _settle.Restart();
        }

        private void OnWindowActivate(Presentation presentation, DocumentWindow window) { OnChange(); }

        public IList<TrackedDocument> OpenDocuments(bool withMetrics) {
            List<TrackedDocument> documents = new List<TrackedDocument>();
            Presentations open;
            try { open = _powerPoint.Presentations; }
            catch (Exception) { return documents; }
            foreach (Presentation presentation in open) {
                try { documents.Add(Describe(presentation, withMetrics)); }
                catch (Exception) { /* closing between reads loses that one entry */ }
            }
            return documents;
        }

        public object ActiveDocument() {
            // PowerPoint refuses ActivePresentation when no window is open, so nothing is in front
            // then; any other error also gives null.
            try { return _powerPoint.Windows.Count > 0 ? _powerPoint.ActivePresentation : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// PowerPoint's own name and path, with the slide count as the metric. The path is null for
        /// a presentation never saved.
        /// </summary>
        private static TrackedDocument Describe(Presentation presentation, bool withMetrics) {
            string path = null;
            try { if (!string.IsNullOrEmpty(presentation.Path)) path = presentation.FullName; }
            catch (Exception) { /* path unknown is recorded as null */ }
            if (!withMetrics) return new TrackedDocument(presentation, presentation.Name, path, null);
            Dictionary<string, object> metrics = new Dictionary<string, object>();
            // A count that cannot be read while the deck is busy is simply left out.
            try { metrics["slides"] = (double)presentation.Slides.Count; }
            catch (Exception) { }
            return new TrackedDocument(presentation, presentation.Name, path, metrics);
        }

        public string ModalTitle() {
            return ModalWindow.Find(Rensaren.Driver.Windows.OfThisProcess(), PowerPointIdentity.Driver.FrameClass);
        }

        /// <summary>The dialog probe between operations; a probe that fails counts as no dialog.</summary>
        private string DialogTitle() {
            try { return ModalTitle(); }
            catch (Exception) { return null; }
        }

        public object Execute(string method, object target, string key,
            IDictionary<string, object> parameters, IList<string> forbidden) {
            Presentation deck = (Presentation)target;
            if (method == "presentation.image") return Reading.SlideImage(deck, parameters);
            if (method == "presentation.edit") {
                // The clock starts with the request, so the batch's limits count from here.
                Stopwatch clock = Stopwatch.StartNew();
                return EditRunner.Run(parameters, new DeckEditor(deck, () => clock.Elapsed),
                    new UndoBoundary(_powerPoint), forbidden, () => clock.Elapsed, DialogTitle);
            }
            // Only read, image and edit are served; any other method name is refused here.
            if (method != "presentation.read") throw DriverConnection.UnknownMethod();
            object part;
            parameters.TryGetValue("part", out part);
            if (part as string == "template") return Reading.Template(deck);
            if (part as string == "selection") return Reading.Selection(deck);
            return Reading.Slides(deck, parameters);
        }
    }
}
