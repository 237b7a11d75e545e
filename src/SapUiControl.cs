/*
 * Serves UI-automation requests against SAP GUI scripting objects. It finds the component under a
 * screen point, turns it into a JSON selector, and reads, navigates or acts on the element a
 * selector names. Every public method with a useProxy flag first forwards itself by name through
 * the SimplePipeRpc singleton, passing hWnd as an int and false in the useProxy position; only the
 * local branch touches SAP objects. A selector is a JArray whose last JObject holds the id plus
 * optional row/col (grid cell) or tpath/item (tree node) keys, each wrapped as {"value": ...}.
 * That object is resolved through SapHelper.GetApplication and a new SapElement, and grid and tree
 * elements branch on the extra keys.
 */
using Interop.SAPFEWSELib;
using NLog;
using Newtonsoft.Json.Linq;
using RPA.Common.Library.Objects;
using RPA.Common.Library.SystemExt;
using RPA.Common.Library.UiAutomation;
using RPA.Common.Library.WindowsExt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using static RPA.Common.Library.SystemExt.CSharpUser32Api;

namespace RPA.Sap
{
    public partial class SapUiControl : Singleton<SapUiControl>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Describes one hit-tested component: its id, a type string and a screen rect, plus the
        /// grid cell (row, col) or tree node (TPath, item) inside it. GetElementSelector turns
        /// these fields into selector keys of the same names, with tpath in lower case.
        /// </summary>
        private struct ComponentInfo
        {
            public string id;               ///< id
            public string type;             ///< 类型
            public Rect rect;               ///< rect

            public int row;                 ///< GuiGridView
            public string col;              ///< GuiGridView
            public string TPath;            ///< GuiTree
            public string item;             ///< GuiTree

            /// <summary>
            /// The base constructor sets row to -1 and col, TPath and item to null to mean "not a
            /// cell or node". GetElementSelector checks for these values (row &lt; 0, empty
            /// strings) to leave those keys out. The other two constructors chain here first and
            /// then set their own pair.
            /// </summary>
            public ComponentInfo(string id, string type, Rect rect) 
            {
                this.id = id;
                this.type = type;
                this.rect = rect;

                this.row = -1;
                this.col = null;
                this.TPath = null;
                this.item = null;
            }

            /// <summary>
            /// Grid cell form. row is a row index and col a column key, the same pair the
            /// GuiGridView cell calls in this class take.
            /// </summary>
            public ComponentInfo(string id, string type, Rect rect, int row, string col) : this(id, type, rect)
            {
                this.row = row;
                this.col = col;
            }

            /// <summary>
            /// Tree form. TPath and item are stored as given and appear as the tpath and item
            /// selector keys.
            /// </summary>
            public ComponentInfo(string id, string type, Rect rect, string tPath, string item) : this(id, type, rect)
            {
                this.TPath = tPath;
                this.item = item;
            }
        }
        
