/*
 * Builds argument text for formulas: "key=value" with quotes stripped from the value, a quoted
 * "key=" joined to an expression by &, or two expressions joined by &.
 */
using System;

namespace Talrotro.Excel.FormulaConverter
{
    public class ExcelArgumentAssembler
    {
        public static string Assemble(string key, string value)
        {            
            return String.Format("{0}={1}", key, ExcelFormulaArgument.RemoveQuotesFromValue(value));
        }

        public static string AssembleConcatenate(string key, string value)
        {
            return String.Format("\"{0}=\"&{1}", key, value);            
        }

        public static string AssembleExcelAmpersandConcatenate(string key, string value)
        {
            return String.Format("{0}&{1}", key, value);
        }                

    }
}
