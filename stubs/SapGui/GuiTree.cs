// Stand-in for SAP GUI Scripting's column tree (see GuiComponent.cs).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Interop.SAPFEWSELib
{
    /// <summary>
    /// A column tree, every node expanded: a title row, then one row a node, parents before children.
    /// A node's path is the 1-based position of it and its ancestors among their siblings, such as "2\1";
    /// its items are named by column index ("0", "1", ...), and item 0 is indented by the node's depth.
    /// Positions are relative to the tree.
    /// </summary>
    public class GuiTree : GuiVComponent
    {
        private const int Indent = 16;

        /// <summary>
        /// A node as the screen's JSON gives it.
        /// </summary>
        public class Node
        {
            public string Key { get; set; }
            public List<string> Texts { get; set; } = new List<string>();
            public string CheckBox { get; set; }
            public bool Checked { get; set; }
            public List<Node> Nodes { get; set; } = new List<Node>();
        }

        /// <summary>
        /// A node in the tree's row order, with its path, depth and siblings.
        /// </summary>
        private class Row
        {
            public Node Node;
            public string Path;
            public int Depth;
            public List<Node> Siblings;
        }

        [JsonProperty("columns")]
        private List<string> columns = new List<string>();

        [JsonProperty("nodes")]
        private List<Node> nodes = new List<Node>();

        public string SelectedNode { get; private set; }

        public object GetColumnHeaders()
        {
            return new GuiCollection(columns);
        }

        public GuiCollection GetAllNodeKeys()
        {
            return new GuiCollection(Rows(nodes, "", 0).Select(r => r.Node.Key));
        }

        public string GetNodeKeyByPath(string path)
        {
            return Rows(nodes, "", 0).FirstOrDefault(r => r.Path == path)?.Node.Key;
        }

        public string GetNodePathByKey(string key)
        {
            return Find(key).Path;
        }

        public int GetNodeChildrenCount(string key)
        {
            return Find(key).Node.Nodes.Count;
        }

        /// <summary>
        /// The key of the node's next sibling; empty after the last.
        /// </summary>
        public string GetNextNodeKey(string key)
        {
            Row row = Find(key);
            int index = row.Siblings.IndexOf(row.Node) + 1;
            return index < row.Siblings.Count ? row.Siblings[index].Key : "";
        }

        public string GetNodeTextByKey(string key)
        {
            return GetItemText(key, "0");
        }

        public string GetItemText(string key, string item)
        {
            return Find(key).Node.Texts.ElementAtOrDefault(int.Parse(item)) ?? "";
        }

        public int GetNodeLeft(string key)
        {
            return GetItemLeft(key, "0");
        }

        public int GetNodeTop(string key)
        {
            return (Rows(nodes, "", 0).ToList().FindIndex(r => r.Node.Key == key) + 1) * RowHeight;
        }

        public int GetNodeWidth(string key)
        {
            return GetItemWidth(key, "0");
        }

        public int GetNodeHeight(string key)
        {
            Find(key);
            return RowHeight;
        }

        public int GetItemLeft(string key, string item)
        {
            int column = int.Parse(item);
            return column == 0 ? Find(key).Depth * Indent : column * Width / columns.Count;
        }

        public int GetItemTop(string key, string item)
        {
            return GetNodeTop(key);
        }

        public int GetItemWidth(string key, string item)
        {
            return (int.Parse(item) + 1) * Width / columns.Count - GetItemLeft(key, item);
        }

        public int GetItemHeight(string key, string item)
        {
            return GetNodeHeight(key);
        }

        public void SelectNode(string key)
        {
            SelectedNode = Find(key).Node.Key;
        }

        public bool GetCheckBoxState(string key, string item)
        {
            return CheckBox(key, item).Checked;
        }

        public void ChangeCheckbox(string key, string item, bool value)
        {
            CheckBox(key, item).Checked = value;
        }

        private Node CheckBox(string key, string item)
        {
            Node node = Find(key).Node;
            return node.CheckBox == item ? node : throw new ArgumentException($"Item {item} of node {key} has no check box");
        }

        private Row Find(string key)
        {
            return Rows(nodes, "", 0).FirstOrDefault(r => r.Node.Key == key) ?? throw new ArgumentException($"The tree has no node {key}");
        }

        private static IEnumerable<Row> Rows(List<Node> siblings, string parentPath, int depth)
        {
            for (int i = 0; i < siblings.Count; ++ i)
            {
                string path = $"{parentPath}{i + 1}";
                yield return new Row { Node = siblings[i], Path = path, Depth = depth, Siblings = siblings };
                foreach (Row row in Rows(siblings[i].Nodes, path + "\\", depth + 1))
                {
                    yield return row;
                }
            }
        }
    }
}