        /// <summary>
        /// 广度优先
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="sessions"></param>
        /// <returns>类型、矩形框、GuiComponent</returns>        
        private static List<Tuple<string, Rect, GuiComponent>> BFSFind(IntPtr hWnd, List<GuiSession> sessions, int x, int y)
        {
            // Collects, in breadth-first order, each component under (x, y) inside the smallest
            // frame window of the first session that has one. Each entry holds the component's Id
            // (not its type), its rect and the component. Parents come before their children, so
            // the last entries come from the deepest level reached.
            List<Tuple<string, Rect, GuiComponent>> sapComponents = new List<Tuple<string, Rect, GuiComponent>>();

            //查找居于指定坐标内的最小窗口
            foreach (GuiSession session in sessions)
            {
                GuiFrameWindow minFrameWindow = null;
                // The starting area only bounds the child-window comparison below. The active
                // window, when it contains the point, is taken without any area check.
                Rect minRect = new Rect(0, 0, 65535, 65535);

                // The active window is tried first. A child frame window replaces it only if it
                // also contains the point and has a strictly smaller area, so with equal areas the
                // active window is kept. For example, an 800x600 active window and a containing
                // 300x200 popup give the popup.
                if (session.ActiveWindow != null)
                {
                    RECT winRect = new();
                    CSharpUser32Api.GetWindowRect((IntPtr)session.ActiveWindow.Handle, ref winRect);
                    if (winRect.Contains(x, y))
                    {
                        minFrameWindow = session.ActiveWindow;
                        minRect = winRect.Conv<Rect>();
                    }
                }

                foreach (object child in session.Children)
                {
                    if (child is GuiFrameWindow frameWindow)
                    {
                        RECT winRect = new();
                        CSharpUser32Api.GetWindowRect((IntPtr)frameWindow.Handle, ref winRect);
                        if (winRect.Contains(x, y) && ((winRect.Width * winRect.Height) < (minRect.Width * minRect.Height)))
                        {
                            minFrameWindow = frameWindow;
                            minRect = winRect.Conv<Rect>();
                        }
                    }
                }

                // The search starts from the chosen window. A session with no window under the
                // point is skipped, and the next session is tried.
                if (minFrameWindow != null)
                {
                    // 从指定的窗口开始搜索
                    Rect rect;
                    Queue<GuiComponent> comQueue = new Queue<GuiComponent>();
                    comQueue.Enqueue(minFrameWindow as GuiComponent);
                    while (comQueue.Count > 0)
                    {
                        GuiComponent component = comQueue.Dequeue();
                        // A component that does not contain the point is dropped together with its
                        // whole subtree, because its children are never enqueued. This keeps the
                        // walk to the branches under the point.
                        Tuple<bool, Rect> r = SapUiHelper.IsPointInComponentRect(component, x, y);
                        if (r.Item1 == false)
                        {
                            continue;
                        }

                        rect = r.Item2;
                        sapComponents.Add(Tuple.Create(component.Id, rect, component));
                        try
                        {
                            ///< 修改为优先调用GuiComponentCollection类型的对象
                            GuiComponentCollection children = (GuiComponentCollection)component.GetType().InvokeMember("Children", BindingFlags.InvokeMethod, null, component, null);
                            if (children != null)
                            {
                                foreach (var t in children)
                                {
                                    GuiComponent child = (GuiComponent)t;
                                    comQueue.Enqueue(child);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "BFSFind出错");
                        }
                    }
                    // Only the first session with a window under the point is searched. Later
                    // sessions are not looked at, even if their windows overlap the point.
                    break;
                }
            }
            // The list is empty when no session has a frame window containing the point.
            return sapComponents;
        }

        /// <summary>
        /// 获取鼠标当前位置元素矩形坐标
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="cursorPointX"></param>
        /// <param name="cursorPointY"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public UiElementRectangle ElementRectFromPoint(IntPtr hWnd, int cursorPointX, int cursorPointY, bool useProxy = true)
        {
            if (useProxy)
            {
                // This forwarding step is shared by every public method. The method's own name
                // (the text after the last '.', which for a plain method name is the whole name)
                // and its arguments go through the SimplePipeRpc singleton, with false in the
                // useProxy slot. The reply is cast back to this method's return type.
                return (UiElementRectangle)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(),
                    (int)hWnd, 
                    cursorPointX, 
                    cursorPointY, 
                    false);
            }

            UiElementRectangle rectangle = new UiElementRectangle();
            try
            {
                // An empty id is treated as no hit and yields an all-zero rectangle rather than an
                // error. Exceptions are logged and then rethrown, so the caller still receives
                // them.
                ComponentInfo componentInfo = FindComponentByPosition(hWnd, cursorPointX, cursorPointY);
                if (string.IsNullOrEmpty(componentInfo.id))
                {
                    rectangle.Left = 0;
                    rectangle.Top = 0;
                    rectangle.Width = 0;
                    rectangle.Height = 0;
                }
                else
                {
                    // Rect values are doubles, and the int casts truncate them toward zero; for
                    // example, X 10.7 becomes 10.
                    rectangle.Left = (int)componentInfo.rect.X;
                    rectangle.Top = (int)componentInfo.rect.Y;
                    rectangle.Width = (int)componentInfo.rect.Width;
                    rectangle.Height = (int)componentInfo.rect.Height;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Sap根据鼠标当前位置获取元素信息出错");
                throw;
            }
            return rectangle;
        }

        /// <summary>
        /// 获取元素选择器
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public UiElementSelector GetElementSelector(IntPtr hWnd, int x, int y, bool useProxy = true)
        {
            if (useProxy)
            {
                return (UiElementSelector)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(),
                    (int)hWnd,
                    x,
                    y,
                    false);
            }

            // Builds a one-element selector array. Its object always holds tagName and id, and
            // holds row, col, tpath and item only when FindComponentByPosition filled them. Each
            // value is wrapped as {"value": ...} because every reader in this class looks up
            // key["value"].
            ComponentInfo componentInfo = FindComponentByPosition(hWnd, x, y);

            JObject selectorObject = new JObject();
            selectorObject["tagName"] = new JObject();
            selectorObject["tagName"]["value"] = componentInfo.type;

            selectorObject["id"] = new JObject();
            selectorObject["id"]["value"] = componentInfo.id;

            // Row 0 is a real first row and is kept. Only the -1 set by the base ComponentInfo
            // constructor is left out.
            if (0 <= componentInfo.row)
            {
                selectorObject["row"] = new JObject();
                selectorObject["row"]["value"] = componentInfo.row;
            }

            if (!string.IsNullOrEmpty(componentInfo.col))
            {
                selectorObject["col"] = new JObject();
                selectorObject["col"]["value"] = componentInfo.col;
            }

            if (!string.IsNullOrEmpty(componentInfo.TPath))
            {
                selectorObject["tpath"] = new JObject();
                selectorObject["tpath"]["value"] = componentInfo.TPath;
            }
            
            if (!string.IsNullOrEmpty(componentInfo.item))
            {
                selectorObject["item"] = new JObject();
                selectorObject["item"]["value"] = componentInfo.item;
            }

            JArray jsonArray = new JArray();
            jsonArray.Add(selectorObject);
            return new UiElementSelector()
            {
                Selector = jsonArray,
                ApplicationType = ApplicationTypes.SAP
            };
        }

        /// <summary>
        /// 返回元素父节点的集合
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JArray GetElementParentId(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                // The returned array is cast to JArray. Like every method here, it sends its
                // parameters in declaration order, so the receiver gets them in that same order.
                return (JArray)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }

