/*
 * Converts a parsed source formula into one or more target formula strings. It loads the
 * ArgumentMapper for the source function's name, asks the parser for fields, inline overrides and
 * the explicit override count, and then builds an argument list with AssembleArguments. That list
 * is rendered between StartFormula and EndFormula on the shared builder. Explicit fields give one
 * formula per field, up to a limit; otherwise a single formula carries the whole field list.
 */
using System;
using System.Collections.Generic;

using Talrotro.Excel.FormulaRendering;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter
{
    public class ExcelFormulaConverter : IFormulaConverter
    {
        /// <summary>
        /// With 14 or more arguments, every argument is switched to concatenated output, which
        /// changes how address values are written.
        /// </summary>
        internal static readonly int MAX_K_COMMA_V_SET = 13;

        private readonly ExcelFormula originalFormula = null;
        private readonly bool originalIsArray = false;
        private readonly bool arrayIsVertical = false;
        private readonly IFormulaStringBuilder formulaStringBuilder = null;
        private readonly IFieldDisassembler fieldDisassembler = null;
        private readonly IFieldAndOverrideParser fieldAndOverrideParser = null;

        public ExcelFormulaConverter(ExcelFormula originalFormula, bool originalIsArray, bool arrayIsVertical, IFormulaStringBuilder formulaStringBuilder, IFieldDisassembler fieldDisassembler, IFieldAndOverrideParser fieldAndOverrideParser)
        {
            this.originalFormula = originalFormula;
            this.originalIsArray = originalIsArray;
            this.arrayIsVertical = arrayIsVertical;
            this.formulaStringBuilder = formulaStringBuilder;
            this.fieldAndOverrideParser = fieldAndOverrideParser;
            this.fieldDisassembler = fieldDisassembler;
        }

        // All related to internals of this operation:
        public bool OriginalIsArray
        {
            get { return originalIsArray; }
        }

        public bool IsRemoveArray
        {
            get { return true; }
        }

        public string[] Convert()
        {
            return Convert(Int32.MaxValue);
        }

        /// <summary>
        /// The mapper's constructor throws for an unknown function name. A formulaCountLimit of 0
        /// with explicit fields returns an empty array.
        /// </summary>
        public string[] Convert(int formulaCountLimit)
        {
            var argMapper = new ArgumentMapper(originalFormula.Name);

            // What we get depends on the formula we are dealing with and the sophistication we're using in extracting fields from x.
            string[] fields;
            bool explicitFields;
            List<IFormulaArgument> inlineOverrides;
            int explicitOverridesCount;
            fieldAndOverrideParser.ParseFieldsAndOverrides(originalFormula.Params, argMapper, fieldDisassembler, out fields, out explicitFields, out inlineOverrides, out explicitOverridesCount);
            // An "rtd" source, matched ignoring case, may list several fields only when it is an
            // array formula.
            if (string.Compare(originalFormula.Name, "rtd", true) == 0 && fields.Length > 1 && !OriginalIsArray)
            {
                throw new InvalidOperationException("Source formula is not an array formula but specifies fields in array form.");
            }

            string[] results = null;
            if (explicitFields)
            {
                int length = Math.Min(fields.Length, formulaCountLimit);
                results = new string[length];
                for (int i = 0; i < length; ++i)
                {
                    List<IFormulaArgument> formulaArguments = AssembleArguments(argMapper, fields[i], inlineOverrides, explicitOverridesCount);
                    bool useConcat = formulaArguments.Count > MAX_K_COMMA_V_SET;
                    // StartFormula and EndFormula bracket each formula on the single shared
                    // builder, so formulas are built strictly one after another.
                    formulaStringBuilder.StartFormula(argMapper.TargetFunction);
                    foreach (ExcelFormulaArgument argument in formulaArguments)
                    {
                        argument.UseConcatenation = useConcat;
                        argument.AppendArgument(formulaStringBuilder);
                    }
                    results[i] = formulaStringBuilder.EndFormula();
                }
            }
            else
            {
                results = new string[1];
                List<IFormulaArgument> formulaArguments = AssembleArguments(argMapper, fieldDisassembler.FieldList, inlineOverrides, explicitOverridesCount);
                bool useConcat = formulaArguments.Count > MAX_K_COMMA_V_SET;
                formulaStringBuilder.StartFormula(argMapper.TargetFunction);
                foreach (ExcelFormulaArgument argument in formulaArguments)
                {
                    argument.UseConcatenation = useConcat;
                    argument.AppendArgument(formulaStringBuilder);
                }
                results[0] = formulaStringBuilder.EndFormula();
            }

            return results;
        }

        public string OriginalFormula
        {
            get
            {
                return originalFormula.ToString();
            }
        }

        /// <summary>
        /// Array formulas report the direction given to the constructor. Other formulas ask the
        /// disassembler, which throws for a range spanning several rows and columns.
        /// </summary>
        public bool IsVertical
        {
            get
            {
                if (OriginalIsArray)
                {
                    return arrayIsVertical;
                }
                return fieldDisassembler.IsVerticalLayout();
            }
        }

        /// <summary>
        /// Walks each source parameter by position and applies the ParamRef at the same index,
        /// testing in this order: fields, overrides, progid change, ticker type, then an ordinary
        /// argument unless the index is ignored. The default pair and then the deferred argument
        /// are appended after all parameters. A vertical BDH target then gets a Dir argument when
        /// none with a value is present.
        /// </summary>
        private List<IFormulaArgument> AssembleArguments(ArgumentMapper argMapper, string currentField, List<IFormulaArgument> inlineOverrides, int explicitOverridesCount)
        {
            string[] formulaParams = originalFormula.Params;
            List<IFormulaArgument> results = new List<IFormulaArgument>();
            ExcelFormulaArgument deferredArg = null;
            for (int fromIdx = 0; fromIdx < formulaParams.Length; ++fromIdx)
            {
                string progId;
                // Throws ArgumentException when the source has more parameters than the report has
                // ParamRef entries.
                string currKey = argMapper.GetKey(fromIdx);
                var repeatCount = argMapper.AttributeKeyRepeatCount(fromIdx);
                // repeat="2" emits the same argument twice, and "0" drops the parameter.
                for (int repeat = 0; repeat < repeatCount; ++repeat)
                {
                    if (argMapper.Fields(fromIdx))
                    {
                        results.Add(new ExcelFormulaArgument(currKey, currentField));
                        // The inline overrides follow the field argument directly.
                        results.AddRange(inlineOverrides);
                    }
                    else if (argMapper.Overrides(fromIdx) && explicitOverridesCount > 0)
                    {
                        // The overrides section gives two arguments with the same key: the field
                        // list resized to the override count, followed by the parameter itself.
                        results.Add(new ExcelFormulaArgument(currKey, fieldDisassembler.ResizeFieldList(explicitOverridesCount)));
                        results.Add(new ExcelFormulaArgument(currKey, formulaParams[fromIdx]));
                    }
                    else if ((progId = argMapper.ProgIdChange(fromIdx, formulaParams[fromIdx])) != null)
                    {
                        results.Add(new ExcelFormulaArgument(currKey, progId));
                    }
                    else if (argMapper.TickerType(fromIdx))
                    {
                        // An empty ticker-type parameter adds nothing and leaves the ticker in
                        // place.
                        if (formulaParams[fromIdx].Length > 0)
                        {
                            // Replaces the first result, which is taken to be the ticker built
                            // from parameter 0, with the combined ticker; results must not be
                            // empty at this point.
                            results.RemoveAt(0); // Remove ticker
                            bool left = ExcelFormulaArgument.IsValueExcelAddress(formulaParams[0]);
                            bool right = ExcelFormulaArgument.IsValueExcelAddress(formulaParams[fromIdx]);
                            if (left || right)
                            {
                                IFormulaArgument combinedTicker = null;
                                if (left && right)
                                {
                                    // Both parts are addresses, so they are joined with a quoted
                                    // space between them.
                                    combinedTicker = new ExcelFormulaArgument(currKey, ExcelArgumentAssembler.AssembleExcelAmpersandConcatenate(formulaParams[0], ExcelArgumentAssembler.AssembleExcelAmpersandConcatenate("\" \"", formulaParams[fromIdx])));
                                }
                                else if (left)
                                {
                                    // Only the ticker is an address, so the space goes inside the
                                    // type literal after its opening quote, turning "Equity" into
                                    // " Equity".
                                    combinedTicker = new ExcelFormulaArgument(currKey, ExcelArgumentAssembler.AssembleExcelAmpersandConcatenate(formulaParams[0], formulaParams[fromIdx].Insert(1, " ")));
                                }
                                else
                                {
                                    // Only the type is an address, so the space goes before the
                                    // ticker's closing quote, turning "XYZ" into "XYZ ".
                                    combinedTicker = new ExcelFormulaArgument(currKey, ExcelArgumentAssembler.AssembleExcelAmpersandConcatenate(formulaParams[0].Insert(formulaParams[0].Length - 1, " "), formulaParams[fromIdx]));
                                }
                                results.Insert(0, combinedTicker);
                            }
                            else
                            {
                                // Neither part is an address: "XYZ" and "Equity" become
                                // makeLiteral("XYZ Equity").
                                string combinedTicker = ExcelFormulaArgument.RemoveQuotesFromValue(formulaParams[0]) + " " +
                                ExcelFormulaArgument.RemoveQuotesFromValue(formulaParams[fromIdx]);
                                results.Insert(0, new ExcelFormulaArgument(currKey, formulaStringBuilder.MakeLiteral(combinedTicker)));
                            }
                        }
                    }
                    else if (!argMapper.Ignore(fromIdx))
                    {
                        string value = formulaParams[fromIdx];
                        if (value.Length == 0)
                        {
                            // An empty parameter falls back to the force attribute, which may
                            // itself be empty; a required argument still writes an empty literal
                            // through ForceArgument.
                            value = argMapper.AttributeForceValue(fromIdx);
                        }
                        ExcelFormulaArgument arg = new ExcelFormulaArgument(currKey, value);
                        arg.ForceArgument = argMapper.Required(fromIdx);
                        if (argMapper.AttributeKeyDefer(fromIdx))
                        {
                            // Only the last deferred argument is kept, and it is appended after
                            // the default pair.
                            deferredArg = arg;
                        }
                        else
                        {
                            results.Add(arg);
                        }
                    }
                }
            }

            if (argMapper.DefaultValuePresent())
            {
                string defaultKey = argMapper.DefaultKey;
                string defaultValue = argMapper.DefaultValue;

                // The default pair is mapped like any parameter, and its value is always written
                // as a literal.
                argMapper.MapKeyAndValue(ref defaultKey, ref defaultValue);

                results.Add(new ExcelFormulaArgument(defaultKey, formulaStringBuilder.MakeLiteral(defaultValue)));
            }

            if (deferredArg != null)
            {
                results.Add(deferredArg);
            }

            // The target name is matched ignoring case, but the key must be exactly "Dir" after
            // mapping. Only the first Dir argument is checked, and H is added when that argument
            // is missing or empty.
            if (fieldDisassembler.IsVerticalLayout() && String.Compare(argMapper.TargetFunction, "bdh", true) == 0)
            {
                bool foundDir = false;
                foreach (ExcelFormulaArgument formulaArg in results)
                {
                    if (formulaArg.Key == "Dir")
                    {
                        if (!string.IsNullOrEmpty(formulaArg.Value))
                        {
                            foundDir = true;
                        }
                        break;
                    }
                }
                if (!foundDir)
                {
                    results.Add(new ExcelFormulaArgument("Dir", formulaStringBuilder.MakeLiteral("H")));
                }
            }
            return results;
        }
    }
}
