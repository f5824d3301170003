/*
 * Tests the parsing helpers that the converters rest on: cell addresses with their corners, fixed
 * flags, resizing and moves; comma splitting that respects quotes and brackets; finding a function
 * call in a formula; and splitting DDE links into topic, ticker and named parameters. Each test
 * parses a small text and asserts either its parts or the exception it throws.
 */
using System;
using System.Collections.Generic;
using Talrotro.Util;
using Xunit;

namespace Talrotro.Excel.FormulaConverter.Tests
{
    /// <summary>
    /// The parsing rules of Talrotro.Util that the conversions rest on.
    /// </summary>
    public class UtilTests
    {
        [Fact]
        public void ExcelAddress_ReadsCornersFlagsAndMoves()
        {
            // Lower-case "$b$3" reads as row 3, column 2, with both parts fixed. ToString writes
            // it upper-case with the $ marks, and ToString(false, false) drops them.
            ExcelAddress fixedCell = new ExcelAddress("$b$3", false);
            Assert.Equal(new object[] { 3, 2, 3, 2, true, true }, new object[] { fixedCell.RowNum, fixedCell.ColumnNum, fixedCell.Row2Num, fixedCell.Column2Num, fixedCell.FixRow, fixedCell.FixCol });
            Assert.Equal("$B$3", fixedCell.ToString());
            Assert.Equal("B3", fixedCell.ToString(false, false));

            // AA is column 27. XFD (column 16384) and row 1048576 are accepted as the last column
            // and row.
            ExcelAddress range = new ExcelAddress("AA1:XFD1048576", false);
            Assert.Equal(new object[] { 1, 27, 1048576, 16384, false }, new object[] { range.RowNum, range.ColumnNum, range.Row2Num, range.Column2Num, range.FixRow });

            ExcelAddress row = new ExcelAddress("B1:D1", false);
            // Resize takes rows, then columns, from the top-left corner, and a 1x1 size collapses
            // to a single cell. OffsetBy takes columns first, then rows.
            Assert.Equal("B1:C1", row.Resize(1, 2).ToString());
            Assert.Equal("B1", row.Resize(1, 1).ToString());
            Assert.Equal("C1:E1", row.OffsetBy(1, 0).ToString());
            Assert.Equal("$B$2:$D$2", row.OffsetBy(0, 1).ToString(true, true));
            // The fixed flags are kept per corner, so a mixed address round-trips as written.
            Assert.Equal("$Z9:AA9", new ExcelAddress("$Z9:AA9", false).ToString());
        }

        [Theory]
        [InlineData("PX_LAST")]
        [InlineData("")]
        [InlineData("\"B1\"")]
        [InlineData("XFE1")]
        [InlineData("A0")]
        public void ExcelAddress_RejectsNonAddress(string text)
        {
            // Field names, empty text, a quoted address, a column past XFD and row 0 all throw
            // FormatException.
            Assert.Throws<FormatException>(() => new ExcelAddress(text, false));
        }

        [Fact]
        public void CSVReader_SplitsOutsideQuotesAndBrackets()
        {
            // Fields are trimmed. Commas inside double quotes, parentheses, braces or single
            // quotes do not split. A trailing comma adds an empty last field, and empty input
            // gives one empty field.
            Assert.Equal(new string[] { "a", "\"b,c\"", "(d,e)", "{f,g}", "'h,i'", "" },
                new CSVReader(true).GetCSVLine(" a , \"b,c\",(d,e), {f,g},'h,i',"));
            Assert.Equal(new string[] { "" }, new CSVReader(true).GetCSVLine(""));
        }

        [Fact]
        public void ExcelFormula_TakesSpanningCallOrFirstCall()
        {
            // A call that spans the whole formula yields its name and trimmed parameters. The
            // comma and the parenthesis inside quotes stay inside their parameters.
            ExcelFormula call = new ExcelFormula("=BLP(\"A,B\", C1 ,\"x)\")", true, new CSVReader(true));
            Assert.Equal("BLP", call.Name);
            Assert.Equal(new string[] { "\"A,B\"", "C1", "\"x)\"" }, call.Params);

            Assert.Empty(new ExcelFormula("=NOW()", true, new CSVReader(true)).Params);
            // In strict mode, a call that is only part of the formula throws. ExcelFormulaExt
            // instead takes the first call, BLP, and ignores the rest.
            Assert.Throws<ArgumentException>(() => new ExcelFormula("=1+BLP(A1,B1)", true, new CSVReader(true)));

            ExcelFormula first = new ExcelFormulaExt("=1+BLP(A1,B1)*BLPH(A2)", new CSVReader(true));
            Assert.Equal("BLP", first.Name);
            Assert.Equal(new string[] { "A1", "B1" }, first.Params);
        }

        [Theory]
        [InlineData("=A1*(B1+1)")]
        [InlineData("BLP(A1,B1)")]
        [InlineData("=BLP|M!'IBM(US),PX_LAST'")]
        public void ExcelFormula_NoCallHasNoName(string formula)
        {
            // A formula with no call, one without the leading =, and a DDE link all give a null
            // name and no parameters.
            ExcelFormula parsed = new ExcelFormula(formula, true, new CSVReader(true));
            Assert.Null(parsed.Name);
            Assert.Empty(parsed.Params);
        }

        [Fact]
        public void ExcelDDEFormula_SplitsLink()
        {
            ExcelDDEFormula link = new ExcelDDEFormula("=BLP|h!'IBM US Equity, PX_LAST ,start=01/01/2020,Dir=v'", true);
            // Name keeps the link's case, while Topic is upper-cased. The ticker is the first
            // unnamed parameter, and the unnamed parameters are trimmed.
            Assert.Equal("BLP|h", link.Name);
            Assert.Equal("H", link.Topic);
            Assert.Equal("IBM US Equity", link.Ticker);
            Assert.Equal(new string[] { "IBM US Equity", "PX_LAST" }, link.UnnamedParams);
            // Named keys keep their written case and order, yet lookup ignores case. Orientation
            // is the Dir value as written, or empty when there is no Dir.
            Assert.Equal(new string[] { "start", "Dir" }, new List<string>(link.NamedParams.Keys));
            Assert.Equal("01/01/2020", link.NamedParams["Start"]);
            Assert.Equal("v", link.Orientation);
            Assert.Equal("", new ExcelDDEFormula("=BLP|M!'IBM US Equity,PX_LAST'", true).Orientation);
        }

        [Fact]
        public void ExcelDDEFormula_StrictRejectsLinkInsideExpression()
        {
            // Strict mode rejects a link that is followed by more expression, while non-strict
            // mode finds a link after "2*". Text with no link gives a null name and ticker.
            Assert.Throws<ArgumentException>(() => new ExcelDDEFormula("=BLP|M!'IBM US Equity,PX_LAST'*2", true));
            Assert.Equal("IBM US Equity", new ExcelDDEFormula("=2*BLP|M!'IBM US Equity,PX_LAST'", false).Ticker);
            ExcelDDEFormula none = new ExcelDDEFormula("=A1*2", true);
            Assert.Null(none.Name);
            Assert.Null(none.Ticker);
        }
    }
}
