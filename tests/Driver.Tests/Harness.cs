using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rensaren.Driver;
using Rensaren.Driver.Core;
using Rensaren.Hub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Rensaren.Driver.Tests {
    /// <summary>A host of the test's own: documents are plain objects, requests echo their params.</summary>
    internal sealed class TestHost : IDriverHost {
        /// <summary>
        /// Handed to the driver in this order by OpenDocuments; tests edit it on the add-in thread
        /// before raising Changed.
        /// </summary>
        public readonly List<TrackedDocument> Documents = new List<TrackedDocument>();
        public object Active;
        /// <summary>
        /// The callback stored by Subscribe; tests invoke it to signal that documents changed.
        /// </summary>
        public Action Changed;
        public bool Subscribed;
        /// <summary>
        /// Returns the title of a blocking dialog, or null for none; tests replace it to simulate a
        /// dialog.
        /// </summary>
        public Func<string> Modal = () => null;

        public DriverIdentity Identity {
            get {
                return new DriverIdentity("test-com", "document", "Test", "TestFrame", "документами теста",
                    new List<object> { "test.echo" });
            }
        }

        public void BeforeConnect() { }
        /// <summary>
        /// Returns a copy, so later edits to Documents do not alter a list the driver holds;
        /// withMetrics is ignored, and each document keeps the metrics it was built with.
        /// </summary>
        public IList<TrackedDocument> OpenDocuments(bool withMetrics) { return new List<TrackedDocument>(Documents); }
        public object ActiveDocument() { return Active; }
        public void Subscribe(Action changed) { Changed = changed; Subscribed = true; }
        public void Unsubscribe() { Subscribed = false; }
        public string ModalTitle() { return Modal(); }

        public object Execute(string method, object document, string key,
            IDictionary<string, object> parameters, IList<string> forbidden) {
            // Gives the -32603 case in ConnectionTests; any name other than test.echo gives
            // -32601.
            if (method == "test.fail") throw new InvalidOperationException("broken");
            if (method != "test.echo") throw DriverConnection.UnknownMethod();
            // Finds the title by handle, so the reply shows which document the driver resolved the
            // key to.
            return new Dictionary<string, object> { { "title", Documents.Find(d => d.Handle == document).Title },
                { "params", parameters }, { "forbidden", forbidden } };
        }
    }

    /// <summary>The add-in instance Office hands over, whose Object property a script reads.</summary>
    public sealed class AddInInstance {
        public object Object { get; set; }
    }

    /// <summary>
    /// The shared driver as an add-in joins it: an AddInShell connected on a thread of its own that
    /// runs a message loop, with a hub stand-in serving a pipe of the test's own.
    /// </summary>
    internal sealed class Harness : IDisposable {
        /// <summary>
        /// One folder per test process, shared by every harness; test parallelization is off, since
        /// this folder and the environment variable are shared.
        /// </summary>
        private static readonly string AppData = Path.Combine(Path.GetTempPath(), "rensaren-driver-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _thread;
        private Control _main;
        public readonly TestHost Host = new TestHost();
        public readonly AddInInstance Instance = new AddInInstance();
        public AddInShell Shell;
        public HubServer Hub;

        static Harness() {
            // Mono reads the application data folder from here at each call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        }

        public Harness() {
            // ConnectionTests relies on these values: the first document has 3 pages, the second
            // has no metrics and is active.
            Host.Documents.Add(new TrackedDocument(new object(), "Отчёт", "/docs/report.docx",
                new Dictionary<string, object> { { "pages", 3d } }));
            Host.Documents.Add(new TrackedDocument(new object(), "План", "/docs/plan.docx", null));
            Host.Active = Host.Documents[1].Handle;
            var ready = new ManualResetEvent(false);
            // The shell and the marshalling control are created on this thread, so Invoke on _main
            // runs where the shell lives; the constructor waits on ready until both exist.
            _thread = new Thread(() => {
                Shell = new AddInShell(Assembly.GetExecutingAssembly(), "none");
                Shell.Connect(Host, Instance);
                _main = new Control();
                _main.CreateControl();
                ready.Set();
                Application.Run();
            });
            _thread.SetApartmentState(ApartmentState.STA);
            // A background thread, so a message loop that is never stopped does not keep the
            // process alive.
            _thread.IsBackground = true;
            _thread.Start();
            ready.WaitOne();
        }

        public DriverConnection Connection { get { return Shell.Connection; } }

        public void ServeHub(string refuse = null, params string[] forbid) {
            // The pipe name gets 12 random hex characters; refuse is the reason hello is refused
            // with (null accepts), and forbid lists kinds passed to the driver. Each call replaces
            // Hub.
            Hub = new HubServer("rensaren-test-" + Guid.NewGuid().ToString("N").Substring(0, 12), refuse, forbid, null);
            Hub.WriteEndpoint(AppData);
            Hub.Start();
        }

        /// <summary>Runs an action on the add-in's main thread, as Office's callbacks run.</summary>
        public T OnMain<T>(Func<T> action) { return (T)_main.Invoke(action); }

        public void OnMain(Action action) { _main.Invoke(action); }

        /// <summary>
        /// Polls up to 400 times at 50 ms, about 20 seconds, evaluating the condition on the add-in
        /// thread; false means it never held.
        /// </summary>
        public bool Until(Func<bool> condition) {
            for (int i = 0; i < 400; i++) {
                if (OnMain(condition)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public void Connect() {
            // Waits only until Connecting is left; whether the result is Connected, Refused or
            // NotFound is for the test to check.
            OnMain(() => Shell.PressConnect());
            Until(() => Connection.State != ConnectionState.Connecting);
        }

        public IDictionary<string, object> Ask(string method, string parameters) {
            return Hub.Request(method, parameters, TimeSpan.FromSeconds(20));
        }

        public void Dispose() {
            // Errors are swallowed so disposal goes on even if the shell or its thread already
            // failed.
            try { OnMain(() => Shell.Disconnect()); } catch (Exception) { }
            if (Hub != null) Hub.Dispose();
            // BeginInvoke posts ExitThread to end Application.Run without waiting for the thread.
            try { _main.BeginInvoke((Action)Application.ExitThread); } catch (Exception) { }
        }
    }
}
