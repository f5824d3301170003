namespace Talrotro.Util
{
    /// <summary>
    /// A formula parsed without strict: a call inside a larger expression gives the first call.
    /// </summary>
    public class ExcelFormulaExt : ExcelFormula
    {
        public ExcelFormulaExt(string formula, CSVReader reader)
            : base(formula, false, reader)
        {
        }
    }
}
