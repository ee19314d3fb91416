using System;
using System.Windows.Forms;

namespace Rensaren.Driver {
    /// <summary>
    /// A one-second settle: every Restart starts the wait over, and once it runs out without
    /// another restart the look runs once.
    /// </summary>
    internal sealed class CloseSettle {
        private readonly Timer _timer;

        public CloseSettle(Action look) {
            // This is a Windows Forms timer, so Tick and the look run on the thread that owns the
            // message loop.
            _timer = new Timer { Interval = 1000 };
            // Stopping first makes the look fire once per settle rather than every second.
            _timer.Tick += delegate { _timer.Stop(); look(); };
        }

        /// <summary>
        /// Stop then Start resets the countdown to a full 1000 ms.
        /// </summary>
        public void Restart() { _timer.Stop(); _timer.Start(); }

        public void Stop() { _timer.Stop(); }
    }
}
