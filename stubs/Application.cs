// Stand-in for Excel's Application (Excel can't run here): one sheet's cells kept in memory.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Holds one sheet's cells and hands out ranges over them by A1 address.
    /// </summary>
    public class Application
    {
        private static readonly Regex REGEX_Address = new Regex(@"^\$?(?<col>[A-Za-z]{1,3})\$?(?<row>\d+)(:\$?(?<col2>[A-Za-z]{1,3})\$?(?<row2>\d+))?$", RegexOptions.Compiled);

        private readonly Dictionary<string, Cell> cells = new Dictionary<string, Cell>();

        /// <summary>
        /// The range at the A1 address Cell1 (a cell or a range); every caller passes Type.Missing
        /// for Cell2.
        /// </summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            Match match = REGEX_Address.Match((string)Cell1);
            if (!match.Success)
            {
                throw new System.Runtime.InteropServices.COMException("Exception from HRESULT: 0x800A03EC");
            }
            int row = int.Parse(match.Groups["row"].Value);
            int column = ColumnNumber(match.Groups["col"].Value);
            if (!match.Groups["row2"].Success)
            {
                return new Range(this, row, column, row, column);
            }
            return new Range(this, row, column, int.Parse(match.Groups["row2"].Value), ColumnNumber(match.Groups["col2"].Value));
        }

        /// <summary>
        /// The cell at row and column, made empty on first use.
        /// </summary>
        internal Cell CellAt(int row, int column)
        {
            string key = row + "," + column;
            Cell cell;
            if (!cells.TryGetValue(key, out cell))
            {
                cell = new Cell();
                cells[key] = cell;
            }
            return cell;
        }

        private static int ColumnNumber(string letters)
        {
            int column = 0;
            foreach (char letter in letters.ToUpperInvariant())
            {
                column = column * 26 + (letter - 'A' + 1);
            }
            return column;
        }

        /// <summary>
        /// One cell: its formula and the array it belongs to, null when none.
        /// </summary>
        internal class Cell
        {
            public string Formula = string.Empty;
            public Range Array;
        }
    }
}
