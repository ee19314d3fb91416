using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Rensaren.Driver.Core
{
    /// <summary>
    /// The driver's whole surface toward Rensaren: the attach handshake, the document
    /// announcements, the connection state, and the commands the Hub sends down.
    /// </summary>
    public sealed class DriverConnection
    {
        // Error codes the Hub understands.
        private const double ServerError = -32000;
        private const double MethodNotFound = -32601;
        private const double InvalidParams = -32602;
        /// <summary>
        /// Returned while the host shows a modal dialog; the data carries the dialog's title.
        /// </summary>
        private const double EditorModal = -32010;
        private const string EditSuffix = ".edit";
        private const string DisconnectedMessage = "Не подключено. Нажмите «Подключиться», чтобы ассистент Rensaren видел открытые документы.";
        // How long a hello or a document announcement waits for the Hub's answer.
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
        // Not a deadline on the batch itself: a batch takes as long as the edit
        // takes; only the wait to start one is bounded.
        private static readonly TimeSpan EditStartDeadline = TimeSpan.FromSeconds(45);

        private readonly IDriverHost _host;
        private readonly string _version;
        private readonly Func<Action, bool> _onMain;
        private readonly Func<IList<HubEndpoint>> _endpoints;
        private readonly Func<HubEndpoint, Stream> _dial;
        private DocumentTracker _tracker;
        private HubClient _client;
        /// <summary>
        /// Collapses several host events into one pending reconcile on the main thread.
        /// </summary>
        private bool _reconcilePending;
        /// <summary>
        /// Bumped by each Connect and Disconnect; a finishing hello whose number differs is stale.
        /// </summary>
        private int _attempt;

        public DriverConnection(IDriverHost host, string version, Func<Action, bool> onMain,
                                Func<IList<HubEndpoint>> endpoints, Func<HubEndpoint, Stream> dial)
        {
            _host = host;
            _version = version;
            _onMain = onMain;
            _endpoints = endpoints;
            _dial = dial;
            State = ConnectionState.NotConnected;
            Message = "Не подключено. Нажмите «Подключиться», чтобы ассистент Rensaren видел открытые документы.";
        }

        /// <summary>Raised whenever the state or the message changes.</summary>
        public event Action Changed;

        public ConnectionState State { get; private set; }
        public string Message { get; private set; }
        public IList<string> Forbidden { get; private set; }
        /// <summary>True while the Hub refused this driver as too old - the one refusal worth telling the user twice.</summary>
        public bool RefusedForVersion { get; private set; }
        /// <summary>A persistent notice, shown in place of the message.</summary>
        public string Warning { get; private set; }

        public void SetWarning(string warning)
        {
            Warning = warning;
            // Re-sets the same state only to raise Changed, so the label picks up the warning.
            SetState(State, Message);
        }

        /// <summary>
        /// A document opened since the refusal, so retrying is worth offering once.
        /// </summary>
        public void ForgetAttempt()
        {
            // Only states Messages allows are reset; otherwise a new document leaves the state as
            // it is.
            if (!Messages.ForgetsAttemptOnNewDocument(State)) return;
            RefusedForVersion = false;
            SetState(ConnectionState.NotConnected, DisconnectedMessage);
        }

        public void Connect()
        {
            // A second press while connecting or connected does nothing, so only one hello is ever
            // in flight.
            if (State == ConnectionState.Connecting || State == ConnectionState.Connected) return;
            _host.BeforeConnect();
            SetState(ConnectionState.Connecting, "Подключаемся к Rensaren…");
            int attempt = ++_attempt;
            DocumentTracker tracker = new DocumentTracker();
            // The snapshot is taken on the main thread before the handshake; changes during it are
            // caught by the reconcile after Finish.
            IList<IDictionary<string, object>> documents = tracker.Snapshot(_host.OpenDocuments(true), _host.ActiveDocument());
            IDictionary<string, object> hello = HubClient.HelloParams(_host.Identity, _version, documents);
            // Dialing and the hello block, so they run off the UI thread.
            Task.Run(delegate {
                return Open(hello);
            }).ContinueWith(delegate(Task<Tuple<HubClient, HelloOutcome>> task) {
                // Back on the main thread; when the host is closing, the client is dropped.
                if (!_onMain(delegate { Finish(task, tracker, attempt); })) Discard(task);
            });
        }

        public void Disconnect()
        {
            Warning = null;
            // Finish compares this counter, so a hello still in flight is discarded when it lands.
            _attempt++;   // any hello already in flight is owned by the abandoned attempt
            HubClient client = _client;
            _client = null;
            if (client != null) client.Dispose();
            _host.Unsubscribe();
            SetState(ConnectionState.NotConnected, DisconnectedMessage);
        }

        /// <summary>
        /// Dials the recorded Hubs in the given order and hellos to each until one
        /// accepts; a refusal is kept only when none accepts. Transport failures fall
        /// through to the next candidate.
        /// </summary>
        private Tuple<HubClient, HelloOutcome> Open(IDictionary<string, object> hello)
        {
            return EndpointDiscovery.FirstLive<Tuple<HubClient, HelloOutcome>>(
                _endpoints(), delegate(HubEndpoint endpoint) { return Open(endpoint, hello); },
                delegate(Tuple<HubClient, HelloOutcome> opened) { return opened.Item2.Accepted; },
                delegate(Tuple<HubClient, HelloOutcome> refused) { refused.Item1.Dispose(); });
        }

        /// <summary>
        /// Null stands for a transport failure, which FirstLive skips; a refusal comes back as a
        /// tuple.
        /// </summary>
        private Tuple<HubClient, HelloOutcome> Open(HubEndpoint endpoint, IDictionary<string, object> hello)
        {
            Stream stream;
            try
            {
                stream = _dial(endpoint);
            }
            catch (Exception)
            {
                return null;
            }
            if (stream == null) return null;
            HubClient client = new HubClient(stream);
            try
            {
                // Blocks this worker thread for up to the request timeout waiting for the hello
                // answer.
                return Tuple.Create(client, client.Hello(hello, RequestTimeout).GetAwaiter().GetResult());
            }
            catch (Exception)
            {
                client.Dispose();
                return null;
            }
        }

        private static void Discard(Task<Tuple<HubClient, HelloOutcome>> task)
        {
            // A faulted or cancelled task carries no client, so there is nothing to dispose.
            if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
                task.Result.Item1.Dispose();
        }

        private void Finish(Task<Tuple<HubClient, HelloOutcome>> task, DocumentTracker tracker, int attempt)
        {
            // Also stale if the state changed meanwhile, e.g. a disconnect that then reset the
            // state.
            if (attempt != _attempt || State != ConnectionState.Connecting)
            {
                Discard(task);   // a stale attempt: disconnected or retried meanwhile
                return;
            }
            Tuple<HubClient, HelloOutcome> opened = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
            if (opened == null)
            {
                SetState(ConnectionState.NotFound, "Rensaren не найден. Запустите Rensaren, войдите и нажмите «Подключиться» ещё раз.");
                return;
            }
            HubClient client = opened.Item1;
            HelloOutcome outcome = opened.Item2;
            if (!outcome.Accepted)
            {
                client.Dispose();
                // Only a version mismatch keeps this flag; any other refusal clears it.
                RefusedForVersion = outcome.Reason == "version_mismatch";
                SetState(ConnectionState.Refused, Messages.Refused(outcome, _version, _host.Identity));
                return;
            }
            _client = client;
            _tracker = tracker;
            Forbidden = outcome.Forbidden;
            // Closed may fire on the reader thread, so loss handling is posted to the main thread.
            client.Closed += delegate { _onMain(delegate { OnLost(client); }); };
            client.OnRequest = Answer;
            _host.Subscribe(ScheduleReconcile);
            SetState(ConnectionState.Connected, "Подключено: ассистент Rensaren видит открытые документы.");
            // The pipe may have closed before Closed was hooked; checking here catches that case.
            if (client.IsClosed) OnLost(client);
            else ScheduleReconcile();   // documents that changed during the handshake
        }

        /// <summary>
        /// Reader thread. Requests run inside the host, so they go to its main thread;
        /// the reply completes asynchronously.
        /// </summary>
        private Task<object> Answer(string method, IDictionary<string, object> parameters)
        {
            TaskCompletionSource<object> completion = new TaskCompletionSource<object>();
            // Checked on the reader thread first so a modal refusal answers at once without
            // waiting for the main thread.
            HubRequestException refusal = ModalRefusal();
            if (refusal != null)
            {
                completion.SetException(refusal);
                return completion.Task;
            }
            Stopwatch waiting = Stopwatch.StartNew();
            object key;
            parameters.TryGetValue("key", out key);
            if (!_onMain(delegate {
                try
                {
                    // Checked again on the main thread, since a dialog may have opened while the
                    // request waited.
                    HubRequestException error = ModalRefusal();
                    if (error != null) throw error;
                    // An edit that waited too long to start is refused unexecuted
                    // rather than run late.
                    if (method.EndsWith(EditSuffix, StringComparison.Ordinal) && waiting.Elapsed > EditStartDeadline)
                        throw new HubRequestException(ServerError, _host.Identity.Application + " was busy for too long; the batch was not started", null);
                    // A key that is missing or not a string arrives as null and is refused by
                    // Execute.
                    completion.SetResult(Execute(method, key as string, parameters));
                }
                catch (Exception failure)
                {
                    completion.SetException(failure);
                }
            })) completion.SetException(new HubRequestException(ServerError, _host.Identity.Application + " is closing", null));
            return completion.Task;
        }

        /// <summary>
        /// Refuses a request while the host shows a modal dialog, naming its title.
        /// </summary>
        private HubRequestException ModalRefusal()
        {
            string title;
            try
            {
                title = _host.ModalTitle();
            }
            catch (Exception)
            {
                return null;
            }
            if (title == null) return null;
            return new HubRequestException(EditorModal, _host.Identity.Application + " is showing a dialog",
                                           new Dictionary<string, object> { { "title", title } });
        }

        private object Execute(string method, string key, IDictionary<string, object> parameters)
        {
            // A request before the tracker exists, or with no key, fails the same way as an
            // unknown key.
            object handle = key != null && _tracker != null ? _tracker.Find(key) : null;
            if (handle == null)
                throw new HubRequestException(InvalidParams, "No open document with key " + key, null);
            return _host.Execute(method, handle, key, parameters, Forbidden);
        }

        public static HubRequestException UnknownMethod()
        {
            return new HubRequestException(MethodNotFound, "Method not found", null);
        }

        private void OnLost(HubClient client)
        {
            // A late Closed from a replaced or disposed client must not drop the current
            // connection.
            if (client != _client) return;   // a connection already replaced or dropped
            _client = null;
            _host.Unsubscribe();
            SetState(ConnectionState.NotConnected, "Связь с Rensaren прервалась. Нажмите «Подключиться», когда будете готовы.");
        }

        private void ScheduleReconcile()
        {
            if (_reconcilePending) return;
            _reconcilePending = true;
            _onMain(Reconcile);
        }

        private void Reconcile()
        {
            // Cleared first so host events during this pass schedule another reconcile.
            _reconcilePending = false;
            HubClient client = _client;
            // Nothing to send when disconnected; the flag is still cleared so later reconciles can
            // run.
            if (client == null || _tracker == null) return;
            DocumentChanges changes = _tracker.Reconcile(_host.OpenDocuments(false), _host.ActiveDocument());
            // Closings go first, then openings, then the activation.
            foreach (string key in changes.Closed) client.DocumentClosed(key);
            foreach (IDictionary<string, object> opened in changes.Opened)
                client.DocumentOpened(opened, RequestTimeout).ContinueWith(delegate(Task<string> sent) { var ignored = sent.Exception; });
            if (changes.Activated != null) client.DocumentActivated(changes.Activated);
        }

        /// <summary>
        /// Always raises Changed, even when state and message are unchanged.
        /// </summary>
        private void SetState(ConnectionState state, string message)
        {
            State = state;
            Message = message;
            Action changed = Changed;
            if (changed != null) changed();
        }
    }
}
