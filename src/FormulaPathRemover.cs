/*
 * Detects and strips a quoted path prefix such as 'C:x'!, optionally preceded by '+'. The prefix
 * starts with a word character and a colon and contains no quote or '!'.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System;
	using System.Text.RegularExpressions;
    class FormulaPathRemover
    {
		private static readonly Regex REGEX_IsPathQualified = new Regex( @"(?<pathInfo>\+?'(\w:)[^'!]*'!)", RegexOptions.Compiled );

		public static bool FormulaHasPathQualifier( string formula )
		{
			return IsMatch(formula).Success;
		}

		public static string RemovePathQualifierFromFormula( string formula )
		{

			Match match = IsMatch(formula);
			if ( match.Success )
			{
				string pathFormula = match.Groups["pathInfo"].Value;
				// Only one occurrence is removed; IndexOf finds the same leftmost text the regex
				// matched.
				int pos = formula.IndexOf(pathFormula);
				formula = formula.Remove(pos, pathFormula.Length);
			}
			return formula ;
		}


		private static Match IsMatch(string formula) 
		{
			return REGEX_IsPathQualified.Match(formula);
		}

    }
}
