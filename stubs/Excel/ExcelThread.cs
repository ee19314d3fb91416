// Stand-in for Excel: Excel's main thread, with its Windows Forms message loop; typed commands run
// on it one at a time, as Excel handles a person's clicks.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Rensaren.ExcelStandIn {
    public sealed class ExcelThread {
        private Control _ui;
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);
        private Exception _failed;

        public ExcelShell Shell { get; private set; }

        /// <summary>Starts Excel on a thread of its own and waits until the add-in is loaded.</summary>
        public void Start() {
            var thread = new Thread(() => Loop(null)) { IsBackground = true, Name = "Excel main" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            _ready.WaitOne();
            if (_failed != null) throw new InvalidOperationException("Excel's stand-in did not start", _failed);
        }

        /// <summary>Runs Excel on the calling thread until quit; started runs once the add-in is loaded.</summary>
        public void Loop(Action started) {
            try {
                _ui = new Control();
                _ui.CreateControl();
                Shell = new ExcelShell();
            } catch (Exception error) {
                _failed = error;
                _ready.Set();
                return;
            }
            _ready.Set();
            if (started != null) _ui.BeginInvoke(started);
            Application.Run();
        }

        /// <summary>Runs a command on Excel's thread and waits for what it prints.</summary>
        public string Run(string command) {
            return (string)_ui.Invoke(new Func<string>(() => After(Shell.Run(command))));
        }

        /// <summary>
        /// Queues a command without waiting, for one that shows a dialog: its output comes from
        /// EndInvoke once the dialog is answered.
        /// </summary>
        public IAsyncResult Post(string command, Action<string> printed) {
            return _ui.BeginInvoke(new Func<string>(() => {
                string output = After(Shell.Run(command));
                if (printed != null) printed(output);
                return output;
            }));
        }

        public string Result(IAsyncResult posted) {
            return (string)_ui.EndInvoke(posted);
        }

        private string After(string output) {
            if (Shell.Quit) Application.ExitThread();
            return output;
        }
    }
}