            // Every selector-taking method reads only the final JObject of the array and requires
            // it to contain id.value. Earlier entries in the array are ignored.
            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];

            ///< id的模式可以参考GetScriptingEngineId函数结构
            // /app/con[{adaptedSessionNodeIndex}]/ses[{adaptedSessionChildIndex}]
            if (Regex.IsMatch(id, @"^/app/con\[\d+\]/ses\[\d+\]$"))
            {
                // A session id such as "/app/con[0]/ses[0]" has no parent selector. A deeper id
                // such as "/app/con[0]/ses[0]/wnd[0]" goes on to the element lookup.
                return null;
            }

            // Each call resolves the application from hWnd and builds a fresh SapElement from the
            // id. This class keeps no element between calls.
            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            // A tree selector that names a node steps up one level inside the same tree instead of
            // leaving the tree. A tree selector without tpath falls through to the component's
            // Parent further down.
            if (element.isTree)
            {
                JObject copySelector = (JObject)lastSelector.DeepClone();
                if (copySelector.ContainsKey("tpath"))
                {
                    string tPath = (string)copySelector["tpath"]["value"];
                    // The parent node path drops the last "/" segment, so "2/1/3" becomes "2/1". A
                    // path with no "/", such as "2", removes tpath, and the parent selector then
                    // names the tree itself.
                    int index = tPath.LastIndexOf("/");
                    if (0 <= index)
                    {
                        copySelector["tpath"] = new JObject();
                        copySelector["tpath"]["value"] = tPath.Substring(0, index);
                    }
                    else
                    {
                        copySelector.Remove("tpath");
                    }
                    // item belongs only to the child node, so it is dropped for the parent.
                    if (copySelector.ContainsKey("item"))
                    {
                        copySelector.Remove("item");
                    }
                    JArray parentSelector = new JArray();
                    parentSelector.Add(copySelector);
                    return parentSelector;
                }
            }
            else if(element.isTable)
            {
                JObject copySelector = (JObject)lastSelector.DeepClone();
                // The parent of a grid cell or row selector is the grid itself. row and col are
                // removed, and all other keys, such as tagName, are kept. A plain grid selector
                // with neither key falls through to the component's Parent.
                if (copySelector.ContainsKey("row") || copySelector.ContainsKey("col"))
                {
                    if (copySelector.ContainsKey("row"))
                    {
                        copySelector.Remove("row");
                    }
                    if (copySelector.ContainsKey("col"))
                    {
                        copySelector.Remove("col");
                    }
                    JArray parentSelector = new JArray();
                    parentSelector.Add(copySelector);
                    return parentSelector;
                }
            }

            // An ordinary parent selector carries only the parent's id, with no tagName or other
            // keys copied from the child.
            GuiComponent parent = element.Component.Parent;
            if (parent != null)
            {
                JObject parentObject = new JObject();
                parentObject["id"] = new JObject();
                parentObject["id"]["value"] = parent.Id;

                JArray parentSelector = new JArray();
                parentSelector.Add(parentObject);
                return parentSelector;
            }

            // Returns null when the component has no parent.
            return null;
        }

        /// <summary>
        /// 获取元素选择集item的值
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="iMode"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject GetElementSelectedItems(IntPtr hWnd, JArray selector, int iMode, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector,
                    iMode,
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            
            GuiApplication application = SapHelper.GetApplication(hWnd);
            // The element's Value property is read through SapElement.Invoke and reported as a
            // one-item selectedItems list with retCode 0. SetElementSelectedItems writes the same
            // property.
            string szItemValue = (string)new SapElement(application, id).Invoke("Value", null);

            JObject obj = new JObject();
            obj["retCode"] = 0;
            obj["selectedItems"] = new JArray() { szItemValue };
            return obj;
        }

        /// <summary>
        /// 获取元素文本信息，包括元素及子元素文本
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject GetElementTextInfo(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            // Every branch appends {text, rect} objects to texts, with rect in screen coordinates.
            // A returned result has retCode 0, because errors inside a branch are logged and the
            // texts gathered before them are kept.
            JArray texts = new JArray();

            if (element.isTree)     
            {
                try
                {
                    // GuiTree item offsets are relative to the tree, so each is added to the
                    // tree's screen rect. For example, a tree at X 100 with an item left of 20
                    // gives x 120.
                    Rect rect = SapUiHelper.GetComponentRect(element.Component);

                    GuiTree tree = element.Component as GuiTree;
                    // Columns are walked by index and passed to the item calls as the strings "0",
                    // "1" and so on. The count comes from the column headers, so a tree with no
                    // headers yields no texts.
                    int headerCount = (tree.GetColumnHeaders() as GuiCollection).Cast<string>().ToList().Count;

                    foreach (var key in tree.GetAllNodeKeys())
                    {
                        string nodeKey = (string)key;

                        // Nodes whose height is zero are skipped. Within a node, only non-empty
                        // item texts are added.
                        if (tree.GetNodeHeight(nodeKey) > 0)
                        {
                            for (int i = 0; i < headerCount; ++ i)
                            {
                                string item_text = tree.GetItemText(nodeKey, i.ToString());
                                if (!string.IsNullOrEmpty(item_text))
                                {
                                    JObject node = new JObject();
                                    node["text"] = item_text;

                                    JObject item_rect = new JObject();
                                    item_rect["x"] = (int)rect.X + tree.GetItemLeft(nodeKey, i.ToString());
                                    item_rect["y"] = (int)rect.Y + tree.GetItemTop(nodeKey, i.ToString());
                                    item_rect["width"] = tree.GetItemWidth(nodeKey, i.ToString());
                                    item_rect["height"] = tree.GetItemHeight(nodeKey, i.ToString());
                                    node["rect"] = item_rect;
                                    texts.Add(node);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure ends the whole tree walk, not just the current node.
                    Logger.Error(e, "GetElementTextInfo出错, isTree");
                }
            }
            else if (element.isTable)
            {
                try
                {
                    Rect rect = SapUiHelper.GetComponentRect(element.Component);

                    GuiGridView gridView = element.Component as GuiGridView;
                    // Every cell is added, empty values included, in row-major order with columns
                    // in ColumnOrder. For example, 2 rows by 3 columns give 6 entries.
                    int rowCount = gridView.RowCount;
                    int colCount = gridView.ColumnCount;
                    for (int i = 0; i < rowCount; ++ i)
                    {
                        for (int j = 0; j < colCount; ++ j)
                        {
                            string colName = gridView.ColumnOrder[j];
                            JObject node = new JObject();
                            node["text"] = gridView.GetCellValue(i, colName);

                            JObject item_rect = new JObject();
                            item_rect["x"] = (int)rect.X + gridView.GetCellLeft(i, colName);
                            item_rect["y"] = (int)rect.Y + gridView.GetCellTop(i, colName);
                            item_rect["width"] = gridView.GetCellWidth(i, colName);
                            item_rect["height"] = gridView.GetCellHeight(i, colName);
                            node["rect"] = item_rect;

                            texts.Add(node);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "GetElementTextInfo出错, isTable");
                }
            }
            else
            {
                GuiComponent component = element.Component;

                // For any other element, the walk goes breadth-first from the element itself and
                // adds each component's non-empty Text with its rect.
                Queue<GuiComponent> comQueue = new Queue<GuiComponent>();
                comQueue.Enqueue(component);
                while (comQueue.Count > 0)
                {
                    GuiComponent com = comQueue.Dequeue();
                    Rect rect = SapUiHelper.GetComponentRect(com);
                    // A component with an empty rect is skipped along with its whole subtree,
                    // because its children are only enqueued inside this block.
                    if (rect != Rect.Empty)
                    {
                        // Text and Children are read in separate try blocks, so a component that
                        // has no Text still has its children walked.
                        try
                        {
                            string text = (string)com.GetType().InvokeMember("Text", BindingFlags.InvokeMethod, null, com, null);
                            if (text != null && text.Length > 0)
                            {
                                JObject node = new JObject();
                                node["text"] = text;

                                JObject item_rect = new JObject();
                                item_rect["x"] = (int)rect.X;
                                item_rect["y"] = (int)rect.Y;
                                item_rect["width"] = (int)rect.Width;
                                item_rect["height"] = (int)rect.Height;
                                node["rect"] = item_rect;

                                texts.Add(node);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "GetElementTextInfo出错, 1");
                        }

                        try
                        {
                            ///< 修改为优先调用GuiComponentCollection类型的对象
                            GuiComponentCollection children = (GuiComponentCollection)com.GetType().InvokeMember("Children", BindingFlags.InvokeMethod, null, com, null);
                            if (children != null)
                            {
                                foreach (var child in children)
                                {
                                    GuiComponent childComponent = (GuiComponent)child;
                                    comQueue.Enqueue(childComponent);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "GetElementTextInfo出错, 2");
                        }
                    }
                }
            }

            JObject retValue = new JObject();
            retValue["retCode"] = 0;
            retValue["texts"] = texts;
            return retValue;
        }
        
        /// <summary>
        /// 获取元素checkbox的状态
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public bool GetElementChecked(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (bool)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }
            
            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            // tpath and item are both passed to GetCheckState as null when their keys are absent.
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"] : null;
            string item = lastSelector.ContainsKey("item") ? (string)lastSelector["item"]["value"] : null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            return new SapElement(application, id).GetCheckState(tPath, item);
        }

        /// <summary>
        /// 获取子元素集合id
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject GetElementChildren(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            // A missing row value falls back to -1, the same "no row" marker ComponentInfo uses.
            // The other row readers in this class use the same expression.
            int rowNr = lastSelector.ContainsKey("row") ? (int)(lastSelector["row"]["value"] ?? -1): -1;
            string colId = lastSelector.ContainsKey("col") ? (string)lastSelector["col"]["value"] : null;
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"] : null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            // The result holds a retCode and a children array of selectors. Each child is a deep
            // copy of the input selector with its node, cell or id keys replaced, so keys such as
            // tagName carry over.
            JObject childrenJson = new JObject();

            if (element.isTree)
            {
                childrenJson["retCode"] = 0;
                JArray children = new JArray();

                GuiTree tree = element.Component as GuiTree;
                // Without tpath, the listing starts at the node whose path is "1".
                string firstNode = tree.GetNodeKeyByPath("1");

                if (!string.IsNullOrEmpty(tPath))
                {
                    // With tpath, the start becomes the node's first child. A node with no
                    // children leaves firstNode null and the children array empty, while retCode
                    // stays 0.
                    string lastNodeKey = element.GetKeyByTreePath(tPath);
                    firstNode = null;
                    if (tree.GetNodeChildrenCount(lastNodeKey) > 0)
                    {
                        // Builds the path of the first child from the node's own path, separated
                        // by a backslash; for example, node path "2" gives "2\1". If the node has
                        // no children, it has no child selectors.
                        string nodepath = $@"{tree.GetNodePathByKey(lastNodeKey)}\{1}";
                        firstNode = tree.GetNodeKeyByPath(nodepath);
                    }
                }

                if (!string.IsNullOrEmpty(firstNode))
                {
                    string node = firstNode;
                    // Walks from the start key with GetNextNodeKey until it returns an empty key
                    // or throws. The exception ends the list quietly instead of failing the call.
                    // Each node gives a copy of the selector with item removed and tpath set from
                    // GetTreePath.
                    while (!string.IsNullOrEmpty(node))
                    {
                        JObject item_json = (JObject)lastSelector.DeepClone();
                        if (item_json.ContainsKey("item"))
                        {
                            item_json.Remove("item");
                        }
                        item_json["tpath"] = new JObject();
                        item_json["tpath"]["value"] = element.GetTreePath(node);
                        children.Add(item_json);

                        try
                        {
                            node = tree.GetNextNodeKey(node);
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                }
                childrenJson["children"] = children;
            }
            else if (element.isTable)
            {
                childrenJson["retCode"] = 0;
                JArray children = new JArray();
                // For a plain grid selector there is one child per cell, row-major, with a
                // zero-based row and the column key from ColumnOrder. For example, 2 rows by 3
                // columns give 6 selectors.
                if (rowNr == -1 && colId == null)
                {
                    int rowCount = (element.Component as GuiGridView).RowCount;
                    int colCount = (element.Component as GuiGridView).ColumnCount;
                    for (var i = 0; i < rowCount; ++ i)
                    {
                        for (var j = 0; j < colCount; ++ j)
                        {
                            JObject item_json = (JObject)lastSelector.DeepClone();
                            item_json["row"] = new JObject();
                            item_json["row"]["value"] = i;
                            item_json["col"] = new JObject();
                            item_json["col"]["value"] = (element.Component as GuiGridView).ColumnOrder[j];
                            children.Add(item_json);
                        }
                    }
                }
                else if (rowNr >= 0)
                {
                    // For a row selector there is one child per column of that row. A selector
                    // with both row and col also lands here and has its col overwritten. A
                    // col-only selector matches neither branch and gets an empty list.
                    int colCount = (element.Component as GuiGridView).ColumnCount;
                    for (var j = 0; j < colCount; ++ j)
                    {
                        JObject item_json = (JObject)lastSelector.DeepClone();
                        item_json["col"] = new JObject();
                        item_json["col"]["value"] = (element.Component as GuiGridView).ColumnOrder[j];
                        children.Add(item_json);
                    }
                }
                childrenJson["children"] = children;
            }
            else
            {
                // For other elements, retCode stays 1 and no children key is added when Children
                // is null. Otherwise each child keeps the parent's other selector keys, and only
                // id is replaced.
                GuiComponentCollection children = (GuiComponentCollection)element.Invoke("Children", null);
                childrenJson["retCode"] = 1;

                if (children != null)
                {
                    childrenJson["retCode"] = 0;
                    JArray childrenArray = new JArray();

                    foreach (var c in children)
                    {
                        GuiComponent childComponent = (GuiComponent)c;
                        JObject child_json = (JObject)lastSelector.DeepClone();
                        child_json["id"]["value"] = childComponent.Id;
                        childrenArray.Add(child_json);
                    }

                    childrenJson["children"] = childrenArray;
                }
            }
            return childrenJson;
        }

        /// <summary>
        /// 获取元素文本值
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject GetElementValue(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            int row = lastSelector.ContainsKey("row") ? (int)(lastSelector["row"]["value"] ?? -1) : -1;
            string colId = lastSelector.ContainsKey("col") ? (string)lastSelector["col"]["value"] : null;
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"] : null;
            string item = lastSelector.ContainsKey("item") ? (string)lastSelector["item"]["value"] : null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);
                
            JObject valueJson = new JObject();
            // retCode is 0 on every path that returns. The branch taken depends on the element
            // kind and on the optional keys.
            valueJson["retCode"] = 0;

            if (element.isTree)
            {
                GuiTree tree = element.Component as GuiTree;
                // A tree node's value is the item text when an item is named and its text is
                // non-empty; otherwise it is the node text. A tree selector without tpath falls
                // through to the tree's own Text at the end.
                if (!string.IsNullOrEmpty(tPath))
                {
                    string node = element.GetKeyByTreePath(tPath);
                    string textValue = "";
                    if (!string.IsNullOrEmpty(item))
                    {
                        textValue = tree.GetItemText(node, item);
                    }
                    if (string.IsNullOrEmpty(textValue))
                    {
                        textValue = tree.GetNodeTextByKey(node);
                    }
                    valueJson["value"] = textValue;
                    return valueJson;
                }                
            }
            else if (element.isTable && row >= 0)
            {
                // A grid with row >= 0 gives one cell when col is set, or else the whole row. A
                // grid selector without a row falls through to the Text read at the end.
                if (colId != null)
                {
                    valueJson["value"] = (element.Component as GuiGridView).GetCellValue(row, colId);
                }
                else
                {
                    List<string> cells = new List<string>();
                    int colCount = (element.Component as GuiGridView).ColumnCount;
                    for (int j = 0; j < colCount; ++ j)
                    {
                        string colName = (element.Component as GuiGridView).ColumnOrder[j];
                        cells.Add((element.Component as GuiGridView).GetCellValue(row, colName));
                    }
                    // Row cells are joined with tabs in ColumnOrder order, with empty cells kept.
                    // For example, "A", "" and "C" give "A\t\tC".
                    valueJson["value"] = string.Join("\t", cells);
                }
                return valueJson;
            }
            // Plain elements, and the fall-through cases above, return the element's Text.
            valueJson["value"] = (string)element.Invoke("Text", null);
            return valueJson;
        }
        
        /// <summary>
        /// 根据当前元素选择器获取坐标
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public UiElementRectangle ElementRectFromSelector(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (UiElementRectangle)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            int row = lastSelector.ContainsKey("row") ? (int)(lastSelector["row"]["value"] ?? -1) : -1;
            string colId = lastSelector.ContainsKey("col") ? (string)lastSelector["col"]["value"] : null;
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"] : null;
            string item = lastSelector.ContainsKey("item") ? (string)lastSelector["item"]["value"] : null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);
            // rect is the whole component's screen rect. The tree and grid branches add their
            // relative item, node or cell offsets to its X and Y, and use widths and heights as
            // the calls return them.
            Rect rect = SapUiHelper.GetComponentRect(element.Component);

            UiElementRectangle rectangle = new UiElementRectangle();
            // ControlTypeName is set from the component's Type on every path, including the early
            // tree and grid returns.
            rectangle.ControlTypeName = element.Component.Type;

            if (element.isTree)
            {
                GuiTree tree = element.Component as GuiTree;
                // A tree selector with tpath gives the item's rect when item is set, or else the
                // node's rect. Without tpath, the tree's own rect is used.
                if (!string.IsNullOrEmpty(tPath))
                {
                    string node = element.GetKeyByTreePath(tPath);
                    if (!string.IsNullOrEmpty(item))
                    {
                        rectangle.Left = (int)rect.X + tree.GetItemLeft(node, item);
                        rectangle.Top = (int)rect.Y + tree.GetItemTop(node, item);
                        rectangle.Width = tree.GetItemWidth(node, item);
                        rectangle.Height = tree.GetItemHeight(node, item);
                    }
                    else
                    {
                        rectangle.Left = (int)rect.X + tree.GetNodeLeft(node);
                        rectangle.Top = (int)rect.Y + tree.GetNodeTop(node);
                        rectangle.Width = tree.GetNodeWidth(node);
                        rectangle.Height = tree.GetNodeHeight(node);
                    }
                    return rectangle;
                }
            }
            else if (element.isTable && row >= 0)
            {
                if (colId != null)
                {
                    rectangle.Left = (int)rect.X + (element.Component as GuiGridView).GetCellLeft(row, colId);
                    rectangle.Top = (int)rect.Y + (element.Component as GuiGridView).GetCellTop(row, colId);
                    rectangle.Width = (element.Component as GuiGridView).GetCellWidth(row, colId);
                    rectangle.Height = (element.Component as GuiGridView).GetCellHeight(row, colId);
                }
                else
                {
                    // 没有列id，即整行，x：第一列坐标；width：每列宽度之和
                    int colCount = (element.Component as GuiGridView).ColumnCount;
                    // This needs at least one column, because ColumnOrder[0] supplies the row's
                    // left, top and height. The widths of all columns are summed; for example, 50,
                    // 80 and 30 give 160.
                    string firstColumnKey = (element.Component as GuiGridView).ColumnOrder[0];
                    rectangle.Left = (int)rect.X + (element.Component as GuiGridView).GetCellLeft(row, firstColumnKey);
                    rectangle.Top = (int)rect.Y + (element.Component as GuiGridView).GetCellTop(row, firstColumnKey);
                    int width = 0;
                    for (var j = 0; j < colCount; ++ j)
                    {
                        string colName = (element.Component as GuiGridView).ColumnOrder[j];
                        width += (element.Component as GuiGridView).GetCellWidth(row, colName);
                    }
                    rectangle.Width = width;
                    rectangle.Height = (element.Component as GuiGridView).GetCellHeight(row, firstColumnKey);
                }
                return rectangle;
            }

            // Plain elements and the fall-through cases use the component rect, truncated to ints.
            rectangle.Left = (int)rect.X;
            rectangle.Top = (int)rect.Y;
            rectangle.Width = (int)rect.Width;
            rectangle.Height = (int)rect.Height;
            return rectangle;
        }

        /// <summary>
        /// 获取元素指定属性值，暂不提供
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="attrName"></param>
        /// <returns></returns>
        public string GetElementAttribute(IntPtr hWnd, UiElementSelector selector, string attrName)
        {
            return null;
        }

        /// <summary>
        /// 点击元素
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="bAsync"></param>
        /// <param name="useProxy"></param>
        public void ClickElement(IntPtr hWnd, JArray selector, bool bAsync, bool useProxy = true)
        {
            if (useProxy)
            {
                Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    bAsync, 
                    false);
                // Void methods forward the same way and return right after the call, without using
                // any reply.
                return;
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            int row = lastSelector.ContainsKey("row") ? (int)(lastSelector["row"]["value"] ?? -1) : -1;
            string colId = lastSelector.ContainsKey("col") ? (string)lastSelector["col"]["value"] : null;
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"]: null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);
            // row, col and tpath go to SapElement.Click, with -1 or null for keys that are absent.
            element.Click(row, colId, tPath);
        }

        /// <summary>
        /// 根据元素设置checkbox的状态为选中或未选中
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="bChecked"></param>
        /// <param name="bAsync"></param>
        /// <param name="useProxy"></param>
        public void SetElementChecked(IntPtr hWnd, JArray selector, bool bChecked, bool bAsync, bool useProxy = true)
        {
            if (useProxy)
            {
                Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    bChecked, 
                    bAsync, 
                    false);
                return;
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"] : null;
            string item = lastSelector.ContainsKey("item") ? (string)lastSelector["item"]["value"] : null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            // Check is called only when the current state differs from bChecked, so a second call
            // with the same value makes no Check call. tpath and item pick the tree node or item,
            // or are null for a plain element.
            if (bChecked != element.GetCheckState(tPath, item))
            {
                element.Check(tPath, item);
            }
        }

        /// <summary>
        /// 根据元素使其获取焦点
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        public void SetElementFocus(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
                return;
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            int row = lastSelector.ContainsKey("row") ? (int)(lastSelector["row"]["value"] ?? -1) : -1;
            string colId = lastSelector.ContainsKey("col") ? (string)lastSelector["col"]["value"] : null;
            string tPath = lastSelector.ContainsKey("tpath") ? (string)lastSelector["tpath"]["value"]: null;

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);
            // Edit fields, trees and grids get focus through SapElement.Click with the selector's
            // row, col and tpath. Every other element gets a real left click at the centre of its
            // rect.
            if (element.isEdit || element.isTree || element.isTable)
            {
                element.Click(row, colId, tPath);
            }
            else
            {
                Rect rect = SapUiHelper.GetComponentRect(element.Component);
                // The cursor position is saved first and restored after the down/up pair, so the
                // pointer ends where it started. For the centre, X 100 and width 40 give 120.
                POINT lpPoint = default;
                GetCursorPos(ref lpPoint);
                SetCursorPos((int)(rect.X + rect.Width/2), (int)(rect.Y + rect.Height/2));
                mouse_event(MOUSEEVENTF_LEFTDOWN, (int)(rect.X + rect.Width/2), (int)(rect.Y + rect.Height/2), 0, 0 );  
                mouse_event(MOUSEEVENTF_LEFTUP, (int)(rect.X + rect.Width/2), (int)(rect.Y + rect.Height/2), 0, 0 ); 
                SetCursorPos(lpPoint.x, lpPoint.y);
            }
        }

        /// <summary>
        /// 根据元素从item中选择内容
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="szItemText"></param>
        /// <param name="useProxy"></param>
        public void SetElementSelectedItems(IntPtr hWnd, JArray selector, string szItemText, bool useProxy = true)
        {
            if (useProxy)
            {
                Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    szItemText,
                    false);
                return;
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];

            GuiApplication application = SapHelper.GetApplication(hWnd);
            // The item text is written to the element's Value property as the single Invoke
            // argument. GetElementSelectedItems reads that property back.
            new SapElement(application, id).Invoke("Value", new object[] { szItemText });
        }

        /// <summary>
        /// 根据元素设置其文本值
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="value"></param>
        /// <param name="bAppend"></param>
        /// <param name="useProxy"></param>
        public void SetElementValue(IntPtr hWnd, JArray selector, string value, bool bAppend, bool useProxy = true)
        {
            if (useProxy)
            {
                Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    value, 
                    bAppend, 
                    false);
                return;
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            string source = value;
            if (bAppend)
            {
                // The new value goes after the existing text; for example, value "ab" with
                // existing text "cd" gives "cdab".
                source = (string)element.Invoke("Text", null) + source;
            }
            // Text is written once with the final string, so when bAppend is false the old text is
            // replaced.
            element.Invoke("Text", new object[] { source });
        }
        
        /// <summary>
        /// 根据元素设置指定属性值，暂不提供
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        public void SetElementAttribute(IntPtr hWnd, UiElementSelector selector, string attrName, string attrValue)
        {
        }

        /// <summary>
        /// 抽取数据时获取公共部分
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector1"></param>
        /// <param name="selector2"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject OnFindExtractPattern(IntPtr hWnd, JArray selector1, JArray selector2, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject) Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector1, 
                    selector2, 
                    false);
            }

            // Only the last entry of each selector is compared.
            JObject select1 = (JObject)selector1.Last();
            JObject select2 = (JObject)selector2.Last();

            string s1id = (string)select1["id"]["value"];
            string s2id = (string)select2["id"]["value"];

            string[] p1 = s1id.Split('/');
            string[] p2 = s2id.Split('/');

            List<string> commonParent = new List<string>();
            // Segments are compared as a prefix, up to the first mismatch. For example, "/a/b/c"
            // and "/a/x/c" give "/a". Ids that start with "/" always share the leading empty
            // segment, so retCode becomes 0 for them.
            for (int j = 0; j < p1.Length && j < p2.Length; ++ j)
            {
                if (p1[j] == p2[j])
                {
                    commonParent.Add(p1[j]);
                }
                else
                {
                    break;
                }
            }

            JObject jsonRet = new JObject();
            // retCode starts at 1 and becomes 0 only when at least one segment matches.
            // rootCustomId is the matched prefix rejoined with "/", and itemSelector is set to an
            // empty string.
            jsonRet["retCode"] = 1;
            if (commonParent.Count > 0)
            {
                jsonRet["retCode"] = 0;
                jsonRet["rootCustomId"] = string.Join("/", commonParent);
                jsonRet["itemSelector"] = "";
            }
            return jsonRet;
        }

        /// <summary>
        /// 获取表格信息
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject OnGetTableInfo(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd,
                    selector, 
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            JObject retJson = new JObject();
            retJson["retCode"] = 1;
            // An isTable element is its own root. Otherwise the direct Parent is checked for
            // GuiTableControl, so a cell inside a table control reports the table control's id.
            // retCode stays 1, with no root key, when neither case holds.
            if (element.isTable)
            {
                retJson["retCode"] = 0;
                JObject root = new JObject();
                root["id"] = id;
                retJson["root"] = root;
            }
            else
            {
                GuiTableControl tableControl = element.Component.Parent as GuiTableControl;
                if (tableControl != null)
                {
                    retJson["retCode"] = 0;
                    JObject root = new JObject();
                    root["id"] = tableControl.Id;
                    retJson["root"] = root;
                }
            }
            return retJson;
        }

        /// <summary>
        /// 抽取数据
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="isTable"></param>
        /// <param name="sColumns"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject OnExtractDataByPattern(IntPtr hWnd, JArray selector, bool isTable, string sColumns, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(),
                    (int)hWnd,
                    selector,
                    isTable,
                    sColumns,
                    false);
            }

            JObject lastSelector = (JObject)selector.Last;
            string id = (string)lastSelector["id"]["value"];

            GuiApplication application = SapHelper.GetApplication(hWnd);
            SapElement element = new SapElement(application, id);

            JObject retJson = new JObject();
            if (isTable)
            {
                // With isTable set, retCode is 0 even when neither branch below produces data. In
                // that case no data key is added.
                retJson["retCode"] = 0;

                if (element.isTable)
                {
                    JObject data = new JObject();
                    JArray columnsArray = new JArray();
                    JArray gridArray = new JArray();

                    // For grid data, headers are the column keys in ColumnOrder, and grid holds
                    // one array per row with cells in that same order, so headers[j] labels
                    // row[j].
                    int rowCount = (element.Component as GuiGridView).RowCount;
                    int colCount  = (element.Component as GuiGridView).ColumnCount;
                    for (int j = 0; j < colCount; ++ j)
                    {
                        string colName = (element.Component as GuiGridView).ColumnOrder[j];
                        columnsArray.Add(colName);
                    }
                    data.Add("headers", columnsArray);

                    for (int i = 0; i < rowCount; ++ i)
                    {
                        JArray rowArray = new JArray();
                        for (int j = 0; j < colCount; ++ j)
                        {
                            string colName = (element.Component as GuiGridView).ColumnOrder[j];
                            rowArray.Add((element.Component as GuiGridView).GetCellValue(i, colName));
                        }
                        gridArray.Add(rowArray);
                    }
                    data.Add("grid", gridArray);

                    retJson["data"] = data;
                }
                else
                {
                    // In this branch the element itself must be a GuiTableControl, whereas
                    // OnGetTableInfo also accepts a table control as the direct parent.
                    GuiTableControl tableControl = element.Component as GuiTableControl;
                    if (tableControl != null)
                    {
                        JObject data = new JObject();
                        JArray columnsArray = new JArray();
                        JArray gridArray = new JArray();

                        // Only visible rows are read, and headers are plain column indices. A cell
                        // whose read fails is logged and contributes "", so each row keeps one entry
                        // per column.
                        int rowCount = tableControl.VisibleRowCount;
                        int colCount = tableControl.Columns.Count;
                        for (int i = 0; i < colCount; ++ i)
                        {
                            columnsArray.Add(i);
                        }
                        data.Add("headers", columnsArray);

                        for (int i = 0; i < rowCount; ++ i)
                        {
                            JArray rowArray = new JArray();
                            for (int j = 0; j < colCount; ++ j)
                            {
                                try
                                {
                                    GuiComponent guiCom = tableControl.GetCell(i, j) as GuiComponent;
                                    string text = (string)guiCom.GetType().InvokeMember("Text", BindingFlags.InvokeMethod, null, guiCom, null);
                                    rowArray.Add(text);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error(e, "OnExtractDataByPattern出错");
                                    rowArray.Add("");
                                }
                            }
                            gridArray.Add(rowArray);
                        }

                        data.Add("grid", gridArray);

                        retJson["data"] = data;
                    }
                }
            }
            else
            {
                ///< 修改为优先调用GuiComponentCollection类型的对象
                GuiComponentCollection children = (GuiComponentCollection)element.Invoke("Children", null);
                // For non-table extraction, each direct child's Text becomes one entry of a flat
                // grid array, and headers is left empty. A child whose Text read fails is logged
                // and gives "". retCode stays 1 when Children is null.
                retJson["retCode"] = 1;

                if (children != null)
                {
                    retJson["retCode"] = 0;
                    JObject data = new JObject();
                    JArray columnsArray = new JArray();
                    JArray gridArray = new JArray();
                    data.Add("headers", columnsArray);

                    foreach (var ele in children)
                    {
                        GuiComponent guiCom = (GuiComponent)ele;
                        string text = "";
                        try
                        {
                            text = (string)guiCom.GetType().InvokeMember("Text", BindingFlags.InvokeMethod, null, guiCom, null);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "OnExtractDataByPattern出错 !isTable");
                        }
                        gridArray.Add(text);
                    }

                    data.Add("grid", gridArray);
                    retJson["data"] = data;
                }
            }

            return retJson;
        }

        /// <summary>
        /// 根据窗口句柄所在窗口，获取根节点ID
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public string GetRootElementId(IntPtr hWnd, bool useProxy = true)
        {
            if (useProxy)
            {
                return (string)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd,
                    false);
            }

            // Finds the SAP window whose screen rect exactly equals the rect of hWnd and returns
            // its id, or null when nothing matches. Within a session, the first match ends the
            // search. Across sessions and connections, later matches overwrite earlier ones, so
            // the last matching session wins.
            List<GuiConnection> connections = SapHelper.GetApplication(hWnd).Connections.Cast<GuiConnection>().ToList();
            JObject result = new JObject();

            foreach (var connection in connections)
            {
                foreach (var session in connection.Sessions.Cast<GuiSession>().ToList())
                {
                    RECT lpRect = new RECT();
                    CSharpUser32Api.GetWindowRect(hWnd, ref lpRect);
                    // The hWnd rect is converted to a System.Windows.Rect so it can be compared
                    // with GetComponentRect's result using exact equality.
                    Rect originRect = new Rect(lpRect.left, lpRect.top, lpRect.Width, lpRect.Height);

                    var children = session.Children.Cast<GuiComponent>().ToList();
                    if (session.ActiveWindow != null)
                    {
                        // The active window is placed ahead of the session's children, so it is
                        // compared first even if it also appears among them.
                        children.Insert(0, session.ActiveWindow as GuiComponent);
                    }

                    foreach (var child in children)
                    {
                        Rect comRect = SapUiHelper.GetComponentRect(child);
                        if (originRect == comRect)
                        {
                            result["id"] = child.Id;
                            break;
                        }
                    }
                }
            }
            return (string)result["id"];
        }

        /// <summary>
        /// 获取节点名称
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public string GetElementNodeName(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (string)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd,
                    selector,
                    false);
            }

            JObject result = new JObject();
            // Returns the component's Type, or "#" when the lookup throws or finds no component.
            // Errors are logged and not rethrown.
            result["retCode"] = 0;
            result["name"] = "#";            

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];
            
            try
            {
                GuiApplication application = SapHelper.GetApplication(hWnd);
                SapElement element = new SapElement(application, id);

                if (element.Component != null)
                {
                    result["name"] = element.Component.Type;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "GetElementNodeName出错");
            }

            return (string)result["name"];
        }

        /// <summary>
        /// 根据selector获取Ancestry列表
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="selector"></param>
        /// <param name="useProxy"></param>
        /// <returns></returns>
        public JObject GetAncestryInfo(IntPtr hWnd, JArray selector, bool useProxy = true)
        {
            if (useProxy)
            {
                return (JObject)Singleton<SimplePipeRpc>.Instance.Invoke<SapUiControl>(
                    MethodBase.GetCurrentMethod().Name.Split('.').Last(), 
                    (int)hWnd, 
                    selector, 
                    false);
            }

            JObject lastSelector = (JObject)selector.Last();
            string id = (string)lastSelector["id"]["value"];

            // Builds the ancestor list from the id string alone. The selector itself comes first,
            // then each shorter "/" prefix of its id, stopping after the prefix that equals the
            // root id.
            JArray ancestors = new JArray();

            // The root lookup runs where this method runs, never back through the pipe.
            string rootId = GetRootElementId(hWnd, false);
            
            // The first entry uses the whole last selector as both cacheId and selectorAttributes.
            // The ancestor entries carry only an id.
            ancestors.Add(new JObject() { {"cacheId", lastSelector},
                                      {"selectorAttributes", lastSelector},
                                      {"otherAttributes", new JObject() }
            });

            // For example, "/app/con[0]/ses[0]/wnd[0]/usr" splits into six parts, so j runs from 5
            // down to 1. That adds "/app/con[0]/ses[0]/wnd[0]", "/app/con[0]/ses[0]",
            // "/app/con[0]", "/app" and finally "" (j = 1 joins only the leading empty part),
            // unless an earlier prefix equals rootId. A null rootId never matches, so every prefix
            // is added.
            string[] arr = id.Split('/');
            for (int j = arr.Length - 1; j > 0; j --)
            {
                string ancestorId = string.Join("/", arr, 0, j);
                ancestors.Add(new JObject() { {"cacheId", new JObject() { { "id", ancestorId } } }, 
                                          {"selectorAttributes", new JObject() { { "id", ancestorId } }},
                                          {"otherAttributes", new JObject() }
                                });
                if (ancestorId == rootId)
                {
                    break;
                }
            }

            JObject result = new JObject();
            result["retCode"] = 0;
            result["ancestors"] = ancestors;
            return result;
        }
    }
}
