/*
 * Declares the user32 and wtsapi32 calls for global hotkeys, capture exclusion, icon release and
 * session-change notifications.
 */
using System;
using System.Runtime.InteropServices;

namespace BelsaNor {
    internal static class NativeMethods {
        /// <summary>
        /// SetLastError lets a false return be explained through Marshal.GetLastWin32Error;
        /// registration fails when another window already holds that key combination.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// 0x11 is WDA_EXCLUDEFROMCAPTURE: the window stays on screen but is left out of captures.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Registers hWnd for WM_WTSSESSION_CHANGE messages; flags chooses this session only or all
        /// sessions.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int flags);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);
    }
}
