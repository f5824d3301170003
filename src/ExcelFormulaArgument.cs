/*
 * Holds a key and value pair for the target formula and writes it into an IFormulaStringBuilder in
 * one of several shapes, depending on whether the value is an address, a literal or neither. Its
 * static helpers recognize quoted literals and cell addresses and strip enclosing characters; the
 * disassembler, the converter and the argument mapper all use them.
 */
using System;
using Talrotro.Excel.FormulaRendering;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter
{
    public class ExcelFormulaArgument : IFormulaArgument
    {
        private readonly string argKey = null;
        private readonly string argValue = null;
        private bool forceArgument = false;
        private bool useConcatenation = false;
        /// <summary>
        /// Operators used to split a value into pieces before each piece is tried as an address.
        /// </summary>
        private static char[] SEPARATOR = new char[] { '&', '+', '-', '*', '/' };

        /// <summary>
        /// True for text in double quotes, or text in braces with double quotes just inside them.
        /// The strings "" and {""} qualify, while a single " does not.
        /// </summary>
        public static bool IsLiteral(string value)
        {
            return (value.Length > 1 && value[0] == '\"' && value[value.Length - 1] == '\"') ||
                   (value.Length > 3 && value[0] == '{' && value[value.Length - 1] == '}' && value[1] == '\"' && value[value.Length - 2] == '\"');
        }

        public static string RemoveQuotesFromValue(string value)
        {
            return RemoveEnclosingChars('\"', '\"', value);
        }

        public static string RemoveBracesFromValue(string value)
        {
            return RemoveEnclosingChars('{', '}', value);
        }

        public static string RemoveConcatenationFromValue(string value)
        {
            return RemoveEnclosingChars('&', '&', value);
        }

        /// <summary>
        /// Strips each end on its own, so "abc with one leading quote becomes abc, and a lone quote
        /// character becomes an empty string.
        /// </summary>
        private static string RemoveEnclosingChars(char left, char right, string value)
        {
            int len = value.Length;
            if (len > 0)
            {
                int count = 0;
                int offset = 0;
                if (value[0] == left)
                {
                    ++count;
                    ++offset;
                }
                if (len > 1 && value[len - 1] == right)
                {
                    ++count;
                }
                if (count > 0)
                {
                    value = value.Substring(offset, len - count);
                }
            }
            return value;
        }

        public ExcelFormulaArgument(string argKey, string argValue)
        {
            this.argKey = argKey;
            this.argValue = argValue;
        }

        public bool ForceArgument
        {
            get { return forceArgument; }
            set { forceArgument = value; }
        }

        public bool UseConcatenation
        {
            get { return useConcatenation; }
            set { useConcatenation = value; }
        }

        public string Key
        {
            get { return argKey; }
        }

        public string Value
        {
            get { return argValue; }
        }

        /// <summary>
        /// Compares only the key and the value; the ForceArgument and UseConcatenation flags are
        /// ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            ExcelFormulaArgument formula = obj as ExcelFormulaArgument;
            if (null == formula)
            {
                return false;
            }
            return argKey == formula.argKey && argValue == formula.argValue;
        }

        public override int GetHashCode()
        {
            // Equal pairs give equal joined strings, which keeps this consistent with Equals.
            // Pairs such as ("ab","c") and ("a","bc") share a hash but are not equal.
            return (argKey + argValue).GetHashCode();
        }

        /// <summary>
        /// With a key and an address value, this writes either one concatenated parameter or a
        /// literal key followed by the raw address. A literal value is written as one literal built
        /// by ExcelArgumentAssembler.Assemble. Any other value is written as a literal key followed
        /// by the value. With an empty key only the value is written, which is how the
        /// disassembler's address-only overrides come out. An empty value is written as an empty
        /// literal only when ForceArgument is set.
        /// </summary>
        public void AppendArgument(IFormulaStringBuilder formulaStringBuilder)
        {
            if (argKey != String.Empty && argValue != String.Empty)
            {
                if (IsValueExcelAddress(argValue))
                {
                    if (useConcatenation)
                    {
                        formulaStringBuilder.AddParam(ExcelArgumentAssembler.AssembleConcatenate(argKey, argValue));
                    }
                    else
                    {
                        formulaStringBuilder.AddParam(formulaStringBuilder.MakeLiteral(argKey));
                        formulaStringBuilder.AddParam(argValue);
                    }
                }
                else if (IsLiteral(argValue))
                {
                    formulaStringBuilder.AddParam(formulaStringBuilder.MakeLiteral(ExcelArgumentAssembler.Assemble(argKey, argValue)));
                }
                else
                {
                    formulaStringBuilder.AddParam(formulaStringBuilder.MakeLiteral(argKey));
                    formulaStringBuilder.AddParam(argValue);
                }
            }
            else if (argValue != String.Empty)
            {
                formulaStringBuilder.AddParam(argValue);
            }
            else if (forceArgument)
            {
                formulaStringBuilder.AddParam(formulaStringBuilder.MakeLiteral(argValue));
            }
        }

        /// <summary>
        /// True when any operator-separated piece parses as an address, so A1&amp;" x" counts
        /// because of its A1 piece.
        /// </summary>
        public static bool IsValueExcelAddress(string argValue)
        {
            bool value = false;
            foreach (string s in argValue.Split(SEPARATOR))
            {
                try
                {
                    ExcelAddress excelAddress = new ExcelAddress(s, false);
                    // Formatting sits inside the try block, so a piece that fails to format also
                    // counts as not an address.
                    String v = excelAddress.ToString(excelAddress.FixRow, excelAddress.FixCol);
                    value = true;
                }
                catch (ArgumentException)  // The address seems to be just a string without any reference
                {
                }
                catch (FormatException) // The address seems to be just a string without any reference
                {
                }
            }

            return value;
        }
    }
}
