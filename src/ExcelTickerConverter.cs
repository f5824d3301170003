/*
 * Rewrites ticker names inside a formula string using rows from an embedded XML resource, loaded
 * once into a static document shared by all instances. Convert writes the formula text into the
 * document's /Root/Formula node, uses XPath to select the rows whose text appears in it, and
 * applies regex replacements built from each row. The regex evaluators record whether anything
 * changed. The result is a single rewritten formula when a replacement happened, and null when
 * none did or any exception occurred.
 */
using System;
using System.Text.RegularExpressions;
using Talrotro.Util;
using Talrotro.Excel.FormulaRendering;
using System.Xml;
using System.Reflection;

namespace Talrotro.Excel.FormulaConverter
{
    public class ExcelTickerConverter : IFormulaConverter
    {
        /// <summary>
        /// Max Count of k,v need to concate with &
        /// </summary>
        internal static readonly int MAX_K_COMMA_V_SET = 13;

        private const string CONFIG_URI = "Talrotro.Excel.FormulaConverter.Excel.IndiaTickers(XmlTools).xml";

        private readonly string originalFormula;
        private readonly bool originalIsArray;
        private readonly bool arrayIsVertical;
        private readonly IFormulaStringBuilder formulaStringBuilder;
        private readonly IFieldDisassembler fieldDisassembler;
        private readonly IFieldAndOverrideParser fieldAndOverrideParser;
        private static XmlDocument XmlDoc;

        /// <summary>
        /// This runs once for the type. Each Convert overwrites /Root/Formula in this shared
        /// document, so every XPath selection depends on that write coming just before it.
        /// </summary>
        static ExcelTickerConverter()
        {
            XmlDoc = EmbeddedResource.LoadXml(typeof(ExcelTickerConverter).Assembly, CONFIG_URI);
        }

        public ExcelTickerConverter(
            string originalFormula,
            bool originalIsArray,
            bool arrayIsVertical,
            IFormulaStringBuilder formulaStringBuilder,
            IFieldDisassembler fieldDisassembler,
            IFieldAndOverrideParser fieldAndOverrideParser
            )
        {
            this.originalFormula = originalFormula;
            this.originalIsArray = originalIsArray;
            this.arrayIsVertical = arrayIsVertical;
            this.formulaStringBuilder = formulaStringBuilder;
            this.fieldAndOverrideParser = fieldAndOverrideParser;
            this.fieldDisassembler = fieldDisassembler;
        }

        public bool OriginalIsArray
        {
            get { return originalIsArray; }
        }

        public bool IsRemoveArray
        {
            // Unlike the DDE converters, this returns false, so ExcelConversionOutput writes
            // results that are not bds/bdh through SetFormulaOrArray.
            get { return false; }
        }

        public string[] Convert()
        {
            return Convert(Int32.MaxValue);
        }

