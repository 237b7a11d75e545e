/*
 * Runs each job of SapUiControl once against the sample screen that ProxyTest loads, and compares
 * the answers with the ids, texts, values and screen coordinates of that screen. Every call passes
 * the main window's handle and a selector of one entry, and most answers come back as JSON objects
 * whose fields the asserts read by name. All tests share one loaded screen and run one at a time,
 * so a test that changes a control either puts it back or asserts only on what it has just set.
 * Some asserts read the screen objects through Screen.FindById to see the effect of a job
 * directly.
 */
using Interop.SAPFEWSELib;
using Newtonsoft.Json.Linq;
using RPA.Common.Library.UiAutomation;
using System;
using System.Linq;
using System.Threading;
using Xunit;
using static RPA.Common.Library.SystemExt.CSharpUser32Api;

namespace RPA.Sap.Tests
{
    /// <summary>
    /// One test a job, through the proxy, on the sample screen.
    /// </summary>
    public class JobTests : ProxyTest
    {
        /// <summary>
        /// Reads the id value of each selector entry, so lists of selectors can be compared as
        /// plain strings; an entry without an id throws instead of giving null.
        /// </summary>
        private static string[] Ids(JToken selectors)
        {
            return selectors.Select(s => (string)s["id"]["value"]).ToArray();
        }

        [Fact]
        public void ElementRectFromPointGivesTheControlUnderThePoint()
        {
            // The point lies inside the text field that starts at 220,140 and is 200 by 20: 220 <=
            // 230 < 420 and 140 <= 145 < 160.
            UiElementRectangle rect = Sap.ElementRectFromPoint(MainWindow, 230, 145);

            Assert.Equal((220, 140, 200, 20), (rect.Left, rect.Top, rect.Width, rect.Height));
        }

        [Fact]
        public void GetElementSelectorNamesTheGridCellUnderThePoint()
        {
            // Grid rows start at y 230 and are 20 high, so y 255 falls in row 1; a cell is not a
            // control of its own, so the selector names the grid and adds row and col keys.
            UiElementSelector selector = Sap.GetElementSelector(MainWindow, 240, 255);

            JObject entry = (JObject)selector.Selector.Single();
            Assert.Equal(ApplicationTypes.SAP, selector.ApplicationType);
            Assert.Equal("GuiShell", (string)entry["tagName"]["value"]);
            Assert.Equal(Grid, (string)entry["id"]["value"]);
            Assert.Equal(1, (int)entry["row"]["value"]);
            Assert.Equal("MAKTX", (string)entry["col"]["value"]);
        }

        [Fact]
        public void GetElementParentIdGivesTheContainer()
        {
            // The expected parent is the user area, the id one segment above the text field.
            Assert.Equal(new[] { UserArea }, Ids(Sap.GetElementParentId(MainWindow, Selector(UserArea + "/txtNAME"))));
        }

        [Fact]
        public void GetElementChildrenListsTheControls()
        {
            JObject children = Sap.GetElementChildren(MainWindow, Selector(UserArea));

            Assert.Equal(0, (int)children["retCode"]);
            // The order matters: the children must come back in the order the screen lists them,
            // each with its full id.
            Assert.Equal(new[] { "lblNAME", "txtNAME", "txtCITY", "chkACTIVE", "cmbCOUNTRY", "btnSAVE", "cntlGRID", "cntlTREE", "tblITEMS" }.Select(n => $"{UserArea}/{n}"),
                Ids(children["children"]));
        }

        [Fact]
        public void GetRootElementIdFindsTheWindowOfTheHandle()
        {
            Assert.Equal(Window, Sap.GetRootElementId(MainWindow));
        }

        [Fact]
        public void GetAncestryInfoStopsAtTheRootWindow()
        {
            JObject ancestry = Sap.GetAncestryInfo(MainWindow, Selector(UserArea + "/txtNAME"));

            // Skip(1) leaves the first ancestor unchecked; the rest must be exactly the user area
            // and then the window, with nothing above the window.
            Assert.Equal(new[] { UserArea, Window }, ancestry["ancestors"].Skip(1).Select(a => (string)a["cacheId"]["id"]));
        }

