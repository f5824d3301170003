using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter.Example
{
    /// <summary>
    /// Walks the cells of the sheet's ranges in order and reads each cell from Excel when it gets
    /// there, so that a cell an earlier conversion changed is seen as it is then. Only cells whose
    /// formula starts with '=' are returned.
    /// </summary>
    public class SheetFormulaReader : IExcelFormulaFindReader
    {
        private readonly Application app;
        private readonly List<ExcelAddress> cells = new List<ExcelAddress>();
        private readonly List<ExcelAddress> cellRanges = new List<ExcelAddress>();
        private int index = -1;
        private string formula;
        private bool isArrayFormula;

        public SheetFormulaReader(Application app, IEnumerable<ExcelAddress> ranges)
        {
            this.app = app;
            foreach (ExcelAddress range in ranges)
            {
                foreach (ExcelAddress cell in Cells(range))
                {
                    cells.Add(cell);
                    cellRanges.Add(range);
                }
            }
        }

        /// <summary>
        /// The cells of a range, row by row.
        /// </summary>
        public static IEnumerable<ExcelAddress> Cells(ExcelAddress range)
        {
            ExcelAddress topLeft = range.Resize(1, 1);
            for (int row = 0; row <= range.Row2Num - range.RowNum; ++row)
            {
                for (int column = 0; column <= range.Column2Num - range.ColumnNum; ++column)
                {
                    yield return topLeft.OffsetBy(column, row);
                }
            }
        }

        public bool MoveNext()
        {
            while (++index < cells.Count)
            {
                Range cell = app.get_Range(cells[index].ToString(), System.Type.Missing);
                formula = (string)cell.Formula;
                if (formula.StartsWith("="))
                {
                    isArrayFormula = (bool)cell.HasArray;
                    return true;
                }
            }
            return false;
        }

        public ExcelAddress Address
        {
            get { return cells[index]; }
        }

        public string Formula
        {
            get { return formula; }
        }

        public bool IsArrayFormula
        {
            get { return isArrayFormula; }
        }

        /// <summary>
        /// True when the cell's range has more than one row.
        /// </summary>
        public bool IsArrayVertical
        {
            get { return cellRanges[index].Row2Num > cellRanges[index].RowNum; }
        }

        /// <summary>
        /// The stand-in Excel computes no displayed text.
        /// </summary>
        public string CellText
        {
            get { return null; }
        }

        /// <summary>
        /// The cell count of the array, 1 for a single cell.
        /// </summary>
        public int ArrayMaxSize
        {
            get
            {
                ExcelAddress range = cellRanges[index];
                return isArrayFormula ? (range.Row2Num - range.RowNum + 1) * (range.Column2Num - range.ColumnNum + 1) : 1;
            }
        }
    }
}
