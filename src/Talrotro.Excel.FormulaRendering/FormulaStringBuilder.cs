using System.Text;

namespace Talrotro.Excel.FormulaRendering
{
    /// <summary>
    /// Renders =NAME(p1,p2,...) with each parameter's text as given; one builder serves every
    /// formula in turn.
    /// </summary>
    public class FormulaStringBuilder : IFormulaStringBuilder
    {
        private readonly StringBuilder formula = new StringBuilder();
        private int paramCount;

        public void StartFormula(string functionName)
        {
            formula.Length = 0;
            formula.Append('=').Append(functionName).Append('(');
            paramCount = 0;
        }

        public void AddParam(string param)
        {
            if (paramCount++ > 0)
            {
                formula.Append(',');
            }
            formula.Append(param);
        }

        /// <summary>
        /// The value as an Excel string literal: in double quotes, inner double quotes doubled.
        /// </summary>
        public string MakeLiteral(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public string EndFormula()
        {
            return formula.Append(')').ToString();
        }
    }
}
