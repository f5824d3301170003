/*
 * Turns a parsed DDE formula into one or more Excel function formulas. ArgumentMapper, created
 * from the DDE name, decides which unnamed parameters become keyed arguments, which take the field
 * and which are dropped. The injected parser reports whether the fields are split into several
 * formulas and which override arguments to append. Each formula's arguments are rendered through
 * the shared formula string builder between StartFormula and EndFormula. Formulas of topic "H" get
 * start, end, point and named-parameter arguments instead of overrides.
 */
using System;
using System.Collections.Generic;

using Talrotro.Util;
using Talrotro.Excel.FormulaRendering;

namespace Talrotro.Excel.FormulaConverter
{
	public class ExcelDDEFormulaConverter : IFormulaConverter
	{
		private readonly ExcelDDEFormula originalFormula;
		private readonly bool originalIsArray;
		private readonly bool directionIsVertical;
		private readonly IFormulaStringBuilder formulaStringBuilder;
		private readonly IFieldDisassembler fieldDisassembler;
		private readonly IFieldAndOverrideParser fieldAndOverrideParser;
		private readonly ISecuritySeparator securitySeparator;
		public ExcelDDEFormulaConverter(
			ExcelDDEFormula originalFormula,
			bool originalIsArray,
			IFormulaStringBuilder formulaStringBuilder,
			IFieldDisassembler fieldDisassembler,
			IFieldAndOverrideParser fieldAndOverrideParser,
			ISecuritySeparator securitySeparator)
		{
			this.originalFormula = originalFormula;
			this.originalIsArray = originalIsArray;
			this.formulaStringBuilder = formulaStringBuilder;
			this.fieldDisassembler = fieldDisassembler;
			this.fieldAndOverrideParser = fieldAndOverrideParser;
			this.securitySeparator = securitySeparator;
			// Only an orientation of "V" (any case) makes the output vertical; any other value is
			// horizontal.
			directionIsVertical = (originalFormula.Orientation.ToUpper() == "V");
		}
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
		public string[] Convert(int formulaCountLimit)
		{
			ArgumentMapper argMapper = new ArgumentMapper(originalFormula.Name);
			string[] namedParametersAssembler;
			bool multipleFormulas;
			List<IFormulaArgument> overridesAssembler;
			int startOffset;
			fieldAndOverrideParser.ParseFieldsAndOverrides(
				originalFormula.UnnamedParams,
				argMapper,
				fieldDisassembler,
				out namedParametersAssembler,
				out multipleFormulas,
				out overridesAssembler,
				out startOffset);
			string[] createdFormulaList = null;
			// With multiple formulas there is one per named-parameter entry, capped by
			// formulaCountLimit: 5 entries and a limit of 3 give 3 formulas.
			if (multipleFormulas)
			{
				int actualfieldCount = Math.Min(namedParametersAssembler.Length, formulaCountLimit);
				createdFormulaList = new string[actualfieldCount];
				for (int fieldIndex = 0; fieldIndex < actualfieldCount; fieldIndex++)
				{
					List<IFormulaArgument> arguments = AssembleArguments(argMapper, namedParametersAssembler[fieldIndex], overridesAssembler);
					// Once the argument count exceeds ExcelFormulaConverter.MAX_K_COMMA_V_SET,
					// every argument of this formula switches to concatenation, not just those
					// past the limit. The foreach casts each argument to ExcelFormulaArgument, so
					// an override of another type throws InvalidCastException.
					bool useConcatenations = arguments.Count > ExcelFormulaConverter.MAX_K_COMMA_V_SET;
					// The builder is shared across iterations, so StartFormula and EndFormula must
					// bracket each formula.
					formulaStringBuilder.StartFormula(argMapper.TargetFunction);
					foreach (ExcelFormulaArgument arg in arguments)
					{
						arg.UseConcatenation = useConcatenations;
						arg.AppendArgument(formulaStringBuilder);
					}
					createdFormulaList[fieldIndex] = formulaStringBuilder.EndFormula();
				}
			}
			else
			{
				createdFormulaList = new string[1];        //field count is one
				List<IFormulaArgument> arguments = AssembleArguments(argMapper, fieldDisassembler.FieldList, overridesAssembler);
				bool useConcatenations = arguments.Count > ExcelFormulaConverter.MAX_K_COMMA_V_SET;
				formulaStringBuilder.StartFormula(argMapper.TargetFunction);
				foreach (ExcelFormulaArgument arg in arguments)
				{
					arg.UseConcatenation = useConcatenations;
					arg.AppendArgument(formulaStringBuilder);
				}
				createdFormulaList[0] = formulaStringBuilder.EndFormula();
			}
			return createdFormulaList;
		}
		public string OriginalFormula
		{
			get { return originalFormula.ToString(); }
		}
		public bool IsVertical
		{
			get { return directionIsVertical; }
		}
		/// <summary>
		/// Builds the ordered argument list for one field: positional parameters first, then either
		/// the H-topic date and named arguments or the override arguments.
		/// </summary>
		private List<IFormulaArgument> AssembleArguments(ArgumentMapper argMapper,
			string currentField,
			List<IFormulaArgument> overridesAssembler)
		{
			string[] parameters = originalFormula.UnnamedParams;
			if (parameters.Length > 0)
			{
				// On every call, the first unnamed parameter is run through the security separator
				// before mapping.
				parameters[0] = securitySeparator.Separate(parameters[0]);
			}
			List<IFormulaArgument> arguments = new List<IFormulaArgument>();
			for (int i = 0; i < parameters.Length; ++i)
			{
				// Positions flagged by Fields receive the current field instead of their own text;
				// positions flagged by Ignore are left out.
				if (argMapper.Fields(i))
				{
					arguments.Add(CreateArgument(argMapper.GetKey(i), currentField));
				}
				else if (!argMapper.Ignore(i))
				{
					arguments.Add(CreateArgument(argMapper.GetKey(i), parameters[i]));
				}
			}
			//==================== H  UNIQUE LOGIC starts here  ==============================================
			if (originalFormula.Topic == "H")  // H-formulas are handled specially. (Special case - not like the others.)
			{
				Dictionary<string, string> namedParameters = originalFormula.NamedParams;
				string startDate, endDate;
				if (!namedParameters.TryGetValue("Start", out startDate)) namedParameters.TryGetValue("ST", out startDate);
				namedParameters.TryGetValue("End", out endDate);
				string pointsString;
				if (!namedParameters.TryGetValue("Points", out pointsString)) namedParameters.TryGetValue("PT", out pointsString);
				string period;
				if (!namedParameters.TryGetValue("Period", out period)) namedParameters.TryGetValue("PD", out period);

				int numPoints;
				// Example: Points "5D" with Period "D" makes ConvertDDEDates double the count to
				// "10AD" and set numPoints to 5; if no start was given, start becomes "ED-10AD".
				new ExcelDDEFormulaDates().ConvertDDEDates(ref startDate, ref endDate, pointsString, period, out numPoints);
				// Start and end are added with empty keys and ForceArgument set, with null
				// replaced by empty text.
				ExcelFormulaArgument arg = CreateArgument(String.Empty, startDate == null ? String.Empty : startDate);
				arg.ForceArgument = true;
				arguments.Add(arg);
				arg = CreateArgument(String.Empty, endDate == null ? String.Empty : endDate);
				arg.ForceArgument = true;
				arguments.Add(arg);
				if (numPoints > 0)
					arguments.Add(CreateArgument("Points", numPoints.ToString()));
				foreach (string rawkey in namedParameters.Keys)
				{
					string key = rawkey;
					string value = namedParameters[key];
					// Start, end and point keys were consumed above and are skipped; Period and PD
					// are not in this list, so they pass through MapKeyAndValue like any other
					// named parameter.
					if (key.ToUpper() != "START" &&
						key.ToUpper() != "ST" &&
						key.ToUpper() != "END" &&
						key.ToUpper() != "POINTS" &&
						key.ToUpper() != "PT")
					{
						argMapper.MapKeyAndValue(ref key, ref value);
						arguments.Add(CreateArgument(key, value));
					}
				}
				//always set Dts=s in dde formula, so the output is the same format as the blp formula
				arguments.Add(CreateArgument("Dts", "S"));
			}
			else //not a H-type formula
			{
				// Override arguments are appended only for topics other than "H".
				arguments.AddRange(overridesAssembler);
			}
			return arguments;
		}
		/// <summary>
		/// Every value goes through the builder's MakeLiteral before it is wrapped.
		/// </summary>
		private ExcelFormulaArgument CreateArgument(string key, string value)
		{
			return new ExcelFormulaArgument(key, formulaStringBuilder.MakeLiteral(value));
		}
	}
}
