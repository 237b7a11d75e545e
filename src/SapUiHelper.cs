using Interop.SAPFEWSELib;
using System;
using System.Windows;

namespace RPA.Sap
{
    /// <summary>
    /// Screen rectangles of SAP GUI components.
    /// </summary>
    public static class SapUiHelper
    {
        /// <summary>
        /// A visual component's screen rectangle; Rect.Empty for others.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static Rect GetComponentRect(GuiComponent component)
        {
            if (component is GuiVComponent visual)
            {
                return new Rect(visual.ScreenLeft, visual.ScreenTop, visual.Width, visual.Height);
            }
            return Rect.Empty;
        }

        /// <summary>
        /// Whether the component's screen rectangle holds the point, and that rectangle.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static Tuple<bool, Rect> IsPointInComponentRect(GuiComponent component, int x, int y)
        {
            Rect rect = GetComponentRect(component);
            return Tuple.Create(rect.Contains(x, y), rect);
        }
    }
}
