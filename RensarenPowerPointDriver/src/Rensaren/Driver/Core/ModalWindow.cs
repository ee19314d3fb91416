using System;
using System.Collections.Generic;

namespace Rensaren.Driver.Core {
    /// <summary>One window of this process, as Windows.OfThisProcess reads it.</summary>
    public sealed class WindowInfo {
        public IntPtr Handle;
        public IntPtr Owner;
        public string ClassName;
        public string Title;
        public bool Visible;
        public bool Enabled;
    }

    public static class ModalWindow {
        /// <summary>
        /// The title of a modal dialog shown over the host's frame window, or null. A modal dialog
        /// is a visible window owned by a frame of the given class while that frame is disabled.
        /// </summary>
        public static string Find(IList<WindowInfo> windows, string frameClass) {
            foreach (WindowInfo frame in windows) {
                if (frame.ClassName != frameClass || frame.Enabled) continue;
                foreach (WindowInfo window in windows)
                    if (window.Visible && window.Owner == frame.Handle && window.Owner != IntPtr.Zero)
                        return window.Title ?? "";
            }
            return null;
        }
    }
}
