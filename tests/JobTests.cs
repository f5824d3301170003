/*
 * Runs each job end to end through Program.CreateFactory, the way the example program joins the
 * library's classes: single add-in calls, DDE links, calls inside larger formulas, a whole sheet,
 * and regional ticker rewrites. Convert gives every formula a fresh Application with field names
 * in B1 and B2, and wraps the converter in FormulaConverterSafe, so a formula that cannot be
 * converted yields null. Each row lists its expected formulas, one per cell, and a row with none
 * expects null.
 */
using Microsoft.Office.Interop.Excel;
using Talrotro.Excel.FormulaConverter.Example;
using Talrotro.Excel.FormulaRendering;
using Talrotro.Util;
using Xunit;

namespace Talrotro.Excel.FormulaConverter.Tests
{
    /// <summary>
    /// One test per job of JOBS.md, through the library's classes joined as the example joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Converts one formula as ExcelConversionOutput does: arraySize is the count limit, and an
        /// array over more than one cell is laid out as vertical says.
        /// </summary>
        internal static string[] Convert(string formula, int arraySize, bool vertical)
        {
            Application app = new Application();
            // B1 and B2 hold field names, so formulas that take their fields from B1:B2 have cells
            // to read.
            app.get_Range("B1", System.Type.Missing).Formula = "PX_LAST";
            app.get_Range("B2", System.Type.Missing).Formula = "PX_OPEN";
            // The converter is built as an array only for more than one cell. A single cell passes
            // true for the layout, whatever vertical says.
            IFormulaConverter converter = Program.CreateFactory(app).Create(formula, arraySize > 1, arraySize > 1 ? vertical : true);
            return new FormulaConverterSafe(converter).Convert(arraySize);
        }

        private static void AssertConverts(string formula, int arraySize, bool vertical, string[] expected)
        {
            // An empty expected list stands for a null result.
            Assert.Equal(expected.Length == 0 ? null : expected, Convert(formula, arraySize, vertical));
        }

