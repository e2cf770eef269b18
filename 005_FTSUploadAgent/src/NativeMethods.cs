/*
 * Declares the Win32 calls of a message loop. GetMessage fills a MSG, which TranslateMessage and
 * DispatchMessage then process, and PostQuitMessage makes a later GetMessage return 0. PostMessage
 * and the two thread-id calls let code post to a window or compare threads.
 */
using System;
using System.Runtime.InteropServices;

namespace FTSUploadAgent
{
    /// <summary>
    /// A Win32 message as GetMessage fills it in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG
    {
        /// <summary>
        /// Fields follow the Win32 MSG layout in order; the cursor point is split into ptX and ptY,
        /// which lay out like a nested POINT.
        /// </summary>
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>
    /// The Win32 calls of the agent's message loop and of its exit request.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns a positive value for a message, 0 after a quit message and -1 on failure, so a
        /// loop that tests only for nonzero keeps running on errors.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        public static extern IntPtr DispatchMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        public static extern void PostQuitMessage(int nExitCode);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a post failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
    }
}
