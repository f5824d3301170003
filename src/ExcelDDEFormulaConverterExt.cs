/*
 * Wraps another converter to handle formula text that contains nested calls matching the
 * ArgumentMapper.FieldList patterns. Convert first lets the wrapped converter try the whole
 * formula. If that throws ArgumentException, or its first result still contains a pattern, the
 * text is scanned repeatedly: each leftmost call is cut out, converted through the factory and
 * spliced back in. A nested call that converts to several formulas switches to array mode and
 * yields one formula per result. convertedCount is reset on each Convert and decides whether a
 * not-found ArgumentException is thrown.
 */
using System;
using System.Collections.Generic;

using Talrotro.Util;
using Talrotro.Excel.FormulaRendering;

using System.Text;

namespace Talrotro.Excel.FormulaConverter
{
	public class ExcelDDEFormulaConverterExt : IFormulaConverter
	{
		private readonly IFormulaConverter underlying;
		private readonly IFormulaStringBuilder builder;
		private readonly IFieldDisassembler disassembler;
		private readonly IFieldAndOverrideParser parser;
		private readonly IFormulaConverterFactory factory;
		
		private ExcelDDEFormula excelFormula;
		private int convertedCount = 0;


		List<string> ArgumentMapperList = new List<string>();

		public ExcelDDEFormulaConverterExt(
			IFormulaConverter underlying,				
			IFormulaStringBuilder builder,
			IFieldDisassembler disassembler,
			IFieldAndOverrideParser parser,
			IFormulaConverterFactory factory
			)
		{			
			this.underlying = underlying;
			this.builder = builder;
			this.disassembler = disassembler;
			this.parser = parser;
			this.factory = factory;
			InitArgumentMapperList();
		}

		/// <summary>
		/// Builds the search patterns once per instance: an item containing '|' becomes item +
		/// "!'", and any other item becomes item + "(".
		/// </summary>
		private void InitArgumentMapperList()
		{
			foreach (var item in ArgumentMapper.FieldList())
			{
				if (item.IndexOf('|', 0) >= 0)
				{
					ArgumentMapperList.Add(item + "!'");
				}
				else
				{
					ArgumentMapperList.Add(item + "(");
				}				
			}
		}

		public bool OriginalIsArray
		{
			get { return underlying.OriginalIsArray; }
		}

		public bool IsRemoveArray
		{
			get { return true; }
		}

		public string[] Convert()
		{
			return Convert(Int32.MaxValue);
		}

		public string[] Convert(int formulaCountLimit)
		{
			string[] converted = null;
			bool isException = false;
			bool isTryBlpInside = false;

			convertedCount = 0;
			try
			{
				try
				{
					// When parsing succeeds but Name is null, the wrapped converter is not called,
					// and with no exception Convert returns null.
					excelFormula = new ExcelDDEFormula(this.underlying.OriginalFormula, true);
					if (excelFormula.Name != null)
					{
						isTryBlpInside = true;
					}

				}
				catch (ArgumentException)
				{
					isException = true;
				}

				if (isTryBlpInside)
				{
					converted = this.underlying.Convert(formulaCountLimit);

					// A result whose first formula still contains a pattern is handled like a
					// failure, so its formulas go through the nested pass below.
					if (converted.Length > 0)
					{
						if (ContainsInnerBLPS(converted))
						{
							isException = true;
						}
					}
					// This counts the wrapped conversion as a success even when the nested pass
					// follows, so no not-found exception is thrown afterwards.
					convertedCount++;
				}
			}
			catch (ArgumentException)
			{
				isException = true;
			}

			if (isException == false)
			{
				return converted;
			}
			
			//support D5... AH3... BDS(...) etc.
            StringBuilder strBuilder = new StringBuilder();
            string[] lstReturnString = null;

			//for recursivly convert nested formulas like BJ8...BDS()...
			if (converted != null && converted.Length >= 1)
            {
				lstReturnString = new string[converted.Length];
				for (int i = 0; i < converted.Length; i++)
				{
					StringBuilder sb = new StringBuilder();					
					sb.Append(converted[i]);

					ConvertFormula(sb);
					
					lstReturnString[i] = sb.ToString();


				}
            }
            else
            {
			
				// Otherwise the original formula text is scanned, and if that ends in array mode,
				// each resulting formula is scanned again.
				strBuilder.Append(underlying.OriginalFormula);
				lstReturnString = ConvertFormula(strBuilder);

				//for recursivly convert nested formulas like BJ8...BDS()...
				if (lstReturnString.Length > 1)
				{
					for (int i = 0; i < lstReturnString.Length; i++)
					{
						
						StringBuilder sb = new StringBuilder();
						sb.Append(lstReturnString[i]);

						ConvertFormula(sb);
						
						lstReturnString[i] = sb.ToString();
					}
				}
            }

            // Nothing converted at any stage: the message uses the parsed name when parsing got
            // that far, else the whole formula text.
            if (convertedCount == 0)
            {
                if (excelFormula == null) throw new ArgumentException("A converter for " + underlying.OriginalFormula + " was not found");
                throw new ArgumentException("A converter for " + excelFormula.Name + " was not found");
            }
            
            return lstReturnString;
		}
		public string OriginalFormula
		{
			get { return this.underlying.OriginalFormula; }
		}
		public bool IsVertical
		{
			get
			{
				if (underlying.OriginalIsArray)
				{
					return underlying.IsVertical;
				}
				// The wrapped converter's orientation is used only for array originals; otherwise
				// the field layout decides.
				return disassembler.IsVerticalLayout();
			}
		}


