/*
 * Converts a formula whose arguments may contain nested data-function calls. It first tries the
 * wrapped converter. When that fails, or leaves a nested call in its output, it rewrites each
 * nested call in place. The constructor builds the nested-call patterns once from
 * ArgumentMapper.FieldList(). Convert drives the work: ConvertFormula repeatedly calls
 * ConvertSingleBLP, which extracts one call, converts it through the injected factory and splices
 * the result back, sometimes expanding the text into several formulas. The convertedCount field is
 * shared across these calls and decides whether Convert throws at the end.
 */
namespace Talrotro.Excel.FormulaConverter {
	using System.Collections.Generic;
	using System.Text;
	using System;
	using Talrotro.Excel.FormulaRendering;
	using Talrotro.Util;
	using Talrotro.OfficeTools.Function.Metadata;

    public class ExcelFormulaConverterExt : IFormulaConverter
    {
		private readonly IFormulaConverter underlying;
		private readonly IFormulaStringBuilder builder;
		private readonly IFieldDisassembler disassembler;
		private readonly IFieldAndOverrideParser parser;
		private readonly IFormulaConverterFactory factory;

		/// <summary>
		/// list should contain BDS,BDP(V3),BDH(V3),BDIT,BDIT2,IVAL..,ISEC... (any function which can accept BDx() as one of its argument)
		/// </summary>
		private List<string> ArgumentMapperList = new List<string>();
		/// <summary>
		/// Set by Convert from the original formula; its name is used only in the error message
		/// when nothing was converted.
		/// </summary>
		private ExcelFormula excelFormula;
		/// <summary>
		/// Counts successful conversions within one Convert call: one for the wrapped converter and
		/// one for each nested call rewritten. Convert resets it to zero.
		/// </summary>
		private int convertedCount;
		
        public ExcelFormulaConverterExt(IFormulaConverter underlying, IFormulaStringBuilder builder,
				IFieldDisassembler disassembler, IFieldAndOverrideParser parser, IFormulaConverterFactory factory)
        {
            this.underlying = underlying;
            this.builder = builder;
            this.disassembler = disassembler;
            this.parser = parser;
            this.factory = factory;

			this.InitArgumentMapperList();
        }

		/// <summary>
		/// Builds the search patterns. Names containing '|' get the suffix "!'" and others get "(",
		/// so each pattern ends where a call's arguments begin.
		/// </summary>
		private void InitArgumentMapperList() {
			foreach(string field in ArgumentMapper.FieldList()) {
				if (field.IndexOf('|',0) >= 0) {
					ArgumentMapperList.Add(field + "!'");
				}
				else {
					ArgumentMapperList.Add(field + "(");
				}
			}
		}

		public bool OriginalIsArray {
			get { return underlying.OriginalIsArray; }
		}

		public bool IsRemoveArray {
			get { return true; }
		}

        public string[] Convert() {
			return Convert(int.MaxValue);
        }

