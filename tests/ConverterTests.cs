/*
 * Tests each conversion piece on its own with xUnit: argument mapping and key metadata, splitting
 * field lists and counting overrides, DDE date filling, yellow-key spacing, path removal, retrying
 * rejected COM calls, and writing array results back to cells. Most tests build the piece directly
 * from small inputs and assert its exact output or the exception it throws. Tests about whole
 * formulas go through JobTests.Convert, so they share its sheet setup and its null-on-failure
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Talrotro.Excel.FormulaConverter.Example;
using Talrotro.Excel.FormulaRendering;
using Talrotro.OfficeTools.Function.Metadata;
using Talrotro.Util.Excel;
using Xunit;

namespace Talrotro.Excel.FormulaConverter.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the conversions rest on.
    /// </summary>
    public class ConverterTests
    {
        /// <summary>
        /// Shared by the tests below, which pass either it or its MakeLiteral method into the
        /// converters and disassemblers they build.
        /// </summary>
        private static readonly FormulaStringBuilder Builder = new FormulaStringBuilder();

        [Fact]
        public void ArgumentMapper_RejectsUnknownReportsPositionsKeysAndProgIds()
        {
            // SUM is not one of the mapped add-in functions, so the mapper refuses it as soon as
            // it is constructed, not at first use.
            Assert.Throws<ArgumentException>(() => new ArgumentMapper("SUM"));

            // The lower-case name is accepted and still targets BDP, so the name lookup does not
            // depend on case.
            ArgumentMapper blp = new ArgumentMapper("blp");
            Assert.Equal("BDP", blp.TargetFunction);
            // Asking for the key of a position that has no key throws instead of returning null.
            Assert.Throws<ArgumentException>(() => blp.GetKey(3));
            string key = "Foo";
            string value = "1";
            // A key unknown to the metadata throws InvalidStandardKeyException. The ref arguments
            // let the mapper rewrite key and value in place.
            Assert.Throws<FunctionMetadata.InvalidStandardKeyException>(() => blp.MapKeyAndValue(ref key, ref value));

            ArgumentMapper rtd = new ArgumentMapper("RTD");
            // For RTD, a known prog id at argument 0 (quoted, in any case) maps to an empty
            // string. An argument at any other position returns null. A different prog id at
            // position 0 throws.
            Assert.Equal("", rtd.ProgIdChange(0, "\"talrotro.rtd\""));
            Assert.Null(rtd.ProgIdChange(2, "\"IBM US Equity\""));
            Assert.Throws<ArgumentException>(() => rtd.ProgIdChange(0, "\"Other.RTD\""));
        }

        [Fact]
        public void ArgumentMapper_MapsKeyAndValueThroughFunctionMetadata()
        {
            // The short key "pd" with value "m" comes back as the display key "Per" and the
            // upper-cased value "M".
            string key = "pd";
            string value = "m";
            new ArgumentMapper("BLP|H").MapKeyAndValue(ref key, ref value);
            Assert.Equal(new string[] { "Per", "M" }, new string[] { key, value });

            key = "direction";
            value = "Sideways";
            // For BDH, "direction" becomes "Dir", while the value "Sideways" passes through
            // without being rejected or changed.
            new FunctionMetadata("BDH").MapStandardKeyValueToDisplay(ref key, ref value);
            Assert.Equal(new string[] { "Dir", "Sideways" }, new string[] { key, value });
            // key and value still hold "Dir" and "Sideways" from the call above. BDP has no such
            // key, so the same rewrite throws.
            Assert.Throws<FunctionMetadata.InvalidStandardKeyException>(() => new FunctionMetadata("BDP").MapStandardKeyValueToDisplay(ref key, ref value));
        }

        /// <summary>
        /// Runs FieldAndOverrideParser for BLP with a disassembler that has no cell reader, so
        /// these cases rest on addresses and literals alone. The expandFields output is not
        /// checked.
        /// </summary>
        private static void Parse(string[] formulaParams, out string[] fields, out List<IFormulaArgument> inlineOverrides, out int explicitOverridesCount)
        {
            bool expandFields;
            new FieldAndOverrideParser().ParseFieldsAndOverrides(formulaParams, new ArgumentMapper("BLP"),
                new ExcelFieldDisassembler(null, Builder.MakeLiteral), out fields, out expandFields, out inlineOverrides, out explicitOverridesCount);
        }

        [Fact]
        public void FieldAndOverrideParser_CountsOverridesAgainstFields()
        {
            string[] fields;
            List<IFormulaArgument> inlineOverrides;
            int explicitOverridesCount;
            // Three field cells, B1:D1, against a two-cell override range pass, and the override
            // count is that range's cell count, 2.
            Parse(new string[] { "A1", "B1:D1", "B2:B3" }, out fields, out inlineOverrides, out explicitOverridesCount);
            Assert.Equal(new string[] { "B1", "C1", "D1" }, fields);
            Assert.Equal(2, explicitOverridesCount);

            // The quoted list "1,2" counts as two overrides against two fields.
            Parse(new string[] { "A1", "\"PX_LAST,PX_OPEN\"", "\"1,2\"" }, out fields, out inlineOverrides, out explicitOverridesCount);
            Assert.Equal(2, explicitOverridesCount);

            // A ticker with no field argument is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Parse(new string[] { "A1" }, out fields, out inlineOverrides, out explicitOverridesCount));
            // Two override cells against a single field throw InvalidOperationException, so
            // overrides may not outnumber fields; the cases above with fewer or equal overrides
            // passed.
            Assert.Throws<InvalidOperationException>(() => Parse(new string[] { "A1", "B1", "C1:D1" }, out fields, out inlineOverrides, out explicitOverridesCount));
        }

        [Fact]
        public void ExcelFieldDisassembler_SplitsLiteralsArraysAndRanges()
        {
            Application app = new Application();
            // C1 holds a key=value text, which the disassembler reads through the delegate below
            // once C1 falls inside a field range.
            app.get_Range("C1", Type.Missing).Formula = "VWAP_START_TIME=09:30";
            ExcelFieldDisassembler disassembler = new ExcelFieldDisassembler(
                delegate(string address) { return (string)app.get_Range(address, Type.Missing).Formula; }, Builder.MakeLiteral);
            string[] fields;
            List<IFormulaArgument> inlineOverrides;

            // The spaces after the commas are trimmed, and each name is quoted on its own.
            disassembler.FieldList = "\"PX_LAST, PX_OPEN,PX_HIGH\"";
            disassembler.FieldsWithInlineOverrides(out fields, out inlineOverrides);
            Assert.Equal(new string[] { "\"PX_LAST\"", "\"PX_OPEN\"", "\"PX_HIGH\"" }, fields);
            // ResizeFieldList keeps the first two names in their original text, space included,
            // instead of rebuilding them from the trimmed fields.
            Assert.Equal("\"PX_LAST, PX_OPEN\"", disassembler.ResizeFieldList(2));

            // An array constant of quoted names yields the same per-field literals as a quoted
            // comma list.
            disassembler.FieldList = "{\"PX_LAST\",\"PX_OPEN\"}";
            disassembler.FieldsWithInlineOverrides(out fields, out inlineOverrides);
            Assert.Equal(new string[] { "\"PX_LAST\"", "\"PX_OPEN\"" }, fields);

            // A one-column range counts as vertical. Resizing to 2 keeps the top cell and moves
            // the bottom corner up, so B1:B3 becomes B1:B2.
            disassembler.FieldList = "B1:B3";
            Assert.True(disassembler.IsVerticalLayout());
            Assert.Equal("B1:B2", disassembler.ResizeFieldList(2));

            disassembler.FieldList = "B1:C1";
            disassembler.FieldsWithInlineOverrides(out fields, out inlineOverrides);
            // C1's text "VWAP_START_TIME=09:30" splits into two parts: a quoted key that takes
            // C1's place among the fields, and an unnamed override argument that points back at
            // C1.
            Assert.Equal(new string[] { "B1", "\"VWAP_START_TIME\"" }, fields);
            Assert.Equal(new IFormulaArgument[] { new ExcelFormulaArgument("", "C1") }, inlineOverrides);

            disassembler.FieldList = "B1:C2";
            // A 2x2 range is neither one row nor one column, so asking for its layout throws.
            Assert.Throws<InvalidOperationException>(() => disassembler.IsHorizontalLayout());
        }

        /// <summary>
        /// In the first two rows, ticker and yellow key are joined with &amp; when either one is a
        /// cell reference. "IBM US" and C1 give "IBM US "&amp;C1, and two references get a space
        /// between them. In the third row, the empty period argument becomes Per=D, and Fill=P is
        /// added.
        /// </summary>
        [Theory]
        [InlineData("=BLPS(\"IBM US\",\"DVD_HIST\",C1)", "=BDS(\"IBM US \"&C1,\"DVD_HIST\")")]
        [InlineData("=BLPS(A1,\"DVD_HIST\",C1)", "=BDS(A1&\" \"&C1,\"DVD_HIST\")")]
        [InlineData("=BLPH(A1,\"PX_LAST\",B1,C1,)", "=BDH(A1,\"PX_LAST\",B1,C1,\"Per=D\",\"Fill=P\")")]
        public void ExcelFormulaConverter_JoinsTickerAndForcesValues(string formula, string expected)
        {
            Assert.Equal(new string[] { expected }, JobTests.Convert(formula, 1, false));
        }

        [Fact]
        public void ExcelFormulaConverter_RejectsSeveralRtdFieldsOutsideArray()
        {
            // With array output off, two RTD fields cannot be written to one cell, so Convert(1)
            // throws. With two cells the same formula yields two formulas.
            IFormulaConverter converter = Program.CreateFactory(new Application()).Create("=RTD(\"Talrotro.RTD\",,\"IBM US Equity\",\"PX_LAST,PX_OPEN\")", false, true);
            Assert.Throws<InvalidOperationException>(() => converter.Convert(1));
            Assert.Equal(2, JobTests.Convert("=RTD(\"Talrotro.RTD\",,\"IBM US Equity\",\"PX_LAST,PX_OPEN\")", 2, false).Length);
        }

        /// <summary>
        /// First row: no start, End=NOW and 5 daily points give start "ED-10AD", an empty end and
        /// numPoints 5. Second row: a start with "3W" and period W gives end "SD+3AW" and numPoints
        /// 0. Third row: "now" in any case becomes an empty end.
        /// </summary>
        [Theory]
        [InlineData(null, "NOW", "5", "D", "ED-10AD", "", 5)]
        [InlineData("01/01/2020", null, "3W", "W", "01/01/2020", "SD+3AW", 0)]
        [InlineData("01/01/2020", "now", null, null, "01/01/2020", "", 0)]
        public void ExcelDDEFormulaDates_FillsMissingDate(string start, string end, string points, string period, string expectedStart, string expectedEnd, int expectedPoints)
        {
            int numPoints;
            new ExcelDDEFormulaDates().ConvertDDEDates(ref start, ref end, points, period, out numPoints);
            Assert.Equal(new object[] { expectedStart, expectedEnd, expectedPoints }, new object[] { start, end, numPoints });
        }

        [Fact]
        public void ExcelDDEFormulaDates_RejectsMissingEnd()
        {
            string start = "01/01/2020";
            string end = null;
            int numPoints;
            // A start with neither an end nor points throws ArgumentException. Points "5D" with
            // period D throw InvalidOperationException.
            Assert.Throws<ArgumentException>(() => new ExcelDDEFormulaDates().ConvertDDEDates(ref start, ref end, null, "D", out numPoints));
            Assert.Throws<InvalidOperationException>(() => new ExcelDDEFormulaDates().ConvertDDEDates(ref start, ref end, "5D", "D", out numPoints));
        }

        [Theory]
        [InlineData("IBMEquity", "IBM Equity")]
        [InlineData("IBM US Equity", "IBM US Equity")]
        [InlineData("Equity", "Equity")]
        public void ExcelSecuritySeparator_SeparatesYellowKey(string security, string expected)
        {
            // A known yellow key run into the ticker gets a space before it. A ticker that already
            // has the space, or the key on its own, comes back unchanged.
            Assert.Equal(expected, new ExcelSecuritySeparator().Separate(security));
        }

        [Theory]
        [InlineData("=+'C:\\dir\\[book.xls]Sheet'!BLP(A1,B1)", "=BLP(A1,B1)")]
        [InlineData("='Sheet 1'!A1", "='Sheet 1'!A1")]
        public void FormulaPathRemover_RemovesDriveQualifiedPath(string formula, string expected)
        {
            // The formula changes exactly when a qualifier is found, so the predicate is checked
            // against expected != formula. The first row loses the leading + together with the
            // drive path. A plain sheet name is kept.
            Assert.Equal(expected != formula, FormulaPathRemover.FormulaHasPathQualifier(formula));
            Assert.Equal(expected, FormulaPathRemover.RemovePathQualifierFromFormula(formula));
        }

        [Fact]
        public void FormulaConverterSafe_TurnsUnknownKeyIntoNull()
        {
            // The unknown key Foo makes the conversion fail, and FormulaConverterSafe reports that
            // as null instead of an exception.
            Assert.Null(JobTests.Convert("=BLP|H!'IBM US Equity,PX_LAST,Start=01/01/2020,End=NOW,Foo=1'", 1, false));
        }

        [Fact]
        public void CommandVBA_TriesRejectedCallAgainThenLetsItThrough()
        {
            int runs = 0;
            // The call throws twice and succeeds on the third run, which is within the limit of 3,
            // so no exception escapes.
            new CommandVBA(delegate() { if (++runs < 3) throw new COMException("busy"); }).ExecuteCommandRepeat(3, 1);
            Assert.Equal(3, runs);

            runs = 0;
            // A call that throws on every run stops after the limit of 2 runs, and the last
            // COMException reaches the caller.
            Assert.Throws<COMException>(() => new CommandVBA(delegate() { ++runs; throw new COMException("busy"); }).ExecuteCommandRepeat(2, 1));
            Assert.Equal(2, runs);
        }

        [Fact]
        public void ExcelConversionOutput_KeepsArrayForTickerConverter()
        {
            Application app = new Application();
            app.get_Range("A1:B1", Type.Missing).FormulaArray = "=BDP(\"RIL IN Equity\",\"PX_LAST\")";
            ExcelTickerConverter converter = new ExcelTickerConverter("=BDP(\"RIL IN Equity\",\"PX_LAST\")", true, false, Builder,
                new ExcelFieldDisassembler(null, Builder.MakeLiteral), new FieldAndOverrideParser());

            // A1:B1 holds one array formula. Output with two cells returns 1, and afterwards B1
            // holds the rewritten ticker and is still part of an array, so the array is rewritten
            // as a whole rather than split into cells.
            Assert.Equal(1, new ExcelConversionOutput(app).Output("A1", converter, 2));
            var array = app.get_Range("B1", Type.Missing);
            Assert.Equal(new object[] { "=BDP(\"RELIANCE IS Equity\",\"PX_LAST\")", true }, new object[] { array.Formula, array.HasArray });
        }
    }
}
