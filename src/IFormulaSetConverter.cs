/*
 * Converts each formula a finder reports, using the factory to build converters and passing the
 * results to every output.
 */
namespace Talrotro.Excel.FormulaConverter {
    using Talrotro.Excel.FormulaConverter;
	using Talrotro.Util;

    public interface IFormulaSetConverter
    {
		void Convert(IExcelFormulaFindReader formulaFinder, IFormulaConverterFactory converterFactory,
				IConversionOutput[] conversionOutput);
    }
}