        [Fact]
        public void GetElementNodeNameGivesTheTypeOrHash()
        {
            Assert.Equal("GuiTextField", Sap.GetElementNodeName(MainWindow, Selector(UserArea + "/txtNAME")));
            // For an id that is not on the screen this job answers "#" rather than throwing,
            // unlike GetElementValue in the last test.
            Assert.Equal("#", Sap.GetElementNodeName(MainWindow, Selector(UserArea + "/txtNONE")));
        }

        [Fact]
        public void ElementRectFromSelectorGivesAGridCellOnTheScreen()
        {
            // Row 0 starts at y 230 and the MENGE column at x 350; the rectangle is on the screen
            // and carries the grid's type name.
            UiElementRectangle rect = Sap.ElementRectFromSelector(MainWindow, Selector(Grid, "row", 0, "col", "MENGE"));

            Assert.Equal((350, 230, 120, 20, "GuiShell"), (rect.Left, rect.Top, rect.Width, rect.Height, rect.ControlTypeName));
        }

        [Fact]
        public void GetElementValueReadsTheText()
        {
            Assert.Equal("Name", (string)Sap.GetElementValue(MainWindow, Selector(UserArea + "/lblNAME"))["value"]);
        }

        [Fact]
        public void GetElementTextInfoGivesTheTextsOfTheSubtree()
        {
            JObject info = Sap.GetElementTextInfo(MainWindow, Selector(UserArea + "/tblITEMS"));

            Assert.Equal(new[] { "Bolt", "100", "Nut", "250" }, info["texts"].Select(t => (string)t["text"]));
            // Index 3 is the quantity 250 of the second row; JToken.EqualityComparer compares the
            // rectangle by its property names and values.
            Assert.Equal(new JObject { ["x"] = 290, ["y"] = 350, ["width"] = 180, ["height"] = 20 }, info["texts"][3]["rect"], JToken.EqualityComparer);
        }

        [Fact]
        public void GetElementCheckedReadsATreeItemsCheckBox()
        {
            JArray item = Selector(Tree, "tpath", "1/1", "item", "1");
            // The checkbox is switched on the tree object itself, by node key and item, and the
            // job must see the change through the path 1/1; the last call turns it off again for
            // the other tests.
            GuiTree tree = (GuiTree)Screen.FindById(Tree);

            Assert.False(Sap.GetElementChecked(MainWindow, item));
            tree.ChangeCheckbox("ORDER1", "1", true);
            Assert.True(Sap.GetElementChecked(MainWindow, item));
            tree.ChangeCheckbox("ORDER1", "1", false);
        }

        [Fact]
        public void GetElementSelectedItemsGivesTheComboBoxEntry()
        {
            Assert.Equal(new[] { "Germany" }, Sap.GetElementSelectedItems(MainWindow, Selector(UserArea + "/cmbCOUNTRY"), 0)["selectedItems"].Values<string>());
        }

        [Fact]
        public void ClickElementMakesAGridCellCurrent()
        {
            // Row 2, column MATNR must become the grid's current cell, read back from the grid
            // object.
            Sap.ClickElement(MainWindow, Selector(Grid, "row", 2, "col", "MATNR"), false);

            GuiGridView grid = (GuiGridView)Screen.FindById(Grid);
            Assert.Equal((2, "MATNR"), (grid.CurrentCellRow, grid.CurrentCellColumn));
        }

        [Fact]
        public void SetElementCheckedTurnsACheckBoxOnAndOff()
        {
            JArray checkBox = Selector(UserArea + "/chkACTIVE");

            Sap.SetElementChecked(MainWindow, checkBox, true, false);
            Assert.True(Sap.GetElementChecked(MainWindow, checkBox));
            Sap.SetElementChecked(MainWindow, checkBox, false, false);
            Assert.False(Sap.GetElementChecked(MainWindow, checkBox));
        }

