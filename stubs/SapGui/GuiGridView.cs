// Stand-in for SAP GUI Scripting's grid view (see GuiComponent.cs).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Interop.SAPFEWSELib
{
    /// <summary>
    /// A grid: a title row, then one row of cells a data row; the columns share the width evenly.
    /// Cell positions are relative to the grid.
    /// </summary>
    public class GuiGridView : GuiVComponent
    {
        [JsonProperty("rows")]
        private List<List<string>> rows = new List<List<string>>();

        public List<string> ColumnOrder { get; set; } = new List<string>();
        public int RowCount => rows.Count;
        public int ColumnCount => ColumnOrder.Count;
        public int CurrentCellRow { get; private set; } = -1;
        public string CurrentCellColumn { get; private set; }

        public string GetCellValue(int row, string column)
        {
            return rows[row][Column(column)];
        }

        public int GetCellLeft(int row, string column)
        {
            return Column(column) * GetCellWidth(row, column);
        }

        public int GetCellTop(int row, string column)
        {
            return (row + 1) * RowHeight;
        }

        public int GetCellWidth(int row, string column)
        {
            return Width / ColumnCount;
        }

        public int GetCellHeight(int row, string column)
        {
            return RowHeight;
        }

        public void SetCurrentCell(int row, string column)
        {
            CurrentCellRow = row;
            CurrentCellColumn = column;
        }

        private int Column(string column)
        {
            int index = ColumnOrder.IndexOf(column);
            return index >= 0 ? index : throw new ArgumentException($"The grid has no column {column}");
        }
    }
}
