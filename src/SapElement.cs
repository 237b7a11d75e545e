using Interop.SAPFEWSELib;
using System;
using System.Reflection;

namespace RPA.Sap
{
    /// <summary>
    /// A SAP GUI component found by its id, and what the robot does with it.
    /// </summary>
    public class SapElement
    {
        public GuiComponent Component { get; }

        public bool isTree => Component is GuiTree;
        public bool isTable => Component is GuiGridView;
        public bool isEdit => Component.Type == "GuiTextField" || Component.Type == "GuiCTextField" || Component.Type == "GuiPasswordField";

        public SapElement(GuiApplication application, string id)
        {
            Component = application.FindById(id);
        }

        /// <summary>
        /// Reads a member late bound (args null), or writes it; null where the component has no such member.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public object Invoke(string name, object[] args)
        {
            try
            {
                return Component.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, Component, args);
            }
            catch (MissingMemberException)
            {
                return null;
            }
        }

        /// <summary>
        /// The state of a tree item's check box, given its tpath and item, else of the check box.
        /// </summary>
        /// <param name="tPath"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool GetCheckState(string tPath, string item)
        {
            if (isTree && !string.IsNullOrEmpty(tPath))
            {
                return (Component as GuiTree).GetCheckBoxState(GetKeyByTreePath(tPath), item);
            }
            return (Component as GuiCheckBox).Selected;
        }

        /// <summary>
        /// Toggles a tree item's check box, given its tpath and item, else the check box.
        /// </summary>
        /// <param name="tPath"></param>
        /// <param name="item"></param>
        public void Check(string tPath, string item)
        {
            if (isTree && !string.IsNullOrEmpty(tPath))
            {
                string nodeKey = GetKeyByTreePath(tPath);
                (Component as GuiTree).ChangeCheckbox(nodeKey, item, !(Component as GuiTree).GetCheckBoxState(nodeKey, item));
                return;
            }
            (Component as GuiCheckBox).Selected = !(Component as GuiCheckBox).Selected;
        }

        /// <summary>
        /// Clicks: selects a tree node, makes a grid cell current, presses a button, else takes the focus.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="colId"></param>
        /// <param name="tPath"></param>
        public void Click(int row, string colId, string tPath)
        {
            if (isTree && !string.IsNullOrEmpty(tPath))
            {
                (Component as GuiTree).SelectNode(GetKeyByTreePath(tPath));
            }
            else if (isTable && row >= 0)
            {
                (Component as GuiGridView).SetCurrentCell(row, colId);
            }
            else if (Component is GuiButton button)
            {
                button.Press();
            }
            else
            {
                (Component as GuiVComponent).SetFocus();
            }
        }

        /// <summary>
        /// A node's tpath: its path in the tree, with "/" for "\".
        /// </summary>
        /// <param name="nodeKey"></param>
        /// <returns></returns>
        public string GetTreePath(string nodeKey)
        {
            return (Component as GuiTree).GetNodePathByKey(nodeKey).Replace('\\', '/');
        }

        /// <summary>
        /// The key of the node at a tpath.
        /// </summary>
        /// <param name="tPath"></param>
        /// <returns></returns>
        public string GetKeyByTreePath(string tPath)
        {
            return (Component as GuiTree).GetNodeKeyByPath(tPath.Replace('/', '\\'));
        }
    }
}
