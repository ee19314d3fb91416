using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Rensaren.Hub;
using Rensaren.WordStandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rensaren.WordDriver.Tests {
    /// <summary>
    /// Word's stand-in with the add-in loaded, running its message loop on a thread of its own, and
    /// a hub stand-in in the same process. Commands go through the same interpreter a person types into.
    /// </summary>
    public sealed class Session : IDisposable {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "word-tests-" + Process.GetCurrentProcess().Id);
        public readonly string Folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        public readonly HubServer Hub;
        public readonly StandIn Word = new StandIn();

        static Session() {
            // The driver finds the hub and keeps its markers under the profile these point at.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        public static string AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

        /// <summary>Documents are given as name and text; the hub is left out with hub false.</summary>
        public Session(string[] documents, bool hub = true, string refuse = null, params string[] forbid) {
            Directory.CreateDirectory(Folder);
            var files = new List<string>();
            for (int i = 0; i + 1 < documents.Length; i += 2) {
                string path = Path.Combine(Folder, documents[i]);
                File.WriteAllText(path, documents[i + 1]);
                files.Add(path);
            }
            File.Delete(Path.Combine(AppData, "Rensaren", "hub", "endpoint.json"));
            if (hub) {
                Hub = new HubServer("word-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8), refuse, forbid, TextWriter.Null);
                Hub.WriteEndpoint(AppData);
                Hub.Start();
            }
            _loop.Invoke(new Action(() => Word.Start(files)));
        }

        /// <summary>
        /// One message loop for the whole run, as Word has one main thread; every session's stand-in
        /// lives on it.
        /// </summary>
        private static readonly Control _loop = Loop();

        private static Control Loop() {
            Control loop = null;
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() => {
                loop = new Control();
                loop.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            return loop;
        }

        public string Run(string command) {
            return (string)_loop.Invoke(new Func<string>(() => Word.Run(command)));
        }

        public string State { get { return Run("script State"); } }

        public string Until(Func<bool> done) {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            return State;
        }

        /// <summary>Presses Connect and waits for the attempt to end.</summary>
        public string Connect() {
            Run("press RensarenConnect");
            return Until(() => State != "Connecting");
        }

        public IDictionary<string, object> Request(string method, string json) {
            return Hub.Request(method, json, TimeSpan.FromSeconds(30));
        }

        /// <summary>The result of a request as JSON, or its error as JSON.</summary>
        public string Ask(string method, string json) {
            var reply = Request(method, json);
            return Hub.Serialize(reply.ContainsKey("result") ? reply["result"] : reply["error"]);
        }

        public bool Heard(string method, Func<IDictionary<string, object>, bool> match = null) {
            return Hub.WaitFor(m => m.ContainsKey("method") && (string)m["method"] == method
                && (match == null || match((IDictionary<string, object>)m["params"])), TimeSpan.FromSeconds(10));
        }

        public void Dispose() {
            Run("quit");
            if (Hub != null) Hub.Dispose();
        }
    }
}
