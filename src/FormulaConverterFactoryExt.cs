/*
 * Follows the same selection order as FormulaConverterFactory, but recognises formulas with
 * ExcelFormulaExt. It wraps the converter the underlying factory builds for the same path-stripped
 * text. Each wrapper also receives the underlying factory, so any nested calls it finds are
 * converted by that factory rather than by this one.
 */
namespace Talrotro.Excel.FormulaConverter {
	using Talrotro.Excel.FormulaRendering;
	using Talrotro.OfficeTools.Function.Metadata;
	using Talrotro.Util;
	using System;

    public class FormulaConverterFactoryExt : IFormulaConverterFactory
    {
		private readonly IFormulaStringBuilder formulaStringBuilder;
		private readonly IFieldDisassembler fieldDisassembler;
		private readonly IFieldAndOverrideParser fieldAndOverrideParser;
		private readonly IFormulaConverterFactory underlying;

        public FormulaConverterFactoryExt(IFormulaStringBuilder formulaStringBuilder, IFieldDisassembler fieldDisassembler,
			IFieldAndOverrideParser fieldAndOverrideParser, IFormulaConverterFactory underlying)
        {
            this.formulaStringBuilder = formulaStringBuilder;
			this.fieldDisassembler = fieldDisassembler;
			this.fieldAndOverrideParser = fieldAndOverrideParser;
			this.underlying = underlying;
        }
        public IFormulaConverter Create(string formula, bool originalIsArray, bool arrayIsVertical )
        {
			try {
				if (FormulaPathRemover.FormulaHasPathQualifier(formula)) {
					formula = FormulaPathRemover.RemovePathQualifierFromFormula(formula);
				}
				var excelFormula = new ExcelFormulaExt(formula, new CSVReader(true));
				if (excelFormula.Name != null) {
					return new ExcelFormulaConverterExt(underlying.Create(formula, originalIsArray, arrayIsVertical), formulaStringBuilder, 
						fieldDisassembler, fieldAndOverrideParser, underlying);
				}

				// Unlike FormulaConverterFactory, this DDE parse passes false as its second
				// argument.
				ExcelDDEFormula excelDDEFormula = new ExcelDDEFormula(formula, false);
				if (excelDDEFormula.Ticker != null) {
					return new ExcelDDEFormulaConverterExt(underlying.Create(formula, originalIsArray, arrayIsVertical), formulaStringBuilder, 
						fieldDisassembler, fieldAndOverrideParser, underlying);
				}

				return new MissingFormulaConverter(formula);
			} 
			catch (System.ArgumentException) {
				return new InvalidCompoundFormulaConverter(formula);
			}
        }
    }
}
