using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Rensaren.Driver.Core;

namespace Rensaren.Driver.Core {
    public sealed class DriverConnection {
        /// <summary>
        /// A JSON-RPC server-error code, used for requests that cannot start at all.
        /// </summary>
        private const double ServerError = -32000;
        private const double MethodNotFound = -32601;

        // -32602 Invalid params: the request named a document this connection does not know.
        private const double InvalidParams = -32602;

        // A host cannot service calls while a dialog is displayed, so a request that arrives while a
        // modal dialog is showing is refused with this code.
        private const double EditorModal = -32010;

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

        // How long a host may take to get free before an edit request gives up instead of starting.
        private static readonly TimeSpan EditStartDeadline = TimeSpan.FromSeconds(45);

        // Methods with this suffix are edits, which are held to EditStartDeadline.
        private const string EditSuffix = ".edit";

        private readonly IDriverHost _host;
        private readonly string _version;
        private readonly Func<Action, bool> _onMain;
        private readonly Func<IList<HubEndpoint>> _endpoints;
        private readonly Func<HubEndpoint, Stream> _dial;
        private DocumentTracker _tracker;
        private HubClient _client;
        private bool _reconcilePending;
        private int _attempt;

        public DriverConnection(
            IDriverHost host, string version, Func<Action, bool> onMain,
            Func<IList<HubEndpoint>> endpoints, Func<HubEndpoint, Stream> dial) {
            _host = host;
            _version = version;
            _onMain = onMain;
            _endpoints = endpoints;
            _dial = dial;
            State = ConnectionState.NotConnected;
            Message = "Не подключено. Нажмите «Подключиться», чтобы ассистент Rensaren видел открытые документы.";
        }

        public event Action Changed;

        public ConnectionState State { get; private set; }

        public string Message { get; private set; }

        /// <summary>Verbs the hub refused, handed to the host with every request.</summary>
        public IList<string> Forbidden { get; private set; }

        /// <summary>
        /// Whether the last refusal was the hub's version_mismatch, so the status label can tell it
        /// apart from every other refusal.
        /// </summary>
        public bool RefusedForVersion { get; private set; }

        /// <summary>
        /// The unsupported document the status row is disclosing, or null — the one condition that
        /// overrides Message.
        /// </summary>
        public string Warning { get; private set; }

        public void SetWarning(string warning) {
            Warning = warning;
            SetState(State, Message);
        }

        /// <summary>
        /// Called when a new document arrives, so that a verdict from an earlier attempt is
        /// dropped where the messages say so, and the next connect is judged afresh.
        /// </summary>
        public void ForgetAttempt() {
            if (!Messages.ForgetsAttemptOnNewDocument(State)) return;
            RefusedForVersion = false;
            SetState(ConnectionState.NotConnected, "Не подключено. Нажмите «Подключиться», чтобы ассистент Rensaren видел открытые документы.");
        }

        // -- Connecting ------------------------------------------

        /// <summary>
        /// The session starts here and nowhere else: a document opening does not connect.
        /// </summary>
        public void Connect() {
            if (State == ConnectionState.Connecting || State == ConnectionState.Connected) return;
            _host.BeforeConnect();
            SetState(ConnectionState.Connecting, "Подключаемся к Rensaren…");
            // The attempt number lets Finish ignore the result of an attempt that a Disconnect or
            // a newer Connect has replaced.
            var attempt = ++_attempt;
            // A fresh tracker per attempt; it only becomes _tracker if the hub accepts the hello.
            var tracker = new DocumentTracker();
            var hello = HubClient.HelloParams(_host.Identity, _version,
                tracker.Snapshot(_host.OpenDocuments(true), _host.ActiveDocument()));
            Task.Run(() => Open(hello))
                .ContinueWith(task => {
                    // If marshalling fails, the add-in is shutting down, and an opened client
                    // would otherwise be leaked.
                    if (!_onMain(() => Finish(task, tracker, attempt))) Discard(task);
                });
        }

