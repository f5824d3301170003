using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Talrotro.Excel.FormulaRendering;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter.Example
{
    /// <summary>
    /// Does the add-in's part: fills Excel from a sheet file (lines of "ADDRESS CONTENT"),
    /// converts the sheet's formulas through the library and prints every cell afterwards.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example SHEET-FILE");
                return 2;
            }

            Application app = new Application();
            List<ExcelAddress> ranges = FillSheet(app, File.ReadAllLines(args[0]));
            int count = ConvertSheet(app, ranges);

            foreach (ExcelAddress range in ranges)
            {
                foreach (ExcelAddress cell in SheetFormulaReader.Cells(range))
                {
                    var excelCell = app.get_Range(cell.ToString(), Type.Missing);
                    Console.WriteLine("{0} {1}{2}", cell, excelCell.Formula, (bool)excelCell.HasArray ? "  [array]" : "");
                }
            }
            Console.WriteLine("Conversions: {0}", count);
            return 0;
        }

        /// <summary>
        /// Puts each non-empty line's content into Excel: a range's as one array formula over it, a
        /// cell's as its formula. Returns the lines' addresses in order.
        /// </summary>
        public static List<ExcelAddress> FillSheet(Application app, IEnumerable<string> lines)
        {
            List<ExcelAddress> ranges = new List<ExcelAddress>();
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] parts = line.Trim().Split(new char[] { ' ' }, 2);
                ExcelAddress range = new ExcelAddress(parts[0], false);
                ranges.Add(range);
                if (range.RowNum == range.Row2Num && range.ColumnNum == range.Column2Num)
                {
                    app.get_Range(parts[0], Type.Missing).Formula = parts[1];
                }
                else
                {
                    app.get_Range(parts[0], Type.Missing).FormulaArray = parts[1];
                }
            }
            return ranges;
        }

        /// <summary>
        /// Joins the library's parts as the add-in does: one builder, a field disassembler that
        /// reads referenced cells from Excel, and the base factory wrapped by the extended one.
        /// </summary>
        public static IFormulaConverterFactory CreateFactory(Application app)
        {
            FormulaStringBuilder builder = new FormulaStringBuilder();
            ExcelFieldDisassembler disassembler = new ExcelFieldDisassembler(
                delegate(string address) { return (string)app.get_Range(address, Type.Missing).Formula; },
                builder.MakeLiteral);
            FieldAndOverrideParser parser = new FieldAndOverrideParser();
            return new FormulaConverterFactoryExt(builder, disassembler, parser,
                new FormulaConverterFactory(builder, disassembler, parser, new ExcelSecuritySeparator()));
        }

        /// <summary>
        /// Converts the formulas of the ranges' cells in Excel and returns how many source
        /// formulas were converted.
        /// </summary>
        public static int ConvertSheet(Application app, IEnumerable<ExcelAddress> ranges)
        {
            int count = 0;
            ExcelConversionOutput output = new ExcelConversionOutput(app);
            output.counterEvent += delegate() { ++count; };
            new ExcelFormulaSetConverter().Convert(new SheetFormulaReader(app, ranges), CreateFactory(app),
                new IConversionOutput[] { output });
            return count;
        }
    }
}
