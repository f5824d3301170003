namespace Talrotro.Excel.FormulaConverter {
	using System.Collections.Generic;

    /// <summary>
    /// Fills the field list and override counts from a formula's parameters, choosing them by the
    /// ArgumentMapper's positions.
    /// </summary>
    public interface IFieldAndOverrideParser
    {
		/// <summary>
		/// Parses the must get fields and other inline args fields and overrides from a formula.
		/// </summary>
		void ParseFieldsAndOverrides(string[] formulaParams, ArgumentMapper argMapper, 
			IFieldDisassembler fieldDisassembler, out string[] fields, out bool expandFields, out List<IFormulaArgument> inlineOverrides,
			out int explicitOverridesCount);

    }
}