        /// <summary>
        /// Close the pipe and unsubscribe.
        /// </summary>
        public void Disconnect() {
            Warning = null;
            // Moving the counter on makes any Connect still in flight discard its result in
            // Finish.
            _attempt++;
            HubClient client = _client;
            _client = null;
            // _client is cleared before disposing, so the Closed callback's OnLost sees a
            // different client and does nothing.
            if (client != null) client.Dispose();
            _host.Unsubscribe();
            SetState(ConnectionState.NotConnected, "Не подключено. Нажмите «Подключиться», чтобы ассистент Rensaren видел открытые документы.");
        }

        private Tuple<HubClient, HelloOutcome> Open(IDictionary<string, object> hello) {
            return EndpointDiscovery.FirstLive(_endpoints(),
                (endpoint) => Open(endpoint, hello),
                (opened) => opened.Item2.Accepted,
                (refused) => refused.Item1.Dispose());
        }

        private Tuple<HubClient, HelloOutcome> Open(
            HubEndpoint endpoint, IDictionary<string, object> hello) {
            Stream stream;
            try {
                stream = _dial(endpoint);
            } catch (Exception) {
                return null;   // refused, or deleted in the gap since the scan
            }
            if (stream == null) return null;
            var client = new HubClient(stream);
            try {
                // Blocking on Result is acceptable here because Open runs on a pool thread, not
                // the main thread.
                return Tuple.Create(client, client.Hello(hello, RequestTimeout).Result);
            } catch (Exception) {
                client.Dispose();
                return null;   // old protocol, wrong app, or unresponsive: keep scanning
            }
        }

        private static void Discard(Task<Tuple<HubClient, HelloOutcome>> task) {
            // Faulted or canceled tasks carry no client, so there is nothing to dispose.
            if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                task.Result.Item1.Dispose();
        }

        private void Finish(
            Task<Tuple<HubClient, HelloOutcome>> task, DocumentTracker tracker, int attempt) {
            // Guards against a Disconnect or a newer Connect that happened while the hello was in
            // flight.
            if (attempt != _attempt || State != ConnectionState.Connecting) {
                Discard(task);   // Disconnected meanwhile
                return;
            }
            var opened = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
            if (opened == null) {
                SetState(ConnectionState.NotFound, "Rensaren не найден. Запустите Rensaren, войдите и нажмите «Подключиться» ещё раз.");
                return;
            }
            HubClient client = opened.Item1;
            var outcome = opened.Item2;
            if (!outcome.Accepted) {
                client.Dispose();
                // Set only for a refusal, so it stays as it was after an acceptance.
                RefusedForVersion = outcome.Reason == "version_mismatch";
                SetState(ConnectionState.Refused, Messages.Refused(outcome, _version, _host.Identity));
                return;
            }
            _client = client;
            _tracker = tracker;
            Forbidden = outcome.Forbidden;
            // Both a hang-up and an abandoned BeginInvoke are harmless: OnLost ignores a client
            // that is no longer current.
            client.Closed += () => _onMain(() => OnLost(client));
            client.OnRequest = Answer;
            // Subscribing after _client and _tracker are set means a host callback always finds
            // them in place.
            _host.Subscribe(ScheduleReconcile);
            SetState(ConnectionState.Connected, "Подключено: ассистент Rensaren видит открытые документы.");
            // A hang-up before Closed was subscribed is answered here.
            if (client.IsClosed) {
                OnLost(client);
                return;
            }
            // The first reconcile reports anything that changed between the snapshot and now.
            ScheduleReconcile();
        }

        // -- Executing hub requests --------------------

