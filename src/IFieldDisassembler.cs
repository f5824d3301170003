/*
 * Splits a field list string, set through FieldList, into fields and inline overrides, and reports
 * the layout orientation.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System.Collections.Generic;

    public interface IFieldDisassembler
    {
		bool IsHorizontalLayout();
		bool IsVerticalLayout();

		string FieldList {get; set;}
		string ResizeFieldList(int count);

		void FieldsWithInlineOverrides(out string[] fields, out List<IFormulaArgument> inlineOverrides);
    }
}
