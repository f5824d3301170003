/*
 * Writes a converter's formulas for a cell address; ExcelFormulaSetConverter uses the returned
 * count to mark covered cells.
 */
namespace Talrotro.Excel.FormulaConverter {
    public interface IConversionOutput
    {
		int Output(string address, IFormulaConverter formulaConverter);
		int Output(string address, IFormulaConverter formulaConverter, int formulaCountLimit);
    }
}
