/*
 * Lists every top-level window that belongs to the running process. It makes one EnumWindows pass,
 * keeps only windows whose owning process id matches this process, and reads each one's class,
 * title, owner, visibility and enabled state. Results come back in the order Windows enumerates
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Rensaren.Driver.Core;

namespace Rensaren.Driver {
    /// <summary>
    /// The host process's own top-level and owned windows — one raw EnumWindows filtered to the
    /// current process, with each window's owner, class, title, visibility and enabled state.
    /// </summary>
    internal static class Windows {
        private const uint OwnerWindow = 4;    // GW_OWNER
        /// <summary>
        /// This is the buffer size for class names and titles. Longer text is cut to fit, because
        /// the count passed includes the terminating null, so at most 511 characters are kept.
        /// </summary>
        private const int MaxText = 512;

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int length);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr window, StringBuilder text, int length);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr window);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, uint relation);

        public static List<WindowInfo> OfThisProcess() {
            uint own = (uint)Process.GetCurrentProcess().Id;
            var found = new List<WindowInfo>();
            // The callback returns true for every window, so enumeration never stops early. The
            // list is complete once EnumWindows returns.
            EnumWindows(delegate(IntPtr window, IntPtr parameter) {
                uint process;
                GetWindowThreadProcessId(window, out process);
                // Windows from other processes are skipped, not collected.
                if (process != own) return true;
                var name = new StringBuilder(MaxText);
                // The return value is ignored. If the call fails, the builder stays empty and the
                // recorded class name is "".
                GetClassName(window, name, MaxText);
                var text = new StringBuilder(MaxText);
                GetWindowText(window, text, MaxText);
                // GetWindow with GW_OWNER gives IntPtr.Zero for a window that has no owner. Owner
                // is therefore zero for unowned top-level windows.
                found.Add(new WindowInfo {
                    Handle = window, Owner = GetWindow(window, OwnerWindow), ClassName = name.ToString(),
                    Title = text.ToString(), Visible = IsWindowVisible(window), Enabled = IsWindowEnabled(window) });
                return true;
            }, IntPtr.Zero);
            // The list is empty, not null, when no window matches this process.
            return found;
        }
    }
}
