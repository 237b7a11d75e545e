using Newtonsoft.Json.Linq;

namespace RPA.Common.Library.UiAutomation
{
    /// <summary>
    /// The kind of application that a selector belongs to.
    /// </summary>
    public enum ApplicationTypes
    {
        SAP
    }

    /// <summary>
    /// An element's screen rectangle and the name of its control type.
    /// </summary>
    public class UiElementRectangle
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string ControlTypeName { get; set; }
    }

    /// <summary>
    /// A selector, as a list of key/value entries, and the application that it belongs to.
    /// </summary>
    public class UiElementSelector
    {
        public JArray Selector { get; set; }
        public ApplicationTypes ApplicationType { get; set; }
    }
}
