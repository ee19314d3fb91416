/*
 * Lists the top-level windows whose creating thread belongs to the current process. It uses
 * EnumWindows with a callback that filters by process id and reads each window's class, title,
 * owner, visibility and enabled flag. EnumWindows runs the callback synchronously, so the list is
 * complete when OfThisProcess returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Rensaren.Driver.Core;

namespace Rensaren.Driver
{
    /// <summary>
    /// The top-level windows of this process, with their owner, class, title,
    /// visibility and enabled state.
    /// </summary>
    internal static class Windows
    {
        private const uint OwnerWindow = 0x04;  // GW_OWNER
        /// <summary>
        /// Buffer size for class names and titles; longer text comes back truncated to fit.
        /// </summary>
        private const int MaxText = 512;

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int length);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int length);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint relation);

        public static List<WindowInfo> OfThisProcess()
        {
            uint own = (uint)Process.GetCurrentProcess().Id;
            List<WindowInfo> found = new List<WindowInfo>();
            EnumWindows(delegate(IntPtr window, IntPtr parameter) {
                uint pid;
                GetWindowThreadProcessId(window, out pid);
                // Windows of other processes are skipped; returning true keeps the enumeration
                // going.
                if (pid != own) return true;
                StringBuilder classBuf = new StringBuilder(MaxText);
                GetClassName(window, classBuf, MaxText);
                StringBuilder textBuf = new StringBuilder(MaxText);
                GetWindowText(window, textBuf, MaxText);
                // Owner is IntPtr.Zero for a window with no owner, as GetWindow with GW_OWNER
                // reports.
                found.Add(new WindowInfo {
                    Handle = window,
                    Owner = GetWindow(window, OwnerWindow),
                    ClassName = classBuf.ToString(),
                    Title = textBuf.ToString(),
                    Visible = IsWindowVisible(window),
                    Enabled = IsWindowEnabled(window),
                });
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Matches the native EnumWindowsProc signature; a callback returning false would stop the
        /// enumeration early.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
    }
}