        public string[] Convert(int formulaCountLimit)
        {
            try
            {
                bool bIsMatched = false;
                string strConvertedFormula = this.OriginalFormula;
                
                string upperCaseFormula = this.OriginalFormula.ToUpper();
                string replaceFormat = "";

                // Matched text containing EQUITY is returned unchanged; otherwise bIsMatched is
                // set and replaceFormat is filled with the first group, prefixed by a space when
                // it is non-empty.
                MatchEvaluator evaluatorIS = 
                    match =>
                    {
                        string matchPart = match.Groups[0].ToString();
                        if (matchPart.ToUpper().Contains("EQUITY"))
                        {
                            return matchPart;
                        }

                        bIsMatched = true;
                        string newNum = match.Groups[1].ToString();
                        if (string.IsNullOrEmpty(newNum))
                        {
                            return string.Format(replaceFormat, newNum);
                        }

                        return string.Format(replaceFormat, " "+ newNum);                       
                    }
                ;

                // Fills replaceFormat with the txt group and the num group followed by a space.
                // Whatever the lazy .*? covered between the row prefix and the IS is part of the
                // match, so it is replaced too.
                MatchEvaluator evaluatorIn =
                    match =>
                    {
                        string matchPart = match.Groups[0].ToString();
                        if (matchPart.ToUpper().Contains("EQUITY"))
                        {
                            return matchPart;
                        }

                        bIsMatched = true;
                        string newNum = match.Groups["num"].ToString();
                        if (string.IsNullOrEmpty(newNum))
                        {
                            return string.Format(replaceFormat, match.Groups["txt"].ToString(), newNum);
                        }

                        return string.Format(replaceFormat, match.Groups["txt"].ToString(), newNum+" ");                       
                    }
                ;

                
                string strXPath;

                // Selects rows whose Old text, first five characters only, occurs in the
                // upper-cased formula; XPath contains() is case-sensitive, so only upper-case
                // prefixes can match.
                strXPath = "/Root/Row[contains( {0}, substring(Old, 1, 5) )]";
                strXPath = string.Format(strXPath, "/Root/Formula");

                ////1st round: IN or IS
                XmlDoc.SelectSingleNode("/Root/Formula").InnerText = upperCaseFormula;

                XmlNodeList rootList = XmlDoc.SelectNodes(strXPath);
                strConvertedFormula = OriginalFormula;


                foreach (XmlNode node in rootList)
                {
                    // Rows whose last child reads "true" also get the IN/IS pattern, built from at
                    // most five characters of the first two children.
                    if (node.LastChild.InnerText == "true")  //node combined with "IN'or "IS"
                    {
                        string pattern = string.Format("\\b{0}.*?((?<txt>=[A123]|=\\w?8)\\s+IS\\s+", node.FirstChild.InnerText.Substring(0, (node.FirstChild.InnerText.Length > 5) ? 5 : node.FirstChild.InnerText.Length)) + "|IS\\s+(?<num>\\d{1,2})\\s+)";
                        Regex regExIn = new Regex(pattern, RegexOptions.IgnoreCase);
                        string strNewNode = node.ChildNodes[1].InnerText.Substring(0, (node.ChildNodes[1].InnerText.Length > 5) ? 5 : node.ChildNodes[1].InnerText.Length);
                        replaceFormat = strNewNode + "{0} IS {1}";

                        strConvertedFormula = regExIn.Replace(strConvertedFormula, evaluatorIn);
                    }


                    // Example with first child "ABCD" and second child "WXYZ": "ABCD 3 IN "
                    // becomes "WXYZ 3 IS ", "ABCD IS " becomes "WXYZ IS ", and "ABCD 3 IB "
                    // becomes "WXYZ 3 IB ".
                    string pattern1 = string.Format("\\b{0}\\s+(?<mid>\\S*?)\\s*I[NS]\\s+", node.FirstChild.InnerText);
                    string pattern2 = string.Format("\\b{0}\\s+(?<mid>\\S*?)\\s*IB\\s+", node.FirstChild.InnerText);

                    Regex regEx = new Regex(pattern1, RegexOptions.IgnoreCase);
                    string strNewNode1 = node.ChildNodes[1].InnerText;
                    replaceFormat = strNewNode1 + "{0} IS ";
                    
                    strConvertedFormula = regEx.Replace(strConvertedFormula, evaluatorIS);

                    regEx = new Regex(pattern2, RegexOptions.IgnoreCase);

                    replaceFormat = strNewNode1 + "{0} IB ";
                    strConvertedFormula = regEx.Replace(strConvertedFormula, evaluatorIS);
                }

                //2nd "EQUITY"
                if (Regex.IsMatch(strConvertedFormula, @"IN\s.*EQUITY", RegexOptions.IgnoreCase))
                {
                    // This second round runs only when IN is followed somewhere by EQUITY: rows
                    // whose New text occurs in the rewritten formula turn "New mid IN " into "New
                    // mid IB ".
                    strXPath = "/Root/Row[contains({0}, New)]";
                    strXPath = string.Format(strXPath, "/Root/Formula");

                    XmlDoc.SelectSingleNode("/Root/Formula").InnerText = strConvertedFormula.ToUpper();
                    XmlNodeList rootList2 = XmlDoc.SelectNodes(strXPath);

                    foreach (XmlNode node in rootList2)
                    {
                        string pattern = string.Format("\\b{0}\\s+(?<mid>\\S*?)\\s*IN\\s+", node.ChildNodes[1].InnerText);
                        Regex regEx = new Regex(pattern, RegexOptions.IgnoreCase);
                        replaceFormat = node.ChildNodes[1].InnerText+"{0} IB ";
                        strConvertedFormula = regEx.Replace(strConvertedFormula, evaluatorIS);
                    }
                }


                // Both evaluators share bIsMatched through the closure; when no evaluator changed
                // anything, the method falls through to null.
                if (bIsMatched)
                {
                    string[] returnString = new string[1];
                    returnString[0] = strConvertedFormula;
                    return returnString;
                }
            }
            catch (Exception)
            {
            }

            // Any exception is swallowed above, so a failure returns the same null as no match.
            return null;
        }
        public string OriginalFormula
        {
            get { return this.originalFormula; }
        }
        public bool IsVertical
        {
            get
            {
                // Orientation comes from arrayIsVertical only for array originals; otherwise the
                // field layout decides.
                if (originalIsArray)
                {
                    return arrayIsVertical;
                }
                return fieldDisassembler.IsVerticalLayout();
            }
        }

    }
}
