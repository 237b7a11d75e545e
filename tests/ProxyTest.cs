using Interop.SAPFEWSELib;
using Newtonsoft.Json.Linq;
using RPA.Common.Library.Objects;
using RPA.Common.Library.SystemExt;
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RPA.Sap.Tests
{
    /// <summary>
    /// Serves the pipe in this process, as the proxy does, on the sample screen; the tests call
    /// SapUiControl.Instance with the default useProxy.
    /// </summary>
    public abstract class ProxyTest
    {
        protected const string Window = "/app/con[0]/ses[0]/wnd[0]";
        protected const string UserArea = Window + "/usr";
        protected const string Grid = UserArea + "/cntlGRID";
        protected const string Tree = UserArea + "/cntlTREE";

        protected static readonly SapUiControl Sap = SapUiControl.Instance;
        protected static readonly GuiApplication Screen;
        protected static readonly IntPtr MainWindow;

        static ProxyTest()
        {
            Environment.SetEnvironmentVariable("SAPGUI_SCREEN", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "screen.json"));
            new Thread(Singleton<SimplePipeRpc>.Instance.Serve) { IsBackground = true }.Start();
            Screen = SapHelper.GetApplication(IntPtr.Zero);
            MainWindow = (IntPtr)((GuiFrameWindow)Screen.FindById(Window)).Handle;
        }

        /// <summary>
        /// A selector of one entry: the id, then keys and their values.
        /// </summary>
        protected static JArray Selector(string id, params object[] keysAndValues)
        {
            JObject entry = new JObject { ["id"] = new JObject { ["value"] = id } };
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                entry[(string)keysAndValues[i]] = new JObject { ["value"] = JToken.FromObject(keysAndValues[i + 1]) };
            }
            return new JArray(entry);
        }
    }
}
