// Stand-in for the hub, the person's desktop assistant: it serves the drivers' named pipe, answers
// hello and prints what the drivers say. It shares no code with the drivers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rensaren.Hub {
    public sealed class HubServer : IDisposable {
        private readonly string _pipeName;
        private readonly string _refuseReason;
        private readonly IList<string> _forbid;
        private readonly TextWriter _log;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly List<IDictionary<string, object>> _received = new List<IDictionary<string, object>>();
        private readonly Dictionary<string, IDictionary<string, object>> _replies = new Dictionary<string, IDictionary<string, object>>();
        private readonly List<Link> _links = new List<Link>();
        private string _endpointFile;
        private int _nextId;
        private volatile bool _stopped;

        /// <param name="refuseReason">Null accepts every hello; otherwise each hello is refused with it.</param>
        /// <param name="forbid">The operations the hub forbids, sent with an accepted hello.</param>
        public HubServer(string pipeName, string refuseReason, IList<string> forbid, TextWriter log) {
            _pipeName = pipeName;
            _refuseReason = refuseReason;
            _forbid = forbid ?? new List<string>();
            _log = log ?? TextWriter.Null;
        }

        /// <summary>Every message a driver sent, in order.</summary>
        public IList<IDictionary<string, object>> Received {
            get { lock (_received) return new List<IDictionary<string, object>>(_received); }
        }

        /// <summary>Writes the endpoint file where the drivers look for it.</summary>
        public string WriteEndpoint(string appData) {
            string folder = Path.Combine(appData, "Rensaren", "hub");
            Directory.CreateDirectory(folder);
            _endpointFile = Path.Combine(folder, "endpoint.json");
            File.WriteAllText(_endpointFile, _json.Serialize(new Dictionary<string, object> {
                { "protocol", 1 }, { "address", @"\\.\pipe\" + _pipeName }, { "hubVersion", "1.0.0-stand-in" } }));
            return _endpointFile;
        }

        /// <summary>Serves the pipe in the background, one connection after another.</summary>
        public void Start() {
            new Thread(Accept) { IsBackground = true, Name = "hub accept" }.Start();
        }

        /// <summary>Waits until a received message matches.</summary>
        public bool WaitFor(Func<IDictionary<string, object>, bool> match, TimeSpan timeout) {
            DateTime until = DateTime.UtcNow + timeout;
            lock (_received) {
                while (true) {
                    foreach (IDictionary<string, object> message in _received)
                        if (match(message)) return true;
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(_received, left);
                }
            }
        }

        /// <summary>
        /// Sends a request to the driver connected last and gives its whole reply, or null when no
        /// driver is connected or none replied in time.
        /// </summary>
        public IDictionary<string, object> Request(string method, string paramsJson, TimeSpan timeout) {
            Link link;
            lock (_links) link = _links.Count > 0 ? _links[_links.Count - 1] : null;
            if (link == null) return null;
            string id = Interlocked.Increment(ref _nextId).ToString();
            object parameters = string.IsNullOrWhiteSpace(paramsJson) ? new Dictionary<string, object>() : _json.DeserializeObject(paramsJson);
            link.Send(new Dictionary<string, object> {
                { "jsonrpc", "2.0" }, { "id", "hub-" + id }, { "method", method }, { "params", parameters } });
            DateTime until = DateTime.UtcNow + timeout;
            lock (_replies) {
                while (true) {
                    IDictionary<string, object> reply;
                    if (_replies.TryGetValue("hub-" + id, out reply)) { _replies.Remove("hub-" + id); return reply; }
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return null;
                    Monitor.Wait(_replies, left);
                }
            }
        }

        public string Serialize(object value) { return _json.Serialize(value); }

        public void Dispose() {
            _stopped = true;
            lock (_links) foreach (Link link in _links) link.Close();
            try { if (_endpointFile != null) File.Delete(_endpointFile); } catch (IOException) { }
            // Dialing itself once releases the accept that is waiting.
            try {
                using (var wake = new NamedPipeClientStream(".", _pipeName)) wake.Connect(200);
            } catch (Exception) { }
        }

        private void Accept() {
            while (!_stopped) {
                NamedPipeServerStream pipe;
                try {
                    pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    pipe.WaitForConnection();
                } catch (Exception error) {
                    if (!_stopped) _log.WriteLine("!! the pipe failed: " + error.Message);
                    return;
                }
                if (_stopped) { pipe.Dispose(); return; }
                var link = new Link(this, pipe);
                lock (_links) _links.Add(link);
                _log.WriteLine("== a driver connected");
                new Thread(link.Read) { IsBackground = true, Name = "hub link" }.Start();
            }
        }

        private void Receive(Link link, string line) {
            IDictionary<string, object> message;
            try {
                message = _json.DeserializeObject(line) as IDictionary<string, object>;
            } catch (ArgumentException) {
                _log.WriteLine("!! not JSON: " + line);
                return;
            }
            if (message == null) return;
            _log.WriteLine("<- " + line);
            lock (_received) { _received.Add(message); Monitor.PulseAll(_received); }
            object id, method;
            message.TryGetValue("id", out id);
            message.TryGetValue("method", out method);
            if (method == null) {
                lock (_replies) { _replies[Convert.ToString(id)] = message; Monitor.PulseAll(_replies); }
                return;
            }
            if (id == null) return;   // a notification: printed, nothing to answer
            object result = new Dictionary<string, object>();
            if ((string)method == "hello")
                result = _refuseReason == null
                    ? new Dictionary<string, object> { { "accepted", true }, { "forbidden", _forbid } }
                    : new Dictionary<string, object> { { "accepted", false }, { "reason", _refuseReason } };
            link.Send(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "result", result } });
        }

        private void Lost(Link link) {
            lock (_links) _links.Remove(link);
            _log.WriteLine("== the driver hung up");
        }

        private sealed class Link {
            private readonly HubServer _hub;
            private readonly NamedPipeServerStream _pipe;
            private readonly StreamWriter _writer;

            public Link(HubServer hub, NamedPipeServerStream pipe) {
                _hub = hub;
                _pipe = pipe;
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            }

            public void Send(IDictionary<string, object> message) {
                string line = _hub._json.Serialize(message);
                _hub._log.WriteLine("-> " + line);
                try { lock (_writer) _writer.WriteLine(line); }
                catch (Exception error) { _hub._log.WriteLine("!! could not send: " + error.Message); }
            }

            public void Read() {
                try {
                    var reader = new StreamReader(_pipe, new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        if (line.Trim().Length > 0) _hub.Receive(this, line);
                } catch (Exception) {
                    // A broken pipe ends the link like a hang-up.
                }
                Close();
                _hub.Lost(this);
            }

            public void Close() {
                try { _pipe.Dispose(); } catch (Exception) { }
            }
        }
    }
}
