/*
 * Chooses a converter for one formula string. A path qualifier is stripped first. The text is then
 * tried as a named function call and, failing that, as a DDE formula with a ticker. Text that is
 * neither gets a MissingFormulaConverter. An ArgumentException from any step gets an
 * InvalidCompoundFormulaConverter, so Create does not throw ArgumentException, and both fallbacks
 * fail only when converted.
 */
namespace Talrotro.Excel.FormulaConverter {
	using Talrotro.Excel.FormulaRendering;
	using Talrotro.Util;

    public class FormulaConverterFactory : IFormulaConverterFactory
    {
		private readonly IFormulaStringBuilder formulaStringBuilder;
		private readonly IFieldDisassembler fieldDisassembler;
		private readonly IFieldAndOverrideParser fieldAndOverrideParser;
		private readonly ISecuritySeparator securitySeparator;

        public FormulaConverterFactory(IFormulaStringBuilder formulaStringBuilder, IFieldDisassembler fieldDisassembler,
				IFieldAndOverrideParser fieldAndOverrideParser, ISecuritySeparator securitySeparator)
        {
            this.formulaStringBuilder = formulaStringBuilder;
			this.fieldDisassembler = fieldDisassembler;
			this.fieldAndOverrideParser = fieldAndOverrideParser;
			this.securitySeparator = securitySeparator;
        }
        public IFormulaConverter Create(string formula, bool originalIsArray, bool arrayIsVertical)
        {
			try {
				if (FormulaPathRemover.FormulaHasPathQualifier(formula)) {
					formula = FormulaPathRemover.RemovePathQualifierFromFormula(formula);
				}
				ExcelFormula excelFormula = new ExcelFormula(formula, true, new CSVReader(true));
				if (excelFormula.Name != null) {
					return new ExcelFormulaConverter(excelFormula, originalIsArray, arrayIsVertical, 
						formulaStringBuilder, fieldDisassembler, fieldAndOverrideParser);
				}

				// The function form is tried first, so a formula that parses with a name never
				// reaches the DDE check.
				ExcelDDEFormula excelDDEFormula = new ExcelDDEFormula(formula, true);
				if (excelDDEFormula.Ticker != null) {
					return new ExcelDDEFormulaConverter(excelDDEFormula, originalIsArray, 
						formulaStringBuilder, fieldDisassembler, fieldAndOverrideParser, securitySeparator);
				}

				return new MissingFormulaConverter(formula);
			} 
			catch (System.ArgumentException) {
				return new InvalidCompoundFormulaConverter(formula);
			}
        }
    }
}
