// Stand-in for SAP GUI's screen (see GuiComponent.cs): loads the components from JSON, shows each frame
// window as a real, empty X window, and gives the focus to the component under a mouse click.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Interop.SAPFEWSELib
{
    internal static class Screen
    {
        private const int ButtonPress = 4;
        private const long ButtonPressMask = 1L << 2;

        private static IntPtr display;

        /// <summary>
        /// Loads the screen. Each JSON object is a component: its class (by default its type), its name,
        /// its members and its children.
        /// </summary>
        public static GuiApplication Load(string path)
        {
            display = XOpenDisplay(null);
            if (display == IntPtr.Zero)
            {
                throw new InvalidOperationException("SAP GUI's stand-in needs an X display: set DISPLAY");
            }
            GuiApplication application = (GuiApplication)Load(JObject.Parse(File.ReadAllText(path)), null);
            XSync(display, false);
            new Thread(FocusOnClick) { IsBackground = true }.Start(application);
            return application;
        }

        private static GuiComponent Load(JObject node, GuiComponent parent)
        {
            string name = "Interop.SAPFEWSELib." + (string)(node["class"] ?? node["type"]);
            GuiComponent component = (GuiComponent)Activator.CreateInstance(typeof(Screen).Assembly.GetType(name, true));
            JObject members = new JObject(node.Properties().Where(p => p.Name != "children"));
            JsonSerializer.CreateDefault().Populate(members.CreateReader(), component);
            component.Parent = parent;
            if (component is GuiFrameWindow window)
            {
                ulong id = XCreateSimpleWindow(display, XDefaultRootWindow(display), window.ScreenLeft, window.ScreenTop, (uint)window.Width, (uint)window.Height, 0, 0, 0xffffff);
                XStoreName(display, id, window.Text());
                XSelectInput(display, id, ButtonPressMask);
                XMapWindow(display, id);
                window.Handle = (int)id;
            }
            foreach (JObject child in node["children"] ?? new JArray())
            {
                component.children.Add(Load(child, component));
            }
            return component;
        }

        /// <summary>
        /// Gives the focus to the smallest component under each left click on a window, as SAP GUI does.
        /// </summary>
        private static void FocusOnClick(object application)
        {
            IntPtr xEvent = Marshal.AllocHGlobal(192);
            while (true)
            {
                // Polled, not waited for: a thread blocked in Xlib would keep Mono from ending the process.
                if (XPending(display) == 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                XNextEvent(display, xEvent);
                if (Marshal.ReadInt32(xEvent) != ButtonPress)
                {
                    continue;
                }
                // XButtonEvent: the window at offset 32, the point on the screen at 72 and 76.
                long handle = Marshal.ReadInt64(xEvent, 32);
                int x = Marshal.ReadInt32(xEvent, 72);
                int y = Marshal.ReadInt32(xEvent, 76);
                GuiFrameWindow window = ((GuiComponent)application).Descendants().OfType<GuiFrameWindow>().First(w => w.Handle == handle);
                window.Descendants().OfType<GuiVComponent>()
                    .Where(c => c.ScreenLeft <= x && x < c.ScreenLeft + c.Width && c.ScreenTop <= y && y < c.ScreenTop + c.Height)
                    .OrderBy(c => c.Width * c.Height)
                    .First()
                    .SetFocus();
            }
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern ulong XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern ulong XCreateSimpleWindow(IntPtr display, ulong parent, int x, int y, uint width, uint height, uint borderWidth, ulong border, ulong background);

        [DllImport("libX11.so.6")]
        private static extern int XStoreName(IntPtr display, ulong window, string name);

        [DllImport("libX11.so.6")]
        private static extern int XSelectInput(IntPtr display, ulong window, long mask);

        [DllImport("libX11.so.6")]
        private static extern int XMapWindow(IntPtr display, ulong window);

        [DllImport("libX11.so.6")]
        private static extern int XSync(IntPtr display, bool discard);

        [DllImport("libX11.so.6")]
        private static extern int XPending(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XNextEvent(IntPtr display, IntPtr xEvent);
    }
}
