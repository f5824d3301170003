using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    /// <summary>
    /// Writes a formula into the cell at an A1 address, minding the array the cell belongs to.
    /// </summary>
    public static class ExcelUtilVba
    {
        /// <summary>
        /// With clearArray, a cell in an array clears that array first; then the formula goes
        /// into the cell.
        /// </summary>
        public static void SetFormula(Application app, string address, string formula, bool clearArray)
        {
            Range cell = app.get_Range(address, System.Type.Missing);
            if (clearArray && (bool)cell.HasArray)
            {
                cell.CurrentArray.ClearContents();
            }
            cell.Formula = formula;
        }

        /// <summary>
        /// For results that fill their own range: clears the cell's array, if it is in one, and
        /// writes the formula into the cell.
        /// </summary>
        public static void SetFormulaIfArray(Application app, string address, string formula)
        {
            SetFormula(app, address, formula, true);
        }

        /// <summary>
        /// Keeps arrays: a cell in an array gets the formula as its whole array's formula, another
        /// cell as its own.
        /// </summary>
        public static void SetFormulaOrArray(Application app, string address, string formula)
        {
            Range cell = app.get_Range(address, System.Type.Missing);
            if ((bool)cell.HasArray)
            {
                cell.CurrentArray.FormulaArray = formula;
            }
            else
            {
                cell.Formula = formula;
            }
        }
    }
}