        [Fact]
        public void SetElementFocusClicksAButtonAndPutsTheCursorBack()
        {
            GuiFrameWindow window = (GuiFrameWindow)Screen.FindById(Window);
            // The cursor starts at 5,5 so the assert can tell whether the job moved it back after
            // its click.
            SetCursorPos(5, 5);

            Sap.SetElementFocus(MainWindow, Selector(UserArea + "/btnSAVE"));

            POINT cursor = default;
            GetCursorPos(ref cursor);
            Assert.Equal((5, 5), (cursor.x, cursor.y));
            // The click reaches the window through the X server, a moment later.
            for (int i = 0; i < 50 && window.GuiFocus?.Id != UserArea + "/btnSAVE"; ++ i)
            {
                // Up to 50 waits of 100 ms, five seconds in all, for the screen's click thread to
                // read the ButtonPress event and set the focus.
                Thread.Sleep(100);
            }
            // GuiFocus stays null if the click never arrived, hence the null-conditional access.
            Assert.Equal(UserArea + "/btnSAVE", window.GuiFocus?.Id);
        }

        [Fact]
        public void SetElementSelectedItemsSelectsAComboBoxEntry()
        {
            JArray comboBox = Selector(UserArea + "/cmbCOUNTRY");

            Sap.SetElementSelectedItems(MainWindow, comboBox, "France");
            try
            {
                Assert.Equal("France", (string)Sap.GetElementSelectedItems(MainWindow, comboBox, 0)["selectedItems"][0]);
            }
            finally
            {
                // Germany is put back even when the assert fails, because other tests expect it as
                // the selected entry.
                Sap.SetElementSelectedItems(MainWindow, comboBox, "Germany");
            }
        }

        [Fact]
        public void SetElementValueSetsTheText()
        {
            // False replaces the text; RuleTests shows that true appends to it.
            Sap.SetElementValue(MainWindow, Selector(UserArea + "/txtCITY"), "Paris", false);

            Assert.Equal("Paris", (string)Sap.GetElementValue(MainWindow, Selector(UserArea + "/txtCITY"))["value"]);
        }

        [Fact]
        public void OnFindExtractPatternGivesTheCommonRoot()
        {
            JObject pattern = Sap.OnFindExtractPattern(MainWindow, Selector(UserArea + "/txtNAME"), Selector(UserArea + "/txtCITY"));

            Assert.Equal(UserArea, (string)pattern["rootCustomId"]);
        }

        [Fact]
        public void OnGetTableInfoGivesTheTableControlOfACell()
        {
            // The id names one cell inside the table control; the job must answer with the table
            // itself as the root.
            JObject info = Sap.OnGetTableInfo(MainWindow, Selector(UserArea + "/tblITEMS/txtITEM-QTY[1,1]"));

            Assert.Equal(UserArea + "/tblITEMS", (string)info["root"]["id"]);
        }

        [Fact]
        public void OnExtractDataByPatternGivesTheGridsRows()
        {
            JObject data = Sap.OnExtractDataByPattern(MainWindow, Selector(Grid), true, "")["data"] as JObject;

            Assert.Equal(new[] { "MATNR", "MAKTX", "MENGE" }, data["headers"].Values<string>());
            // The grid's three rows come back as arrays of cells, flattened here row by row.
            Assert.Equal(new[] { "M-01", "Bolt", "100", "M-02", "Nut", "250", "M-03", "Washer", "75" }, data["grid"].SelectMany(r => r.Values<string>()));
        }

        [Fact]
        public void AnErrorInTheProxyReachesTheCaller()
        {
            // Assert.Throws demands exactly Exception, so an error raised on the pipe's serving
            // side must reach the caller as a plain Exception that carries its message.
            Exception error = Assert.Throws<Exception>(() => Sap.GetElementValue(MainWindow, Selector(UserArea + "/txtNONE")));

            Assert.Contains("could not be found", error.Message);
            // Italy is not among the combo box's entries.
            Exception wrapped = Assert.Throws<Exception>(() => Sap.SetElementSelectedItems(MainWindow, Selector(UserArea + "/cmbCOUNTRY"), "Italy"));
            Assert.Contains("no entry Italy", wrapped.Message);
        }
    }
}