        /// <summary>
        /// The limit reaches only the wrapped converter; nested conversions in ConvertSingleBLP use
        /// the parameterless Convert.
        /// </summary>
        public string[] Convert(int formulaCountLimit)
        {
			string[] retVal = null;
			bool throwException = false;
			bool isValidExcelFormula = false;
			convertedCount = 0;
			try
			{
				try
				{
					// An ArgumentException here, or one from the wrapped converter, sends the
					// formula to the in-place rewrite below rather than out of this method.
					excelFormula = new ExcelFormula(underlying.OriginalFormula, true, new CSVReader(true));
					if (excelFormula.Name != null) {
						isValidExcelFormula = true;
					}
				} 
				catch (ArgumentException) 
				{
					throwException = true;
				}

				if (isValidExcelFormula) {
					retVal = underlying.Convert(formulaCountLimit);
					if (retVal.Length > 0)
					{
						// A successful result whose first formula still holds a nested call also
						// takes the rewrite path; only the first element is checked.
						if (ContainsInnerBLPS(retVal))
							throwException = true;
					}
					convertedCount++;
				}
			}
			catch (ArgumentException)
			{
				throwException = true;
			}
			// Without the flag the result is returned unchanged, and it is null when the formula
			// parsed but had no name.
			if ( !throwException ) return retVal;
			
			StringBuilder sb = new StringBuilder();			
			string[] retArray = null;

			// When the wrapped converter produced output, each formula is rewritten separately.
			// The builder text is kept rather than ConvertFormula's return value, so an expansion
			// becomes one comma-joined string per element.
			if ( retVal != null  && retVal.Length >= 1 )
			{	
				retArray = new string [retVal.Length];
				for ( int idx = 0 ; idx < retVal.Length ; idx ++ )
				{
					StringBuilder rsb = new StringBuilder();
					rsb.Append (retVal[idx]);
					ConvertFormula(rsb);
					retArray[idx] = rsb.ToString();
				}
			}
			else
			{
				// Otherwise the original text is rewritten. If that expanded into several
				// formulas, each one is rewritten again to handle calls after the one that caused
				// the expansion.
				sb.Append(underlying.OriginalFormula);
				retArray = ConvertFormula( sb );

				if (  retArray.Length > 1 )
				{	
					for ( int idx = 0 ; idx < retArray.Length ; idx ++ )
					{
						StringBuilder rsb = new StringBuilder();
						rsb.Append (retArray[idx]);
						ConvertFormula(rsb);
						retArray[idx] = rsb.ToString();
					}
				}
			}

			// Zero means neither the wrapped converter nor any nested call succeeded, so the
			// formula is reported as unsupported.
			if (convertedCount == 0) 
			{
				if (excelFormula == null) throw new ArgumentException ( "A converter for " + underlying.OriginalFormula + " was not found");				
				throw new ArgumentException ( "A converter for " + excelFormula.Name + " was not found"); 
			}


            return retArray;
        }


		public string OriginalFormula {
			get { return underlying.OriginalFormula; }
		}

		/// <summary>
		/// Array formulas keep the wrapped converter's orientation; other formulas take the layout
		/// the field disassembler reports.
		/// </summary>
		public bool IsVertical {
			get { 
				if (underlying.OriginalIsArray) {
					return underlying.IsVertical;
				}
				return disassembler.IsVerticalLayout();				
			}
		}

		/// <summary>
		/// Loops until a full scan from position 0 finds no pattern. It resumes after each
		/// replacement and wraps to 0 when the resume point passes the end. The loop stops as soon
		/// as one call expands into several formulas, and those are returned instead of the builder
		/// text.
		/// </summary>
		private string[] ConvertFormula(StringBuilder sb)
		{
		    int nextSearchStartPos = 0;
			string[] BDxArrayFormulas;

			while (true)
			{
				if (ConvertSingleBLP(sb, ref nextSearchStartPos, out BDxArrayFormulas))
				{
					convertedCount++;
					if (BDxArrayFormulas.Length > 0) break;
					if (nextSearchStartPos >= sb.Length) nextSearchStartPos = 0;
				}
				else
				{
					if (nextSearchStartPos == 0) break;
					nextSearchStartPos = 0;
				}
			}

			string[] retArray;
			if ( BDxArrayFormulas.Length > 0)
			{
				retArray = new string[ BDxArrayFormulas.Length ];						
				for ( int idx = 0 ; idx < BDxArrayFormulas.Length ; idx ++ ) 
				{
					retArray[idx] = BDxArrayFormulas[idx];
				}
			}
			else
			{
				retArray = new string[1];
				retArray[0] = sb.ToString();			
			}

			return retArray;
		}

