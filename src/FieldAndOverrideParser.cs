/*
 * Finds the field list and override count among a formula's parameters. ArgumentMapper says which
 * positions hold fields and which hold overrides, and the field disassembler splits their text. It
 * throws when fields are required but absent, or when overrides outnumber fields.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System;
	using System.Collections.Generic;
	using Talrotro.Util;

    public class FieldAndOverrideParser : IFieldAndOverrideParser
    {
		public void ParseFieldsAndOverrides(string[] formulaParams, ArgumentMapper argMapper, 
				IFieldDisassembler fieldDisassembler, out string[] fields, out bool expandFields, out List<IFormulaArgument> inlineOverrides,
				out int explicitOverridesCount) {
			fields = null;
			expandFields = true;
			inlineOverrides = null;
			explicitOverridesCount = 0;					

			// Scanning runs from last to first, so when several positions qualify, the lowest
			// index sets the outputs.
			for(int i = formulaParams.Length - 1; i >= 0; i--) {
				if (argMapper.Fields(i)) {
					fieldDisassembler.FieldList = formulaParams[i];
					fieldDisassembler.FieldsWithInlineOverrides(out fields, out inlineOverrides);						
					expandFields = argMapper.ExpandFields(i);
				}
				else if (argMapper.Overrides(i)) {
					try {
						// A one-row range counts its columns and a one-column range counts its
						// rows; for example, B1:D1 gives 3. A two-dimensional range leaves the
						// count unchanged.
						ExcelAddress address = new ExcelAddress(formulaParams[i], false);
						if (address.RowNum == address.Row2Num) {
							explicitOverridesCount = address.Column2Num - address.ColumnNum + 1;
						} 
						else if (address.ColumnNum == address.Column2Num) {
							explicitOverridesCount = address.Row2Num - address.RowNum + 1;
						}							
					} 
					catch (FormatException) {
						//if an address cannot be formed then it is an inline or a function.
						fieldDisassembler.FieldList = formulaParams[i];
						string[] overrideFields;
						List<IFormulaArgument> dummy;
						fieldDisassembler.FieldsWithInlineOverrides(out overrideFields, out dummy);
						// Each item of the unparsed text counts as one override.
						explicitOverridesCount = overrideFields.Length;
					}						
				}
			}

			if (fields == null) {
				//Some functions don't require fields. If the arg map says none required then return
				//the function as is.
				if (argMapper.ArgumentCount == 0) {
					expandFields = false;
					return;
				}

				throw new ArgumentException("No fields located in formula");
			}

			// Example: three fields with an explicit range of 2 and two inline overrides give 4 >
			// 3, so this throws.
			if (explicitOverridesCount + inlineOverrides.Count > fields.Length) {
				throw new InvalidOperationException("Too many overrides specified.");
			}
		}
	}
}
