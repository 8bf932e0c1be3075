/*
 * Wraps Win32 window functions so callers can list top-level windows, find a process's child
 * window and ask a window to close. Each enumeration fills a local variable captured by its
 * callback, which runs synchronously inside the native call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Fenvovan.LORRERIX.Installers.Common.Native
{
    /// <summary>
    /// Window functions of user32.dll (Windows only).
    /// </summary>
    public static class User32
    {
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Native callback signature: returning true continues the enumeration, returning false
        /// stops it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static List<IntPtr> EnumerateWindowHandles()
        {
            var handles = new List<IntPtr>();
            // The delegate only has to live during this call, because EnumWindows calls back
            // before it returns.
            EnumWindows((hWnd, lParam) =>
            {
                handles.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            return handles;
        }

        /// <summary>
        /// The first child window of parent that belongs to the process, or IntPtr.Zero.
        /// </summary>
        public static IntPtr FindChildWindow(IntPtr parent, int processId)
        {
            var found = IntPtr.Zero;
            EnumChildWindows(parent, (hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out var windowProcessId);
                // A window owned by another process returns true, so the enumeration moves on to
                // the next child.
                if (windowProcessId != processId)
                {
                    return true;
                }

                found = hWnd;
                // Returning false stops after the first match, so later matching children are
                // never seen.
                return false;
            }, IntPtr.Zero);
            return found;
        }

        public static void CloseWindow(IntPtr hWnd)
        {
            // PostMessage queues WM_CLOSE and returns without waiting, so the window may still be
            // open when this returns, or may refuse to close.
            PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
