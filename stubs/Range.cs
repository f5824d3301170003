// Stand-in for Excel's Range (Excel can't run here): reads and writes the stand-in Application's cells.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// A block of cells from a top-left to a bottom-right corner, 1-based.
    /// </summary>
    public class Range
    {
        private readonly Application application;
        private readonly int row;
        private readonly int column;
        private readonly int row2;
        private readonly int column2;

        internal Range(Application application, int row, int column, int row2, int column2)
        {
            this.application = application;
            this.row = row;
            this.column = column;
            this.row2 = row2;
            this.column2 = column2;
        }

        /// <summary>
        /// The top-left cell's formula or constant, empty for an empty cell. Writing puts the text
        /// into every cell; like Excel, it refuses to change part of an array.
        /// </summary>
        public object Formula
        {
            get { return application.CellAt(row, column).Formula; }
            set
            {
                foreach (Application.Cell cell in Cells())
                {
                    if (cell.Array != null)
                    {
                        throw new COMException("You can't change part of an array.");
                    }
                }
                foreach (Application.Cell cell in Cells())
                {
                    cell.Formula = (string)value;
                }
            }
        }

        /// <summary>
        /// Enters one array formula over all the range's cells.
        /// </summary>
        public object FormulaArray
        {
            set
            {
                ClearContents();
                foreach (Application.Cell cell in Cells())
                {
                    cell.Formula = (string)value;
                    cell.Array = this;
                }
            }
        }

        public object HasArray
        {
            get { return application.CellAt(row, column).Array != null; }
        }

        /// <summary>
        /// The whole array that the top-left cell belongs to.
        /// </summary>
        public Range CurrentArray
        {
            get
            {
                Range array = application.CellAt(row, column).Array;
                if (array == null)
                {
                    throw new COMException("No cell was found.");
                }
                return array;
            }
        }

        /// <summary>
        /// Empties the range's cells and every cell of an array they cover, which ends that array.
        /// </summary>
        public object ClearContents()
        {
            foreach (Application.Cell cell in Cells())
            {
                if (cell.Array != null)
                {
                    foreach (Application.Cell arrayCell in cell.Array.Cells())
                    {
                        arrayCell.Formula = string.Empty;
                        arrayCell.Array = null;
                    }
                }
                cell.Formula = string.Empty;
            }
            return true;
        }

        private IEnumerable<Application.Cell> Cells()
        {
            for (int r = row; r <= row2; ++r)
            {
                for (int c = column; c <= column2; ++c)
                {
                    yield return application.CellAt(r, c);
                }
            }
        }
    }
}