        private Task<object> Answer(string method, IDictionary<string, object> parameters) {
            // A live modal window means the host is not listening, and the main thread may be inside
            // that dialog, so the refusal is answered without marshalling onto it.
            var completion = new TaskCompletionSource<object>();
            // Checked off the main thread as well, so a blocked dialog does not leave the request
            // hanging.
            var refusal = ModalRefusal();
            if (refusal != null) { completion.SetException(refusal); return completion.Task; }

            // Started before marshalling, so the wait for the main thread counts toward the edit
            // deadline.
            var waiting = Stopwatch.StartNew();
            object key;
            parameters.TryGetValue("key", out key);
            if (!_onMain(() => {
                try {
                    // Checked again because a dialog may have opened while the call was queued.
                    refusal = ModalRefusal();
                    if (refusal != null) throw refusal;
                    // Only methods ending in ".edit" are held to the 45-second deadline; reads run
                    // however late they start.
                    if (method.EndsWith(EditSuffix, StringComparison.Ordinal)
                        && waiting.Elapsed > EditStartDeadline)
                        throw new HubRequestException(
                            ServerError, _host.Identity.Application
                                + " was busy for too long; the batch was not started");
                    completion.SetResult(Execute(method, key as string, parameters));
                } catch (Exception error) {
                    completion.SetException(error);
                }
            })) completion.SetException(new HubRequestException(
                ServerError, _host.Identity.Application + " is closing"));
            return completion.Task;
        }

        /// <summary>
        /// The refusal for the host's modal dialog, if one is showing, or null. A probe that fails
        /// counts as no dialog.
        /// </summary>
        private HubRequestException ModalRefusal() {
            string title;
            // The probe is host code; if it throws, the request goes ahead instead of being
            // refused.
            try { title = _host.ModalTitle(); }
            catch (Exception) { return null; }
            if (title == null) return null;
            return new HubRequestException(EditorModal,
                _host.Identity.Application + " is showing a dialog",
                new Dictionary<string, object> { { "title", title } });
        }

        private object Execute(string method, string key, IDictionary<string, object> parameters) {
            object handle;
            // A missing key, no session, or a key from an earlier snapshot all fail the same way,
            // with Invalid params.
            if (key == null || _tracker == null || (handle = _tracker.Find(key)) == null)
                throw new HubRequestException(InvalidParams, "No open document with key " + key);
            return _host.Execute(method, handle, key, parameters, Forbidden);
        }

        /// <summary>A method the host this runs in does not serve, phrased as the wire's
        /// "the host has no such method".</summary>
        public static HubRequestException UnknownMethod() {
            return new HubRequestException(MethodNotFound, "Method not found");
        }

        // -- Lifecycle notifications from the host callbacks ----------

        private void OnLost(HubClient client) {
            // Reference comparison against the current client; a stale client's Closed does
            // nothing.
            if (client != _client) return;   // already disconnected deliberately
            _client = null;
            _host.Unsubscribe();
            SetState(ConnectionState.NotConnected, "Связь с Rensaren прервалась. Нажмите «Подключиться», когда будете готовы.");
        }

        /// <summary>
        /// Coalesce a burst of host callbacks into one reconcile on the host's main thread;
        /// the flag clears inside it, before the host is read, so one arriving during
        /// the read schedules another.
        /// </summary>
        private void ScheduleReconcile() {
            // Without this flag, each host event in a burst would queue its own reconcile.
            if (_reconcilePending) return;
            _reconcilePending = true;
            _onMain(Reconcile);
        }

        private void Reconcile() {
            // Cleared before reading the host, so an event during the read schedules one more
            // pass.
            _reconcilePending = false;
            HubClient client = _client;
            DocumentTracker tracker = _tracker;
            // A reconcile queued before a disconnect finds no client here and returns.
            if (client == null || tracker == null) return;
            DocumentChanges changes = tracker.Reconcile(_host.OpenDocuments(false), _host.ActiveDocument());
            foreach (string key in changes.Closed) client.DocumentClosed(key);
            foreach (IDictionary<string, object> descriptor in changes.Opened)
                client.DocumentOpened(descriptor, RequestTimeout).ContinueWith(sent => { var _ = sent.Exception; });
            if (changes.Activated != null) client.DocumentActivated(changes.Activated);
        }

        /// <summary>
        /// Changed is raised on every call, even if nothing changed; SetWarning relies on this to
        /// repaint.
        /// </summary>
        private void SetState(ConnectionState state, string message) {
            State = state;
            Message = message;
            // Copied to a local so that an unsubscribe between the check and the call cannot cause
            // a null call.
            var raise = Changed;
            if (raise != null) raise();
        }
    }
}