		/// <summary>
		/// Repeats ConvertSingleBLP until a scan that starts at index 0 finds no pattern,
		/// restarting from 0 whenever a later-start scan fails or the start index passes the end.
		/// It stops early once a nested call returns several formulas and returns those; otherwise
		/// it returns the final text as one formula.
		/// </summary>
		private string[] ConvertFormula(StringBuilder sb)
		{
			int nSearchStartIdx = 0;
			string[] BDxArrayFormulas;
            bool bReturn;
            while (true)
            {                
                bReturn = this.ConvertSingleBLP(sb, ref nSearchStartIdx, out BDxArrayFormulas);

                if (bReturn == true)
                {
                    convertedCount++;
                    if (BDxArrayFormulas.Length > 0)
                    {
						break; //返回了BDx(....)数组形式												
                    }
                    else
                    {
                        if (nSearchStartIdx >= sb.Length)
                        {
                            nSearchStartIdx = 0;
                        }
                    }
                }
                else
                {
                    if (nSearchStartIdx == 0)
                    {                        
                        break;
                    }
                    else
                    {
                        nSearchStartIdx = 0;
                    }
                }
            }
                       
            string[] formulaStr;
            if (BDxArrayFormulas.Length > 0)            
            {
				//back to array mode
                formulaStr = new string[BDxArrayFormulas.Length];
                for (int i=0; i<BDxArrayFormulas.Length; i++)
                {
                    formulaStr[i] = BDxArrayFormulas[i];
                }                
            }
            else
            {
                formulaStr = new string[1];
                formulaStr[0] = sb.ToString();
            }

            return formulaStr;
			
		}

		/// <summary>
		/// Finds the leftmost occurrence of any pattern at or after nSearchStartIdx, removes the
		/// call text through the next apostrophe, and converts "=" plus that text with a factory
		/// converter carrying the wrapped converter's array and orientation flags.
		/// </summary>
		private bool ConvertSingleBLP(StringBuilder sb,  ref int nSearchStartIdx, out string [] BDxArrayFormulas)
		{			
			int lastIdx;
            int leftBLPSdx = -1;
			string BLPmatched = "";
			BDxArrayFormulas = new string[0];

            foreach (var BLPS in this.ArgumentMapperList)
            {
                lastIdx = sb.ToString().IndexOf(BLPS, nSearchStartIdx, System.StringComparison.OrdinalIgnoreCase);
                if (lastIdx != -1)
                {                    
                    if (leftBLPSdx == -1)
                    {
                        leftBLPSdx = lastIdx;
						BLPmatched = BLPS;
                    }
                    else if (lastIdx < leftBLPSdx)
                    {
                        leftBLPSdx = lastIdx;
						BLPmatched = BLPS;
                    }
                }
            }
            if (leftBLPSdx == -1)
            {                
				return false;      //no BLPS, no work
            }
			
			int idx = leftBLPSdx + BLPmatched.Length;
			
			// The call ends at the next apostrophe, or at the end of the text when there is none.
			for ( ; idx < sb.Length; idx++)
			{				
				if (sb[idx] == '\'')
				{
					break;
				}
			}         
                        
			// Example: in "=A|B!'x'+1" with item "A|B", the match is at 1 and the apostrophe at 7,
			// so num = Math.Min(8, 10) - 1 = 7 and "A|B!'x'" is cut out.
			int num = Math.Min(idx + 1, sb.Length) - leftBLPSdx;
            string subStr = sb.ToString().Substring(leftBLPSdx, num);
            sb.Remove(leftBLPSdx, num);
            string [] strArray = factory.Create("=" + subStr, this.underlying.OriginalIsArray, this.underlying.IsVertical).Convert();
			
			//only one blp convverted as single valued function
            if (strArray.Length == 1)
            {
				if (strArray[0].StartsWith("="))
				//if not starts with "=" some dl funciton not support
				{
					//just replace it:
					sb.Insert(leftBLPSdx, strArray[0].Remove(0, 1));
				}
				// Scanning resumes after the inserted text (its length less the "="), so the
				// replacement is not rescanned in this pass.
				nSearchStartIdx = leftBLPSdx + strArray[0].Length-1;
			}
            else            
			{				
				//back to array mode
                StringBuilder retStr = new StringBuilder();
				// Each result starting with "=" becomes a full copy of the formula with that
				// result spliced in; any other result leaves a null entry.
				BDxArrayFormulas = new string[strArray.Length];
				                
				for (int i = 0; i < strArray.Length; i++)
				{
					if (strArray[i].StartsWith("=")) //if not starts with "=" some dl funciton not support
					{
						//first of the array
						BDxArrayFormulas[i] = sb.ToString().Insert(leftBLPSdx, strArray[i].Remove(0, 1));

						retStr.Append(BDxArrayFormulas[i]);
						if (i + 1 < strArray.Length) 
						{
							retStr.Append(",");
						}
					}
				}
                sb.Remove(0, sb.Length);
                sb.Append(retStr);
				// The builder now holds the comma-joined copies.
				nSearchStartIdx = 0; //start all over When back to array mode
			}

            return true;
		}

		/// <summary>
		/// Only the first formula is checked, case-insensitively, against every pattern.
		/// </summary>
		private bool ContainsInnerBLPS(String[] formula)
		{
			bool ret = false;
			foreach (var BLPS in this.ArgumentMapperList)
			{
				if (formula[0].IndexOf(BLPS, 0, System.StringComparison.OrdinalIgnoreCase) != -1)
				{
					ret = true;
					break;
				}
			}
			return ret;
		}

	}
}
