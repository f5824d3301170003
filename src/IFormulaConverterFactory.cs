/*
 * Builds a converter for one formula string, given whether it was an array formula and its
 * orientation.
 */
namespace Talrotro.Excel.FormulaConverter {
	using Talrotro.Excel.FormulaConverter;

    public interface IFormulaConverterFactory
    {
        IFormulaConverter Create(string formula, bool originalIsArray, bool arrayIsVertical);
    }
}
