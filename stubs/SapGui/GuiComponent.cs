// Stand-in for SAP GUI Scripting (Interop.SAPFEWSELib), which is not on these machines: only the members
// that RPA.Sap calls, answering from the screen that SapROTWr.CSapROTWrapper loads from JSON.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Interop.SAPFEWSELib
{
    /// <summary>
    /// A list of components, such as a container's children.
    /// </summary>
    public class GuiComponentCollection : List<GuiComponent>
    {
    }

    /// <summary>
    /// A list of plain values, such as column titles or node keys.
    /// </summary>
    public class GuiCollection : List<object>
    {
        public GuiCollection(IEnumerable<object> items) : base(items)
        {
        }
    }

    /// <summary>
    /// Any object of the scripting model: its id is its parent's id and its own name.
    /// </summary>
    public class GuiComponent
    {
        internal readonly GuiComponentCollection children = new GuiComponentCollection();

        public string Name { get; set; }
        public string Type { get; set; }
        public GuiComponent Parent { get; internal set; }
        public string Id => $"{Parent?.Id}/{Name}";

        /// <summary>
        /// The component itself and all below it, parents before children.
        /// </summary>
        internal IEnumerable<GuiComponent> Descendants()
        {
            return new[] { this }.Concat(children.SelectMany(c => c.Descendants()));
        }
    }

    /// <summary>
    /// A component shown on the screen. Text is answered as a method, as SAP GUI's dispatch interface
    /// answers a late-bound call of a property.
    /// </summary>
    public class GuiVComponent : GuiComponent
    {
        internal const int RowHeight = 20;

        [JsonProperty("text")]
        private string text = "";

        public int ScreenLeft { get; set; }
        public int ScreenTop { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public string Text()
        {
            return text;
        }

        public void Text(string value)
        {
            text = value;
        }

        /// <summary>
        /// Makes this component the focus of the window that holds it.
        /// </summary>
        public void SetFocus()
        {
            GuiComponent window = this;
            while (!(window is GuiFrameWindow))
            {
                window = window.Parent;
            }
            ((GuiFrameWindow)window).GuiFocus = this;
        }
    }

    /// <summary>
    /// A shown component that holds others.
    /// </summary>
    public class GuiVContainer : GuiVComponent
    {
        public GuiComponentCollection Children()
        {
            return children;
        }
    }

    /// <summary>
    /// A window, shown as a real, empty X window at its screen rectangle, whose id is its Handle.
    /// </summary>
    public class GuiFrameWindow : GuiVContainer
    {
        public int Handle { get; internal set; }
        public GuiVComponent GuiFocus { get; internal set; }
    }

    /// <summary>
    /// The scripting engine: its connections, and every component by id.
    /// </summary>
    public class GuiApplication : GuiComponent
    {
        public GuiComponentCollection Connections => children;

        /// <summary>
        /// The component with that id; an error when there is none.
        /// </summary>
        public GuiComponent FindById(string id)
        {
            return Descendants().FirstOrDefault(c => c.Id == id) ?? throw new ArgumentException($"The control could not be found by id: {id}");
        }
    }

    /// <summary>
    /// A connection to a SAP system: its sessions.
    /// </summary>
    public class GuiConnection : GuiComponent
    {
        public GuiComponentCollection Sessions => children;
    }

    /// <summary>
    /// A session: its windows.
    /// </summary>
    public class GuiSession : GuiComponent
    {
        public GuiComponentCollection Children => children;

        /// <summary>
        /// The window opened last, which is on top.
        /// </summary>
        public GuiFrameWindow ActiveWindow => children.OfType<GuiFrameWindow>().LastOrDefault();
    }

    /// <summary>
    /// A check box, on while Selected.
    /// </summary>
    public class GuiCheckBox : GuiVComponent
    {
        public bool Selected { get; set; }
    }

    /// <summary>
    /// A combo box: its Value, answered as a method, is the text of its selected entry.
    /// </summary>
    public class GuiComboBox : GuiVComponent
    {
        [JsonProperty("entries")]
        private List<string> entries = new List<string>();

        public string Value()
        {
            return Text();
        }

        public void Value(string value)
        {
            if (!entries.Contains(value))
            {
                throw new ArgumentException($"The combo box has no entry {value}");
            }
            Text(value);
        }
    }

    public class GuiButton : GuiVComponent
    {
        /// <summary>
        /// Presses the button, which takes the focus; no server is here to run its function.
        /// </summary>
        public void Press()
        {
            SetFocus();
        }
    }

    /// <summary>
    /// A table control: its children are its visible cells, row by row.
    /// </summary>
    public class GuiTableControl : GuiVContainer
    {
        [JsonProperty("columns")]
        private List<string> columns = new List<string>();

        public GuiCollection Columns => new GuiCollection(columns);
        public int VisibleRowCount => children.Count / columns.Count;

        public object GetCell(int row, int column)
        {
            return children[row * columns.Count + column];
        }
    }
}
