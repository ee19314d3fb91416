/*
 * Carries JSON-RPC 2.0 messages between the driver and the hub as single lines of JSON over one
 * stream. A background thread reads each line, parses it with Json and passes it to Receive.
 * Receive sends requests that carry an id to Answer, which calls OnRequest and writes the reply.
 * Every other message is treated as a reply and completes the TaskCompletionSource that Request
 * stored under its id in _pending. Writes from any thread go through Send under one lock. Close
 * runs only once: it disposes the stream, fails every pending request and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rensaren.Driver.Core {
    /// <summary>
    /// JSON-RPC 2.0 with the hub over the dialed stream, one message a line in UTF-8, both ways:
    /// the driver's own requests and notifications, and the hub's requests answered through
    /// OnRequest.
    /// </summary>
    public sealed class HubClient : IDisposable {
        /// <summary>
        /// Codes are doubles because Json reads every number back as a double. -32603 and -32601
        /// are the JSON-RPC 2.0 codes for internal error and method not found.
        /// </summary>
        private const double InternalError = -32603;
        private const double MethodNotFound = -32601;

        private readonly Stream _stream;
        private readonly StreamWriter _writer;
        private readonly object _writing = new object();
        /// <summary>
        /// Shared by caller threads, the reader thread and the timeout continuations, so it is only
        /// touched under lock(_pending). Receive, Fail or Close removes an entry before completing
        /// its task, so each task is completed by exactly one of them.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<object>> _pending
            = new Dictionary<string, TaskCompletionSource<object>>();
        /// <summary>
        /// Only changed through Interlocked.Increment, so ids are unique across threads; the first
        /// request gets id 1.
        /// </summary>
        private int _nextId;
        /// <summary>
        /// 0 while open and 1 once closed. Close sets it with Interlocked.Exchange.
        /// </summary>
        private int _closed;

        public HubClient(Stream stream) {
            _stream = stream;
            // UTF8Encoding(false) writes no byte order mark. NewLine "\n" ends every message with
            // a single LF on any platform.
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
            // A thread of its own, because the reads block until the hub writes or hangs up.
            new Thread(Read) { IsBackground = true, Name = "Rensaren hub reader" }.Start();
        }

        /// <summary>Raised once, when the stream ends or is disposed.</summary>
        public event Action Closed;

        /// <summary>
        /// Read without a lock. A close that lands between Send's check and its write is handled by
        /// Send's catch.
        /// </summary>
        public bool IsClosed { get { return _closed != 0; } }

        /// <summary>Answers the hub's requests; a HubRequestException becomes the error reply.</summary>
        public Func<string, IDictionary<string, object>, Task<object>> OnRequest { get; set; }

        public static IDictionary<string, object> HelloParams(
            DriverIdentity identity, string version, IList<IDictionary<string, object>> documents) {
            return new Dictionary<string, object> {
                { "identity", new Dictionary<string, object> {
                    { "type", identity.Type }, { "profile", identity.Profile },
                    { "application", identity.Application }, { "frameClass", identity.FrameClass },
                    { "subject", identity.Subject }, { "capabilities", identity.Capabilities } } },
                { "version", version },
                { "documents", documents },
            };
        }

        /// <summary>
        /// Reading reply.Result rethrows the request's own failure (timeout, closed connection or
        /// hub error), so that failure faults the returned task too.
        /// </summary>
        public Task<HelloOutcome> Hello(IDictionary<string, object> hello, TimeSpan timeout) {
            return Request("hello", hello, timeout).ContinueWith(reply => {
                var result = reply.Result as IDictionary<string, object>;
                if (result == null) throw new FormatException("The hello reply carries no object");
                object accepted, reason, forbidden;
                result.TryGetValue("accepted", out accepted);
                result.TryGetValue("reason", out reason);
                result.TryGetValue("forbidden", out forbidden);
                var verbs = new List<string>();
                var listed = forbidden as IList<object>;
                if (listed != null)
                    foreach (object verb in listed)
                        if (verb is string) verbs.Add((string)verb);
                // Accepted is true only for a JSON true; a missing or non-boolean value counts as
                // refused. For example, {"accepted":true,"forbidden":["x",3]} gives Accepted true
                // and Forbidden ["x"]. A missing or non-array forbidden gives an empty list.
                return new HelloOutcome(accepted is bool && (bool)accepted, reason as string, verbs);
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        public Task<object> DocumentOpened(IDictionary<string, object> descriptor, TimeSpan timeout) {
            return Request("hub.document_opened", descriptor, timeout);
        }

        /// <summary>
        /// A notification has no id and gets no reply. If the client is closed, Send drops it
        /// without any signal.
        /// </summary>
        public void DocumentClosed(string key) {
            Notify("hub.document_closed", new Dictionary<string, object> { { "key", key } });
        }

        public void DocumentActivated(string key) {
            Notify("hub.document_activated", new Dictionary<string, object> { { "key", key } });
        }

        public void Dispose() {
            Close();
        }

        private Task<object> Request(string method, object parameters, TimeSpan timeout) {
            var reply = new TaskCompletionSource<object>();
            int number = Interlocked.Increment(ref _nextId);
            // Pending replies are keyed by the id as Receive reads it back from the wire.
            string id = number.ToString(CultureInfo.InvariantCulture);
            // The entry is registered before sending, so a reply that the reader thread gets
            // before Send returns still finds its task.
            lock (_pending) _pending[id] = reply;
            if (!Send(new Dictionary<string, object> {
                    { "jsonrpc", "2.0" }, { "id", (double)number },
                    { "method", method }, { "params", parameters } })) {
                // If Send failed on a write, it has already closed the client and Close has
                // faulted this task, so Fail finds no entry. Fail only acts when the client was
                // closed before the send.
                Fail(id, new IOException("The connection to the hub is closed"));
                return reply.Task;
            }
            // A reply that does not come in time fails the task; one that comes later is dropped.
            Task.Delay(timeout).ContinueWith(elapsed =>
                Fail(id, new TimeoutException(method + " got no reply within " + timeout)));
            return reply.Task;
        }

        private void Notify(string method, object parameters) {
            Send(new Dictionary<string, object> {
                { "jsonrpc", "2.0" }, { "method", method }, { "params", parameters } });
        }

        private bool Send(IDictionary<string, object> message) {
            if (IsClosed) return false;
            // Serialising happens outside the lock, so only the write and flush are held. The lock
            // stops lines from different threads from mixing together.
            string line = Json.Write(message);
            try {
                lock (_writing) {
                    _writer.WriteLine(line);
                    _writer.Flush();
                }
                return true;
            } catch (Exception) {
                // A failed write closes the whole client, not just this message.
                Close();
                return false;
            }
        }

        private void Fail(string id, Exception error) {
            TaskCompletionSource<object> reply;
            lock (_pending) {
                if (!_pending.TryGetValue(id, out reply)) return;
                _pending.Remove(id);
            }
            // The task is completed outside the lock, so its continuations never run while
            // _pending is locked.
            reply.TrySetException(error);
        }

        private void Read() {
            try {
                using (var reader = new StreamReader(_stream, new UTF8Encoding(false))) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        // Blank lines are skipped. Lines that do not parse, and JSON values that
                        // are not objects, are ignored without ending the session.
                        if (line.Trim().Length == 0) continue;
                        IDictionary<string, object> message;
                        try {
                            message = Json.Parse(line) as IDictionary<string, object>;
                        } catch (FormatException) {
                            continue;   // not a message; the next line may be
                        }
                        if (message != null) Receive(message);
                    }
                }
            } catch (Exception) {
                // A broken or disposed stream ends the session the same way as a hang-up.
            }
            // Every way out of the loop ends here: hang-up (ReadLine returns null), a stream error
            // or disposal.
            Close();
        }

        private void Receive(IDictionary<string, object> message) {
            object id, method;
            message.TryGetValue("id", out id);
            message.TryGetValue("method", out method);
            // A string method marks a request or notification; any other message is handled as a
            // reply to one of this client's requests.
            if (method is string) {
                // A request without an id is a notification, which the driver has no use for.
                if (id != null) Answer(id, (string)method, message);
                return;
            }
            // A numeric id becomes its invariant string, to match the keys Request makes; a string
            // id is used as it is. Any other id, a null one, or one no longer pending (for
            // example, already timed out) is dropped.
            string key = id is double ? ((double)id).ToString(CultureInfo.InvariantCulture) : id as string;
            if (key == null) return;
            TaskCompletionSource<object> reply;
            lock (_pending) {
                if (!_pending.TryGetValue(key, out reply)) return;
                _pending.Remove(key);
            }
            object error;
            if (message.TryGetValue("error", out error) && error != null) {
                var fields = error as IDictionary<string, object>;
                object code = null, text = null, data = null;
                if (fields != null) {
                    fields.TryGetValue("code", out code);
                    fields.TryGetValue("message", out text);
                    fields.TryGetValue("data", out data);
                }
                reply.TrySetException(new HubRequestException(
                    code is double ? (double)code : InternalError, text as string ?? "Error", data));
                return;
            }
            object result;
            // A reply with no result completes the task with null.
            message.TryGetValue("result", out result);
            reply.TrySetResult(result);
        }

        /// <summary>
        /// Runs on the reader thread, so the synchronous part of the handler holds up reading of
        /// later messages. Params that are not an object reach the handler as an empty dictionary.
        /// </summary>
        private void Answer(object id, string method, IDictionary<string, object> message) {
            object parameters;
            message.TryGetValue("params", out parameters);
            var handler = OnRequest;
            Task<object> work;
            try {
                work = handler != null
                    ? handler(method, parameters as IDictionary<string, object> ?? new Dictionary<string, object>())
                    : null;
                // With no handler, or a null task, the hub gets -32601. Exceptions the handler
                // throws directly are turned into a faulted task, so they are answered the same
                // way as asynchronous failures.
                if (work == null) throw new HubRequestException(MethodNotFound, "Method not found");
            } catch (Exception error) {
                var failed = new TaskCompletionSource<object>();
                failed.SetException(error);
                work = failed.Task;
            }
            work.ContinueWith(done => {
                // The id is echoed as the object it arrived as (double or string), so the hub gets
                // back the form it sent.
                var reply = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id } };
                if (done.Status == TaskStatus.RanToCompletion) {
                    reply["result"] = done.Result;
                } else {
                    // GetBaseException unwraps AggregateException to the innermost exception, so a
                    // HubRequestException thrown inside an async handler still sets the code. A
                    // canceled task has no exception and is answered as a canceled internal error.
                    Exception error = done.Exception != null ? done.Exception.GetBaseException() : null;
                    var refused = error as HubRequestException;
                    var fields = new Dictionary<string, object>();
                    if (refused != null) {
                        fields["code"] = refused.Code;
                        fields["message"] = refused.Message;
                        if (refused.ErrorData != null) fields["data"] = refused.ErrorData;
                    } else {
                        fields["code"] = InternalError;
                        fields["message"] = "Internal error: " + (error != null ? error.Message : "the request was canceled");
                    }
                    reply["error"] = fields;
                }
                // If the client closed while the handler ran, Send returns false and the reply is
                // lost.
                Send(reply);
            });
        }

        private void Close() {
            // Only the first caller gets past this line. Read's own final Close, and any later
            // one, returns at once.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            // Errors from disposing the stream are ignored so that the pending requests are still
            // failed and Closed is still raised.
            try { _stream.Dispose(); } catch (Exception) { }
            List<TaskCompletionSource<object>> waiting;
            lock (_pending) {
                waiting = new List<TaskCompletionSource<object>>(_pending.Values);
                _pending.Clear();
            }
            foreach (TaskCompletionSource<object> reply in waiting)
                reply.TrySetException(new IOException("The connection to the hub closed"));
            var raise = Closed;
            // Raised on whichever thread closed the client: the reader, a failed Send, or Dispose.
            if (raise != null) raise();
        }
    }
}
