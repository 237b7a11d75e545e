using Interop.SAPFEWSELib;
using System;
using System.Linq;
using System.Windows;

namespace RPA.Sap
{
    public partial class SapUiControl
    {
        /// <summary>
        /// The smallest component under a point (on a tie, the deeper one): on a grid, the cell under the
        /// point; on a tree, the item under the point and its node. Nothing under the point gives no id.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private static ComponentInfo FindComponentByPosition(IntPtr hWnd, int x, int y)
        {
            GuiApplication application = SapHelper.GetApplication(hWnd);
            var sessions = application.Connections.Cast<GuiConnection>().SelectMany(c => c.Sessions.Cast<GuiSession>()).ToList();

            Tuple<string, Rect, GuiComponent> found = null;
            // Breadth first: a later component of the same size lies as deep or deeper.
            foreach (var component in BFSFind(hWnd, sessions, x, y))
            {
                if (found == null || component.Item2.Width * component.Item2.Height <= found.Item2.Width * found.Item2.Height)
                {
                    found = component;
                }
            }
            if (found == null)
            {
                return new ComponentInfo(null, null, Rect.Empty);
            }

            SapElement element = new SapElement(application, found.Item1);
            Rect rect = found.Item2;
            if (element.isTable)
            {
                GuiGridView grid = element.Component as GuiGridView;
                for (int row = 0; row < grid.RowCount; ++ row)
                {
                    foreach (string col in grid.ColumnOrder)
                    {
                        Rect cell = new Rect(rect.X + grid.GetCellLeft(row, col), rect.Y + grid.GetCellTop(row, col), grid.GetCellWidth(row, col), grid.GetCellHeight(row, col));
                        if (cell.Contains(x, y))
                        {
                            return new ComponentInfo(found.Item1, element.Component.Type, cell, row, col);
                        }
                    }
                }
            }
            else if (element.isTree)
            {
                GuiTree tree = element.Component as GuiTree;
                int headerCount = (tree.GetColumnHeaders() as GuiCollection).Count;
                foreach (string key in tree.GetAllNodeKeys())
                {
                    for (int i = 0; i < headerCount; ++ i)
                    {
                        string item = i.ToString();
                        Rect itemRect = new Rect(rect.X + tree.GetItemLeft(key, item), rect.Y + tree.GetItemTop(key, item), tree.GetItemWidth(key, item), tree.GetItemHeight(key, item));
                        if (itemRect.Contains(x, y))
                        {
                            return new ComponentInfo(found.Item1, element.Component.Type, itemRect, element.GetTreePath(key), item);
                        }
                    }
                }
            }
            return new ComponentInfo(found.Item1, element.Component.Type, rect);
        }
    }
}
