using System.Windows;
using static RPA.Common.Library.SystemExt.CSharpUser32Api;

namespace RPA.Common.Library.WindowsExt
{
    /// <summary>
    /// Conversions of user32 rectangles into WPF's.
    /// </summary>
    public static class RectExtensions
    {
        /// <summary>
        /// The rectangle as a <see cref="Rect"/>: left, top, width and height.
        /// </summary>
        public static T Conv<T>(this RECT rect)
        {
            return (T)(object)new Rect(rect.left, rect.top, rect.Width, rect.Height);
        }
    }
}
