/*
 * Checks the finer rules that the jobs rely on: which keys a selector carries for a tree item, a
 * plain control or empty space, how the parents and children of tree paths and grid cells are
 * formed, how a whole grid row is read, and how setting a checkbox again or appending text
 * behaves. Like JobTests, it calls the jobs through ProxyTest's Sap with the main window's handle
 * and selectors of one entry.
 */
using Newtonsoft.Json.Linq;
using RPA.Common.Library.UiAutomation;
using System.Linq;
using Xunit;

namespace RPA.Sap.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, through the proxy, on the sample screen.
    /// </summary>
    public class RuleTests : ProxyTest
    {
        private static JObject SelectorAt(int x, int y)
        {
            // Single fails the test unless the point gives exactly one selector entry.
            return (JObject)Sap.GetElementSelector(MainWindow, x, y).Selector.Single();
        }

        [Fact]
        public void SelectorKeysStandOnlyWhereTheyApply()
        {
            JObject treeItem = SelectorAt(700, 280);
            // The point lies on item 1 of tree node 1/2, so the selector carries tpath and item
            // but no grid keys.
            Assert.Equal(("1/2", "1"), ((string)treeItem["tpath"]["value"], (string)treeItem["item"]["value"]));
            Assert.False(treeItem.ContainsKey("row") || treeItem.ContainsKey("col"));

            JObject textField = SelectorAt(230, 145);
            // A plain control gets exactly tagName and id, in that order.
            Assert.Equal(new[] { "tagName", "id" }, textField.Properties().Select(p => p.Name));

            JObject nothing = SelectorAt(50, 50);
            // At 50,50 no control lies under the point: tagName and id come back as JSON nulls,
            // and the rectangle as all zeros, rather than as an error.
            Assert.Equal(JTokenType.Null, nothing["tagName"]["value"].Type);
            Assert.Equal(JTokenType.Null, nothing["id"]["value"].Type);
            UiElementRectangle rect = Sap.ElementRectFromPoint(MainWindow, 50, 50);
            Assert.Equal((0, 0, 0, 0), (rect.Left, rect.Top, rect.Width, rect.Height));
        }

        [Fact]
        public void TheParentOfATreePathOrAGridCellDropsItsLastPart()
        {
            // The parent of item 1 of node 1/2 is node 1: both the item and the last path part are
            // dropped.
            JObject node = (JObject)Sap.GetElementParentId(MainWindow, Selector(Tree, "tpath", "1/2", "item", "1")).Single();
            Assert.Equal("1", (string)node["tpath"]["value"]);
            Assert.False(node.ContainsKey("item"));

            JObject topNode = (JObject)Sap.GetElementParentId(MainWindow, Selector(Tree, "tpath", "1")).Single();
            // A top-level node's parent is the tree itself, so only the id is left.
            Assert.Equal(new[] { "id" }, topNode.Properties().Select(p => p.Name));

            JObject cell = (JObject)Sap.GetElementParentId(MainWindow, Selector(Grid, "row", 1, "col", "MAKTX")).Single();
            // Dropping both row and col leaves the grid itself.
            Assert.Equal(new[] { "id" }, cell.Properties().Select(p => p.Name));
            Assert.Equal(Grid, (string)cell["id"]["value"]);
        }

        [Fact]
        public void AGridsChildrenAreItsCellsRowByRow()
        {
            JToken children = Sap.GetElementChildren(MainWindow, Selector(Grid))["children"];

            // 3 rows times 3 columns gives 9 cells, and every column of row 0 comes before any
            // cell of row 1.
            Assert.Equal(9, children.Count());
            Assert.Equal(new[] { "0 MATNR", "0 MAKTX", "0 MENGE", "1 MATNR" },
                children.Take(4).Select(c => $"{c["row"]["value"]} {c["col"]["value"]}"));
        }

        [Fact]
        public void ATreeNodesChildrenAreItsOwnNodesOnly()
        {
            JObject withChildren = Sap.GetElementChildren(MainWindow, Selector(Tree, "tpath", "2"));
            // Node 2 lists only its child node 2/1, not its items or deeper nodes.
            Assert.Equal(new[] { "2/1" }, withChildren["children"].Select(c => (string)c["tpath"]["value"]));

            JObject withoutChildren = Sap.GetElementChildren(MainWindow, Selector(Tree, "tpath", "1/1"));
            // A leaf gives retCode 0 and an empty list, not an error.
            Assert.Equal(0, (int)withoutChildren["retCode"]);
            Assert.Empty(withoutChildren["children"]);
        }

        [Fact]
        public void AWholeGridRowJoinsItsCells()
        {
            JArray row = Selector(Grid, "row", 1);

            // The cells of row 1 are joined with tabs.
            Assert.Equal("M-02\tNut\t250", (string)Sap.GetElementValue(MainWindow, row)["value"]);
            UiElementRectangle rect = Sap.ElementRectFromSelector(MainWindow, row);
            // The row spans from the first column at 110 to MENGE's right edge at 350 + 120 = 470,
            // which is 360 wide, and starts 20 below row 0 at 230, so at 250.
            Assert.Equal((110, 250, 360, 20), (rect.Left, rect.Top, rect.Width, rect.Height));
        }

        [Fact]
        public void SetElementCheckedChangesNothingWhenTheStateAlreadyIs()
        {
            JArray checkBox = Selector(UserArea + "/chkACTIVE");

            Sap.SetElementChecked(MainWindow, checkBox, true, false);
            // A second set to the same state must not toggle the checkbox back.
            Sap.SetElementChecked(MainWindow, checkBox, true, false);
            Assert.True(Sap.GetElementChecked(MainWindow, checkBox));
            // Leaves the checkbox off again for the other tests.
            Sap.SetElementChecked(MainWindow, checkBox, false, false);
        }

        [Fact]
        public void AppendingPutsTheValueAfterTheText()
        {
            JArray textField = Selector(UserArea + "/txtCITY");

            Sap.SetElementValue(MainWindow, textField, "cd", false);
            Sap.SetElementValue(MainWindow, textField, "ab", true);
            Assert.Equal("cdab", (string)Sap.GetElementValue(MainWindow, textField)["value"]);
        }

        [Fact]
        public void TheCommonRootEndsAtTheFirstDifference()
        {
            // wnd[0] and wnd[1] share the prefix "wnd[", but the root stops at the last whole
            // segment before the difference.
            JObject pattern = Sap.OnFindExtractPattern(MainWindow, Selector(UserArea + "/txtNAME"), Selector("/app/con[0]/ses[0]/wnd[1]/usr/txtNAME"));

            Assert.Equal("/app/con[0]/ses[0]", (string)pattern["rootCustomId"]);
        }
    }
}
