// Stand-in for SAP GUI's running object table wrapper (SapROTWr), which is not on these machines: the running
// SAP GUI is the screen in the JSON file that the environment variable SAPGUI_SCREEN names.
using Interop.SAPFEWSELib;
using System;

namespace SapROTWr
{
    public class CSapROTWrapper
    {
        private static readonly object loadLock = new object();
        private static SapGuiEntry running;

        /// <summary>
        /// The running SAP GUI for "SAPGUI", its screen loaded on first use; null when no screen is named.
        /// </summary>
        public object GetROTEntry(string name)
        {
            string path = Environment.GetEnvironmentVariable("SAPGUI_SCREEN");
            if (name != "SAPGUI" || string.IsNullOrEmpty(path))
            {
                return null;
            }
            lock (loadLock)
            {
                return running ??= new SapGuiEntry(Screen.Load(path));
            }
        }
    }

    /// <summary>
    /// The running SAP GUI's entry, which hands out its scripting engine.
    /// </summary>
    public class SapGuiEntry
    {
        private readonly GuiApplication application;

        internal SapGuiEntry(GuiApplication application)
        {
            this.application = application;
        }

        public object GetScriptingEngine()
        {
            return application;
        }
    }
}
