using System;
using System.Windows.Forms;

namespace Rensaren.Driver
{
    /// <summary>
    /// Runs a look one second after the last restart. A WinForms timer, so it ticks
    /// on the UI thread's own message loop.
    /// </summary>
    internal sealed class CloseSettle
    {
        private readonly Timer _timer = new Timer { Interval = 1000 };

        /// <summary>
        /// The tick stops the timer first, so the look runs once per restart rather than every
        /// second.
        /// </summary>
        public CloseSettle(Action look)
        {
            _timer.Tick += delegate {
                _timer.Stop();
                look();
            };
        }

        /// <summary>
        /// Stop then Start resets the full second, so a burst of restarts yields a single look.
        /// </summary>
        public void Restart()
        {
            _timer.Stop();
            _timer.Start();
        }

        public void Stop() { _timer.Stop(); }
    }
}
