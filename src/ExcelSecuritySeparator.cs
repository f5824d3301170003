/*
 * Inserts a space before a yellow-key word that is glued to the preceding text, so "ABCequity"
 * becomes "ABC equity"; other strings come back unchanged.
 */
using System;
using System.Text;

namespace Talrotro.Excel.FormulaConverter
{
	public class ExcelSecuritySeparator : ISecuritySeparator
	{
		private readonly StringBuilder buffer;
		private readonly int yellowkeyCount;
		private readonly string[] YellowKey = new string[] { "equity", "curncy", "index", "comdty", "muni", "pfd", "m-mkt", "govt", "corp", "mtge" };
		public ExcelSecuritySeparator()
		{
			buffer = new StringBuilder();
			yellowkeyCount = this.YellowKey.Length;
		}

		public string Separate(string security)
		{
			string retValue = security;
			// Words are tried in array order and the first one found decides, even when it sits at
			// the start or already follows a space.
			for (int ix = 0; ix < yellowkeyCount; ix++)
			{
				int found = security.IndexOf(YellowKey[ix], StringComparison.InvariantCultureIgnoreCase);
				if (found > -1)
				{
					if (found <= 0)
					{
						break;  //found at begin of security
					}
					if (security[found - 1] == ' ')
					{
						break; //already ok
					}
					buffer.Length = 0;
					buffer.Append(security);
					buffer.Insert(found, ' ');
					retValue = buffer.ToString();
					break;
				}
			}
			return retValue;
		}
	}

}
