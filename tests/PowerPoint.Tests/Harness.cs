using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Rensaren.Hub;
using Rensaren.PowerPointStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensaren.PowerPoint.Tests {
    /// <summary>
    /// PowerPoint's stand-in with the add-in loaded, on a thread of its own that runs the message
    /// loop, and the hub stand-in serving a pipe of the tests' own. Tests type commands as a person
    /// would and send requests as the hub would.
    /// </summary>
    public sealed class Office : IDisposable {
        private static readonly string AppData = Path.Combine(Path.GetTempPath(), "rensaren-ppt-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _thread;
        private Control _main;
        public StandIn StandIn;
        public HubServer Hub;

        static Office() {
            // Mono reads the application data folders from these at each call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(AppData, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(AppData, "data"));
        }

        public Office() {
            Hub = StartHub(null);
            var ready = new ManualResetEvent(false);
            _thread = new Thread(() => {
                StandIn = new StandIn(TextWriter.Null);
                StandIn.Start("RensarenPowerPointDriver", "Rensaren.PowerPointDriver");
                _main = new Control();
                _main.CreateControl();
                ready.Set();
                Application.Run();
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            ready.WaitOne();
        }

        public static HubServer StartHub(IList<string> forbid, string refuse = null) {
            var hub = new HubServer("rensaren-ppt-" + Guid.NewGuid().ToString("N"), refuse, forbid, TextWriter.Null);
            hub.WriteEndpoint(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            hub.Start();
            return hub;
        }

        /// <summary>Runs a test against another hub, then gives the add-in back to the usual one.</summary>
        public void WithHub(HubServer hub, Action body) {
            var usual = Hub;
            Disconnect();
            Hub = hub;
            try {
                body();
            } finally {
                Disconnect();
                hub.Dispose();
                Hub = usual;
                usual.WriteEndpoint(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
        }

        public string Run(string command) {
            return (string)_main.Invoke((Func<string>)(() => StandIn.Run(command)));
        }

        public bool Until(Func<bool> done) {
            for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; Thread.Sleep(50))
                if (done()) return true;
            return false;
        }

        public bool IsConnected { get { return Run("ribbon").Contains("\"Rensaren: подключено\""); } }

        public void Connect() {
            if (IsConnected) return;
            Run("press RensarenConnect");
            Assert.True(Until(() => IsConnected));
        }

        public void Disconnect() {
            if (IsConnected) Run("press RensarenDisconnect");
        }

        /// <summary>Opens a sample once; the tests that change a deck open a copy of their own.</summary>
        public string Open(string sample, string asName = null) {
            string name = asName ?? sample;
            if (!Run("list").Contains(" " + name + " ")) {
                string file = Path.Combine(AppData, name);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", sample), file, true);
                Assert.StartsWith("opened", Run("open " + file));
            }
            return name;
        }

        /// <summary>The key the hub knows a presentation by: the newest hello or opening that names it.</summary>
        public string Key(string title) {
            string key = null;
            Until(() => (key = Descriptors().LastOrDefault(d => (string)d["title"] == title)?["key"] as string) != null);
            return key;
        }

        /// <summary>Whether a message the hub received is a call of this method (replies name none).</summary>
        public static bool Is(IDictionary<string, object> message, string method) {
            object name;
            return message.TryGetValue("method", out name) && (string)name == method;
        }

        public static object Param(IDictionary<string, object> message, string name) {
            return ((IDictionary<string, object>)message["params"])[name];
        }

        public IEnumerable<IDictionary<string, object>> Descriptors() {
            foreach (var message in Hub.Received) {
                var parameters = message.ContainsKey("params") ? message["params"] as IDictionary<string, object> : null;
                if (parameters == null) continue;
                if ((string)message["method"] == "hello")
                    foreach (IDictionary<string, object> document in (object[])parameters["documents"]) yield return document;
                if ((string)message["method"] == "hub.document_opened") yield return parameters;
            }
        }

        /// <summary>A request as the hub sends it, with the presentation's key added to its params.</summary>
        public IDictionary<string, object> Request(string method, string title, string moreParams = "") {
            var reply = Hub.Request(method, "{\"key\":\"" + Key(title) + "\"" + moreParams + "}", TimeSpan.FromSeconds(30));
            Assert.NotNull(reply);
            return reply;
        }

        public IDictionary<string, object> Result(string method, string title, string moreParams = "") {
            var reply = Request(method, title, moreParams);
            Assert.True(reply.ContainsKey("result"), reply.ContainsKey("error") ? Hub.Serialize(reply["error"]) : "no result");
            return (IDictionary<string, object>)reply["result"];
        }

        public void Dispose() {
            _main.Invoke((Action)(() => { StandIn.Quit(); Application.ExitThread(); }));
            Hub.Dispose();
            try { Directory.Delete(AppData, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("PowerPoint")]
    public sealed class PowerPointCollection : ICollectionFixture<Office> { }
}