		/// <summary>
		/// Picks the earliest pattern occurrence at or after nSearchStartIdx, ignoring case; on a
		/// tie the pattern listed first wins. Returns false when nothing is found, leaving the
		/// builder untouched.
		/// </summary>
		private bool ConvertSingleBLP(StringBuilder sb, ref int nSearchStartIdx, out string[] BDxArrayFormulas)
		{
			int idx;
			int pos = -1;
			string pattern = "";
			BDxArrayFormulas = new string [0]; 
			foreach(string member in ArgumentMapperList) 
			{
				idx = sb.ToString().IndexOf(member, nSearchStartIdx, StringComparison.OrdinalIgnoreCase);
				if (idx != -1) 
				{
					if (pos == -1) 
					{
						pos = idx;
						pattern = member;
					}
					else if (idx < pos)
					{
						pos = idx;
						pattern = member;
					}
				}
			}
			
			
			if (pos == -1) return false;


			// Counting starts at 1 for the opening parenthesis consumed by the pattern, so the
			// scan stops at the matching ')'. Without a match it runs to the end of the text.
			int parens = 1;
			int parserIdx = pos + pattern.Length;
			while(parserIdx < sb.Length) 
			{
				if (sb[parserIdx] == '(') {
					parens++;
				}
				else if (sb[parserIdx] == ')') {
					if (parens == 1) break;
					parens--;
				}
				parserIdx++;
			}

			//IF formulas
			if ( pos > 2 && sb[pos-1] == '!' && sb[pos-2] == '\'' ) 
			{
				// A match preceded by "'!" is treated as having a quoted prefix. The start moves
				// back to the opening quote so the prefix is extracted with the call; for example,
				// in 'ab'!F(1) extraction begins at the first quote.
				int sqIdx = sb.ToString().LastIndexOf('\'', pos - 3);
				if ( sqIdx != -1 )
				{
				    pos = sqIdx;
				}
			}

			
			//result of the below is a bit, BDS(args,fields,"BDX(args,fields)")
			int length = Math.Min(parserIdx + 1, sb.Length) - pos;
   			string substring = sb.ToString().Substring(pos, length);
			string prevRemoved =  sb.Remove(pos, length).ToString();
			// The call, including its closing parenthesis, is removed and converted as a
			// standalone formula with the wrapped converter's array and orientation flags.
			// Exceptions from that conversion propagate to the caller.
			string[] formulas = factory.Create(substring.Insert(0, "="), underlying.OriginalIsArray, underlying.IsVertical).Convert();
			if (formulas.Length == 1) 
			{
				if (formulas[0].StartsWith("=")) {
					sb.Insert(pos, formulas[0].Remove(0,1));
				}
				// Resumes just past the inserted text, whose length is the formula length minus
				// its '='. For example, "=G(2)" inserted at 10 gives a next search at 14. If the
				// result lacks a leading '=', nothing is reinserted and the call text is dropped.
				nSearchStartIdx = (pos + formulas[0].Length ) - 1 ;
			}
			else {
				StringBuilder msSB = new StringBuilder();
                // With several results, each becomes a full copy of the text with that result
                // inserted at pos, and the builder is replaced by the copies joined with commas.
                // Entries without a leading '=' stay null in the array.
                BDxArrayFormulas = new string [formulas.Length];
				for ( int idx1 = 0; idx1 < formulas.Length; idx1 ++ )
				{
					if ( formulas[idx1].StartsWith("=")  ) {
						BDxArrayFormulas[idx1] = sb.ToString().Insert(pos, formulas[idx1].Remove(0,1));
						msSB.Append(BDxArrayFormulas[idx1]);
						if ( idx1+1 < formulas.Length ) msSB.Append(",");
					}
				}
				sb.Remove(0, sb.Length);
				sb.Append(msSB);
				nSearchStartIdx = 0;
			}

			
			return true;
		}

		/// <summary>
		/// Reports whether the first formula contains any nested-call pattern, ignoring case; other
		/// elements are not examined.
		/// </summary>
		private bool ContainsInnerBLPS(string[] formula)
		{
			bool retVal = false;
			// as the length of the list is too small so simplicity over the performence
			foreach(string member in ArgumentMapperList) 
			{
				if ( formula[0].IndexOf(member, 0, StringComparison.OrdinalIgnoreCase) != -1) 
				{
					retVal = true;
					break;
				}
			}
			return retVal;
		}
    }
}