        /// <summary>
        /// The rows cover these cases. An arraySize below the field count keeps only the first
        /// field. B1:D1 with overrides B2:C2 gives field B1 plus the field range resized to the two
        /// override cells, B1:C1. BLPH maps its period to Per and adds Fill=P; over B1:B2 with two
        /// cells it gives one BDH per field with Dir=H. BLPS joins the yellow key. An RTD call and
        /// a path-qualified add-in call both become BDP. An unknown prog id, a missing field and a
        /// non-add-in function give null.
        /// </summary>
        [Theory]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST\")", 1, false, "=BDP(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST,PX_OPEN\")", 2, false, "=BDP(\"IBM US Equity\",\"PX_LAST\")", "=BDP(\"IBM US Equity\",\"PX_OPEN\")")]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST,PX_OPEN\")", 1, false, "=BDP(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("=BLP(A1,B1:D1,B2:C2)", 1, false, "=BDP(A1,B1,B1:C1,B2:C2)")]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST,VWAP_START_TIME=09:30\")", 1, false, "=BDP(\"IBM US Equity\",\"PX_LAST\",\"VWAP_START_TIME=09:30\")")]
        [InlineData("=BLPH(\"IBM US Equity\",\"PX_LAST\",\"01/01/2020\",\"\",\"W\")", 1, false, "=BDH(\"IBM US Equity\",\"PX_LAST\",\"01/01/2020\",\"\",\"Per=W\",\"Fill=P\")")]
        [InlineData("=BLPH(\"IBM US Equity\",B1:B2,\"01/01/2020\",\"\")", 2, true, "=BDH(\"IBM US Equity\",B1,\"01/01/2020\",\"\",\"Fill=P\",\"Dir=H\")", "=BDH(\"IBM US Equity\",B2,\"01/01/2020\",\"\",\"Fill=P\",\"Dir=H\")")]
        [InlineData("=BLPS(\"IBM US\",\"DVD_HIST\",\"Equity\")", 1, false, "=BDS(\"IBM US Equity\",\"DVD_HIST\")")]
        [InlineData("=BLPS(A1,\"DVD_HIST\",\"Equity\")", 1, false, "=BDS(A1&\" Equity\",\"DVD_HIST\")")]
        [InlineData("=RTD(\"Talrotro.RTD\",,\"IBM US Equity\",\"PX_LAST\")", 1, false, "=BDP(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("='C:\\Program Files\\Talrotro\\talrotro.xla'!BLP(\"IBM US Equity\",\"PX_LAST\")", 1, false, "=BDP(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("=RTD(\"Other.RTD\",,\"IBM US Equity\",\"PX_LAST\")", 1, false)]
        [InlineData("=BLP(\"IBM US Equity\")", 1, false)]
        [InlineData("=SUM(A1:A3)", 1, false)]
        public void Job1_ConvertsAddInFormula(string formula, int arraySize, bool vertical, params string[] expected)
        {
            AssertConverts(formula, arraySize, vertical, expected);
        }

        /// <summary>
        /// In the DDE rows, "IBM USEquity" regains its space, End=NOW becomes an empty end, Period
        /// becomes Per, and Dts=S is added. Five daily points with no start give start "ED-10AD",
        /// whether or not End=NOW is given. The unknown key Foo gives null.
        /// </summary>
        [Theory]
        [InlineData("=BLP|M!'IBM USEquity,PX_LAST'", "=BDP(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("=BLP|H!'IBM US Equity,PX_LAST,Start=01/01/2020,End=NOW,Period=W'", "=BDH(\"IBM US Equity\",\"PX_LAST\",\"01/01/2020\",\"\",\"Per=W\",\"Dts=S\")")]
        [InlineData("=BLP|H!'IBM US Equity,PX_LAST,End=NOW,Points=5,Period=D'", "=BDH(\"IBM US Equity\",\"PX_LAST\",\"ED-10AD\",\"\",\"Points=5\",\"Per=D\",\"Dts=S\")")]
        [InlineData("=BLP|H!'IBM US Equity,PX_LAST,Points=5,Period=D'", "=BDH(\"IBM US Equity\",\"PX_LAST\",\"ED-10AD\",\"\",\"Points=5\",\"Per=D\",\"Dts=S\")")]
        [InlineData("=BLP|H!'IBM US Equity,PX_LAST,Start=01/01/2020,Foo=1'")]
        public void Job2_ConvertsDDELink(string formula, params string[] expected)
        {
            AssertConverts(formula, 1, false, expected);
        }

        /// <summary>
        /// Each add-in call or DDE link is replaced where it stands, and the rest of the expression
        /// is kept. A DDE link to another server is left alone, which gives null.
        /// </summary>
        [Theory]
        [InlineData("=IF(BLP(\"IBM US Equity\",\"PX_LAST\")>100,\"high\",\"low\")", "=IF(BDP(\"IBM US Equity\",\"PX_LAST\")>100,\"high\",\"low\")")]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST\")*2", "=BDP(\"IBM US Equity\",\"PX_LAST\")*2")]
        [InlineData("=SUM(BLP(A1,\"PX_LAST\"),BLP(A2,\"PX_LAST\"))", "=SUM(BDP(A1,\"PX_LAST\"),BDP(A2,\"PX_LAST\"))")]
        [InlineData("=BLP|M!'IBM US Equity,PX_LAST'*2", "=BDP(\"IBM US Equity\",\"PX_LAST\")*2")]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST\")+BLP|M!'IBM US Equity,PX_OPEN'", "=BDP(\"IBM US Equity\",\"PX_LAST\")+BDP(\"IBM US Equity\",\"PX_OPEN\")")]
        [InlineData("=MT4|BID!'EURUSD'*2")]
        public void Job3_ConvertsCallsInsideLargerFormula(string formula, params string[] expected)
        {
            AssertConverts(formula, 1, false, expected);
        }

        [Fact]
        public void Job4_ConvertsWholeSheetInExcel()
        {
            Application app = new Application();
            // Each line is an address followed by a formula or constant. The multi-cell lines are
            // entered as arrays, which the later HasArray checks rely on.
            var ranges = Program.FillSheet(app, new string[]
            {
                "B1 PX_LAST",
                "B2 PX_OPEN",
                "A1 =BLP(\"IBM US Equity\",\"PX_LAST\")",
                "A3:B3 =BLP(\"IBM US Equity\",\"PX_LAST,PX_OPEN\")",
                "C1:C2 =BLPH(\"IBM US Equity\",B1:B2,\"01/01/2020\",\"\")",
                "A5:A7 =BLPS(\"IBM US\",\"DVD_HIST\",\"Equity\")",
                "A9 =BLP|M!'IBM US Equity,PX_LAST'*2",
                "A10 =SUM(A1:A3)",
                "D1:D2 =SUM(A1:A3)",
            });

            // Five sheet entries are add-in calls or links and get converted; the SUM entries and
            // the constants are not counted.
            Assert.Equal(5, Program.ConvertSheet(app, ranges));

            // A3:B3 becomes one formula per cell, and C1:C2 one BDH per field. The BDS is kept
            // only in A5, with A6 and A7 emptied. A10 and D1:D2 stay as they were.
            string[] after =
            {
                "B1", "PX_LAST", "B2", "PX_OPEN",
                "A1", "=BDP(\"IBM US Equity\",\"PX_LAST\")",
                "A3", "=BDP(\"IBM US Equity\",\"PX_LAST\")",
                "B3", "=BDP(\"IBM US Equity\",\"PX_OPEN\")",
                "C1", "=BDH(\"IBM US Equity\",B1,\"01/01/2020\",\"\",\"Fill=P\",\"Dir=H\")",
                "C2", "=BDH(\"IBM US Equity\",B2,\"01/01/2020\",\"\",\"Fill=P\",\"Dir=H\")",
                "A5", "=BDS(\"IBM US Equity\",\"DVD_HIST\")",
                "A6", "", "A7", "",
                "A9", "=BDP(\"IBM US Equity\",\"PX_LAST\")*2",
                "A10", "=SUM(A1:A3)",
                "D1", "=SUM(A1:A3)", "D2", "=SUM(A1:A3)",
            };
            for (int i = 0; i < after.Length; i += 2)
            {
                var cell = app.get_Range(after[i], System.Type.Missing);
                Assert.Equal(after[i + 1], cell.Formula);
                // Only the untouched SUM array in column D still has an array. Every converted
                // range was turned into plain cell formulas.
                Assert.Equal(after[i].StartsWith("D"), cell.HasArray);
            }
        }

        /// <summary>
        /// A regional ticker with a known mapping is rewritten; one without a mapping gives null.
        /// </summary>
        [Theory]
        [InlineData("=BDP(\"RIL IN Equity\",\"PX_LAST\")", "=BDP(\"RELIANCE IS Equity\",\"PX_LAST\")")]
        [InlineData("=BDP(\"IBM US Equity\",\"PX_LAST\")", null)]
        public void Job5_RewritesRegionalTicker(string formula, string expected)
        {
            FormulaStringBuilder builder = new FormulaStringBuilder();
            // Built directly rather than through the factory, and converted without a cell count.
            ExcelTickerConverter converter = new ExcelTickerConverter(formula, false, false, builder,
                new ExcelFieldDisassembler(null, builder.MakeLiteral), new FieldAndOverrideParser());

            Assert.Equal(expected == null ? null : new string[] { expected }, converter.Convert());
        }
    }
}
