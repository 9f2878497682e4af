/*
 * Declares the user32 calls and interop structs used to find a top-level window by class or title,
 * read and change its placement (shown, minimized or maximized, and its bounds), and bring it to
 * the foreground.
 */
#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace Prirorio
{
    /// <summary>
    /// The user32 calls that bring the running copy's window to the front.
    /// </summary>
    internal static class WinApi
    {
        #region Nested types

        public enum ShowCommand
        {
            /// <summary>
            /// These match the Win32 show values SW_SHOWMINIMIZED (2) and SW_SHOWMAXIMIZED (3).
            /// </summary>
            Minimized = 2,
            Maximize = 3
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// WINDOWPLACEMENT (44 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowPlacement
        {
            /// <summary>
            /// Win32 requires Length to be set to the size of this struct before calling
            /// GetWindowPlacement or SetWindowPlacement.
            /// </summary>
            public int Length;
            public int Flags;
            /// <summary>
            /// Declared as an enum over int, so it stays four bytes and keeps the native layout.
            /// </summary>
            public ShowCommand ShowCmd;
            public POINT MinPosition;
            public POINT MaxPosition;
            public RECT NormalPosition;
        }

        #endregion

        #region Methods

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WindowPlacement lpwndpl);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPlacement(IntPtr hWnd, ref WindowPlacement lpwndpl);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        #endregion
    }
}
