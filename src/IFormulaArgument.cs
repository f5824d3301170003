/*
 * An argument that appends its own text to a formula string builder.
 */
namespace Talrotro.Excel.FormulaConverter {
	using Talrotro.Excel.FormulaRendering;


    public interface IFormulaArgument
    {
		void AppendArgument(IFormulaStringBuilder formulaStringBuilder);
    }
}
