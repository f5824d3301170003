/*
 * Splits a field-list argument into individual fields and finds inline "key=value" overrides
 * inside it. A field list that parses as a cell range is broken into the address of each cell
 * along its single row or column, and those cells' contents are checked through the evaluate
 * callback. Any other text is split as comma-separated values and re-quoted through the literal
 * callback. Setting FieldList resets the cached layout direction, which is then worked out lazily
 * by ReadDirection. The same parsed state also drives ResizeFieldList, which shortens the list to
 * a given count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter
{
    public class ExcelFieldDisassembler : IFieldDisassembler
    {
        /// <summary>
        ///      The callback to evaluate a cell reference (A2) into cell content.
        /// </summary>
        public delegate string EvaluateCellReferenceDelegate(string address);

        /// <summary>
        ///      The callback to make any string into a literal value.
        /// </summary>
        public delegate string MakeLiteralDelegate(string value);

        /// <summary>
        /// fieldListAsAddress is null when the field list is not a cell reference. fieldListTopLeft
        /// is a one-cell cursor that DisassembleRefs advances and then resets.
        /// </summary>
        private string fieldList = null;
        private ExcelAddress fieldListAsAddress = null;
        private ExcelAddress fieldListTopLeft = null;

        /// <summary>
        /// Stays NotSet for a range that spans several rows and columns.
        /// </summary>
        private Direction direction = Direction.NotSet;

        private readonly EvaluateCellReferenceDelegate evaluateCellReference = null;
        private readonly MakeLiteralDelegate makeLiteral = null;

        // Regexes
        //    Options
        private static readonly Regex REGEX_Options = new Regex("(?<key>.+)=(?<value>.*)", RegexOptions.Compiled);
        /// <summary>
        /// Matches the first run enclosed in matching double or single quotes, allowing a
        /// backslash-escaped copy of that quote inside; the lazy repetition stops at the first
        /// unescaped closing quote. In A1&amp;"x,y" it matches "x,y".
        /// </summary>
        private static readonly Regex REGEX_Quoted = new Regex("([\"'])(?:\\\\\\1|.)*?\\1", RegexOptions.Compiled);

        /// <summary>
        /// evaluateCellReference may be null, which turns off inline-override detection for
        /// references; makeLiteral is called without a null check.
        /// </summary>
        public ExcelFieldDisassembler(
            EvaluateCellReferenceDelegate evaluateCellReference,
            MakeLiteralDelegate makeLiteral)
        {
            this.evaluateCellReference = evaluateCellReference;
            this.makeLiteral = makeLiteral;
        }

        /// <summary>
        /// Works out the direction if needed, then throws for a range that is neither a single row
        /// nor a single column, such as A1:C3.
        /// </summary>
        public bool IsHorizontalLayout()
        {
            ReadDirection();
            if (direction == Direction.NotSet)
            {
                throw new InvalidOperationException("Field direction has not been determined.");
            }
            return direction == Direction.Horizontal;
        }

        public bool IsVerticalLayout()
        {
            ReadDirection();
            if (direction == Direction.NotSet)
            {
                throw new InvalidOperationException("Field direction has not been determined.");
            }
            return direction == Direction.Vertical;
        }

        public string FieldList
        {
            get
            {
                return fieldList;
            }
            // Each assignment clears the direction and tries to parse the text as an address. A
            // parse failure, reported as ArgumentException or FormatException, marks the list as
            // plain text.
            set
            {
                fieldList = value;
                direction = Direction.NotSet;
                try
                {
                    fieldListAsAddress = new ExcelAddress(fieldList, false);
                    // The top-left cell is the starting cursor for DisassembleRefs.
                    fieldListTopLeft = fieldListAsAddress.Resize(1, 1);
                }
                catch (ArgumentException)              // The address seems to be just a string without any reference
                {
                    fieldListAsAddress = null;
                    fieldListTopLeft = null;
                }
                catch (FormatException)              // The address seems to be just a string without any reference
                {
                    fieldListAsAddress = null;
                    fieldListTopLeft = null;
                }
            }
        }

        public string ResizeFieldList(int count)
        {
            if (fieldListAsAddress != null)
            {
                return ResizeRefs(count);
            }
            return ResizeOther(count);
        }

        public void FieldsWithInlineOverrides(out string[] fields, out List<IFormulaArgument> inlineOverrides)
        {
            // When the list is not a reference, each text piece that is itself an address (for
            // example from "A1,B1") sends the whole list through the reference path so that cell
            // contents are checked. An empty piece list also takes that path.
            string[] disassembled = Disassemble();
            if (fieldListAsAddress != null)
            {
                // References always come disassembled and without any inline overrides
                AssembleInlineOverridesReference(disassembled, out fields, out inlineOverrides);
                return;
            }

            // Check for resolved reference that might need to be converted to a literal
            bool allReferences = true;
            foreach (string value in disassembled)
            {
                if (!ExcelFormulaArgument.IsValueExcelAddress(value))
                {
                    allReferences = false;
                    break;
                }
            }
            if (allReferences)
            {
                AssembleInlineOverridesReference(disassembled, out fields, out inlineOverrides);
            }
            else
            {
                AssembleInlineOverridesLiteral(disassembled, out fields, out inlineOverrides);
            }
        }

        private string[] Disassemble()
        {
            if (fieldListAsAddress != null)
            {
                return DisassembleRefs();
            }
            return DisassembleOther();
        }

        /// <summary>
        /// Size is the cell count along the single row or column, so B2:D2 gives 3 entries: B2, C2
        /// and D2, with the original absolute markers kept. A two-dimensional range gives size 0
        /// and an empty array.
        /// </summary>
        private string[] DisassembleRefs()
        {
            int size = 0;
            if (fieldListAsAddress.RowNum == fieldListAsAddress.Row2Num)
            {
                size = fieldListAsAddress.Column2Num - fieldListAsAddress.ColumnNum + 1;
            }
            else if (fieldListAsAddress.ColumnNum == fieldListAsAddress.Column2Num)
            {
                size = fieldListAsAddress.Row2Num - fieldListAsAddress.RowNum + 1;
            }

            string[] disassembled = new string[size];
            for (int i = 0; i < size; i++)
            {
                disassembled[i] = fieldListTopLeft.ToString(fieldListTopLeft.FixRow, fieldListTopLeft.FixCol);
                // Moves the cursor one cell along the layout direction; the direction is read on
                // every step.
                fieldListTopLeft = fieldListTopLeft.OffsetBy((IsHorizontalLayout() ? 1 : 0), (IsVerticalLayout() ? 1 : 0));
            }
            // Resets the cursor so later calls start again from the first cell.
            fieldListTopLeft = fieldListAsAddress.Resize(1, 1);
            return disassembled;
        }

        /// <summary>
        /// Always sets a horizontal direction. Braces are removed and every double quote is dropped
        /// before CSV splitting, so quoting has to be restored afterwards.
        /// </summary>
        private string[] DisassembleOther()
        {
            direction = Direction.Horizontal;

            var reader = new CSVReader(true);
            string linestr = ExcelFormulaArgument.RemoveBracesFromValue(fieldList);        // Remove braces from arrays
            linestr = linestr.Replace("\"", "");        // Remove all quotes because they interfere with CSVReader logic
            var current = reader.GetCSVLine(linestr);

            // Preserve quoting
            bool literal = ExcelFormulaArgument.IsLiteral(fieldList);
            string quoted = string.Empty;
            if (!literal)
            {
                var match = REGEX_Quoted.Match(fieldList);
                if (match.Success)
                {
                    quoted = match.Value;
                }
            }

            var rebuilt = new List<string>();
            foreach (var field in current)
            {
                if (literal || quoted.Contains(field))
                {
                    rebuilt.Add(makeLiteral(field));
                }
                else
                {
                    rebuilt.Add(ExcelFormulaArgument.RemoveConcatenationFromValue(field));
                }
            }
            return rebuilt.ToArray();
        }

        /// <summary>
        /// Returns a copy of the fields. Cell contents are checked only when there are at least two
        /// fields and an evaluator exists. If cell B1 holds PX_LAST=5, its field becomes
        /// makeLiteral("PX_LAST") and the argument ("", "B1") is added, so the override cell itself
        /// is passed on as a bare value.
        /// </summary>
        private void AssembleInlineOverridesReference(string[] disassembled, out string[] fields, out List<IFormulaArgument> inlineOverrides)
        {
            fields = new string[disassembled.Length];
            disassembled.CopyTo(fields, 0);
            inlineOverrides = new List<IFormulaArgument>();
            if (fields.Length > 1 && evaluateCellReference != null)
            {
                // Check for inline overrides
                foreach (var field in fields)
                {
                    // The key group is greedy, so for a=b=c the key is "a=b" and the value is "c".
                    Match match = REGEX_Options.Match(evaluateCellReference(field));
                    if (match.Success)
                    {
                        string option = match.Groups["key"].Value.Trim();
                        int index = Array.IndexOf(fields, field);

                        // Replace the field in place
                        fields[index] = makeLiteral(option);
                        inlineOverrides.Add(new ExcelFormulaArgument(string.Empty, field));
                    }
                }
            }
        }

        /// <summary>
        /// Each "key=value" piece adds an override of the key and makeLiteral(value) and leaves
        /// only the key in its place. Other pieces are copied as they are, so the output has the
        /// same length and order as the input. The ends of both parts are stripped separately, so
        /// the piece "PERIOD=W" in quotes yields key PERIOD and value W.
        /// </summary>
        private void AssembleInlineOverridesLiteral(string[] disassembled, out string[] fields, out List<IFormulaArgument> inlineOverrides)
        {
            fields = new string[disassembled.Length];
            inlineOverrides = new List<IFormulaArgument>();
            Match match = null;
            int arrayIndex = 0;
            foreach (var field in disassembled)
            {
                match = REGEX_Options.Match(field);
                if (match.Success)
                {
                    string key = ExcelFormulaArgument.RemoveQuotesFromValue(match.Groups["key"].Value.Trim());
                    string value = ExcelFormulaArgument.RemoveQuotesFromValue(match.Groups["value"].Value.Trim());
                    inlineOverrides.Add(new ExcelFormulaArgument(key, makeLiteral(value)));

                    if (ExcelFormulaArgument.IsLiteral(fieldList))
                    {
                        // The key is re-quoted only when the whole field list was a literal.
                        fields[arrayIndex++] = makeLiteral(key);
                    }
                    else
                    {
                        fields[arrayIndex++] = key;
                    }
                }
                else
                {
                    fields[arrayIndex++] = field;
                }
            }
        }

        private string ResizeRefs(int count)
        {
            // Create a new address so we don't modify the field list range
            ExcelAddress resizedFieldList = new ExcelAddress(fieldList, false);
            // A two-dimensional range makes IsHorizontalLayout throw here.
            if (IsHorizontalLayout())
            {
                resizedFieldList = resizedFieldList.Resize(1, count);
            }
            else if (IsVerticalLayout())
            {
                resizedFieldList = resizedFieldList.Resize(count, 1);
            }
            return resizedFieldList.ToString(resizedFieldList.FixRow, resizedFieldList.FixCol);
        }

        // Just truncate the field list but preserve quoting
        private String ResizeOther(int count)
        {
            // Keeps the first count fields, reading fields[0] to fields[count - 1]. Runs of
            // consecutive literal fields are merged into a single literal joined with ", ", so
            // quoted A, B, C with count 2 becomes makeLiteral("A, B"). Non-literal fields are
            // appended as they are.
            var fields = DisassembleOther();
            var newField = new StringBuilder();
            var currentLiteral = new StringBuilder();
            for (int i = 0; i < count; ++i)
            {
                if (ExcelFormulaArgument.IsLiteral(fields[i]))      // ABCXYZ concatenation
                {
                    // The separator also goes in when earlier output exists, so a literal run that
                    // follows a reference starts with ", ".
                    if (currentLiteral.Length > 0 || newField.Length > 0)
                    {
                        currentLiteral.Append(", ");
                    }
                    currentLiteral.Append(ExcelFormulaArgument.RemoveQuotesFromValue(fields[i]));
                }
                else
                {
                    if (currentLiteral.Length > 0)
                    {
                        // A run that ends before a reference gets a trailing comma and is quoted.
                        // The reference then follows it directly, without a further separator.
                        currentLiteral.Append(",");
                        newField.Append(makeLiteral(currentLiteral.ToString()));
                        newField.Append(fields[i]);
                        currentLiteral.Length = 0;
                    }
                    else
                    {
                        if (newField.Length > 0)
                        {
                            newField.Append(", ");
                        }
                        newField.Append(fields[i]);
                    }
                }
            }
            if (currentLiteral.Length > 0)
            {
                newField.Append(makeLiteral(currentLiteral.ToString()));
                currentLiteral.Length = 0;
            }
            // A literal list cut down to nothing still yields an empty literal, so the argument is
            // not dropped.
            if (newField.Length == 0 && ExcelFormulaArgument.IsLiteral(fieldList))
            {
                // BDH('')
                newField.Append(makeLiteral(String.Empty));
            }
            return newField.ToString();
        }

        /// <summary>
        /// The row test comes first, so a single cell counts as horizontal. A non-reference list is
        /// always horizontal.
        /// </summary>
        private void ReadDirection()
        {
            if (direction == Direction.NotSet)
            {
                if (fieldListAsAddress != null)
                {
                    if (fieldListAsAddress.RowNum == fieldListAsAddress.Row2Num)
                    {
                        direction = Direction.Horizontal;
                    }
                    else if (fieldListAsAddress.ColumnNum == fieldListAsAddress.Column2Num)
                    {
                        direction = Direction.Vertical;
                    }
                }
                else
                {
                    direction = Direction.Horizontal;
                }
            }
        }
    }
}
