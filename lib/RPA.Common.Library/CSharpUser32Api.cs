using System.Runtime.InteropServices;

namespace RPA.Common.Library.SystemExt
{
    /// <summary>
    /// The calls into Windows' user32.dll that the robot makes.
    /// </summary>
    public static class CSharpUser32Api
    {
        public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const int MOUSEEVENTF_LEFTUP = 0x0004;

        /// <summary>
        /// A window's rectangle in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width => right - left;
            public int Height => bottom - top;

            /// <summary>
            /// Whether the point lies inside, as PtInRect counts it: the right and bottom edges lie outside.
            /// </summary>
            public bool Contains(int x, int y)
            {
                return left <= x && x < right && top <= y && y < bottom;
            }
        }

        /// <summary>
        /// A point in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(System.IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);
    }
}
