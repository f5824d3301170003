/*
 * Transforms a security string; FormulaConverterFactory hands it to DDE formula converters.
 */
namespace Talrotro.Excel.FormulaConverter {

    public interface ISecuritySeparator
    {
		string Separate(string security);
    }
}
