using Interop.SAPFEWSELib;
using SapROTWr;
using System;
using System.Reflection;

namespace RPA.Sap
{
    /// <summary>
    /// Reaches the running SAP GUI.
    /// </summary>
    public static class SapHelper
    {
        /// <summary>
        /// SAP GUI's scripting engine, from its entry "SAPGUI" in the running object table.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        public static GuiApplication GetApplication(IntPtr hWnd)
        {
            object sapGui = new CSapROTWrapper().GetROTEntry("SAPGUI") ?? throw new InvalidOperationException("SAP GUI is not running");
            return (GuiApplication)sapGui.GetType().InvokeMember("GetScriptingEngine", BindingFlags.InvokeMethod, null, sapGui, null);
        }
    }
}
