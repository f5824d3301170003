/*
 * Parses an A1 address into two 1-based corners with a '$' flag for each part, and renders it
 * back. The constructor matches the pattern, converts letters and digits through ParseColumn and
 * ParseRow, and copies the first corner into the second for a single cell. Resize and OffsetBy
 * derive new addresses from memberwise copies without parsing again. ToString prints one cell text
 * when both corners coincide, else joins the two with a colon.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrotro.Util
{
    /// <summary>
    /// An A1 cell or range address such as B3, $B$3 or B1:D1. Row and column numbers are 1-based;
    /// the second corner equals the first for a single cell.
    /// </summary>
    public class ExcelAddress
    {
        private const int MAX_ROW = 1048576;
        private const int MAX_COLUMN = 16384;

        /// <summary>
        /// Columns take one to three letters and rows up to seven digits. The second corner is
        /// optional, and each part may carry its own '$'. The anchors make any text around the
        /// address fail the match.
        /// </summary>
        private static readonly Regex REGEX_A1 = new Regex(@"^(?<fixCol>\$?)(?<col>[A-Za-z]{1,3})(?<fixRow>\$?)(?<row>\d{1,7})(:(?<fixCol2>\$?)(?<col2>[A-Za-z]{1,3})(?<fixRow2>\$?)(?<row2>\d{1,7}))?$", RegexOptions.Compiled);

        /// <summary>
        /// The first corner is the one written first. Nothing reorders the corners, so D1:B1 keeps
        /// column 4 as columnNum.
        /// </summary>
        private int rowNum;
        private int columnNum;
        private int row2Num;
        private int column2Num;
        private bool fixRow;
        private bool fixCol;
        private bool fixRow2;
        private bool fixCol2;

        /// <summary>
        /// Parses an A1 address; anything else throws FormatException. Only A1 notation is read,
        /// so r1c1 must be false.
        /// </summary>
        public ExcelAddress(string address, bool r1c1)
        {
            if (r1c1)
            {
                throw new NotSupportedException("Only A1 addresses are supported.");
            }

            Match match = REGEX_A1.Match(address);
            if (!match.Success)
            {
                throw new FormatException(string.Format("'{0}' is not an A1 address.", address));
            }

            rowNum = ParseRow(match.Groups["row"].Value, address);
            columnNum = ParseColumn(match.Groups["col"].Value, address);
            fixRow = match.Groups["fixRow"].Length > 0;
            fixCol = match.Groups["fixCol"].Length > 0;
            if (match.Groups["row2"].Success)
            {
                row2Num = ParseRow(match.Groups["row2"].Value, address);
                column2Num = ParseColumn(match.Groups["col2"].Value, address);
                fixRow2 = match.Groups["fixRow2"].Length > 0;
                fixCol2 = match.Groups["fixCol2"].Length > 0;
            }
            else
            {
                row2Num = rowNum;
                column2Num = columnNum;
                fixRow2 = fixRow;
                fixCol2 = fixCol;
            }
        }

        public int RowNum
        {
            get { return rowNum; }
        }

        public int ColumnNum
        {
            get { return columnNum; }
        }

        public int Row2Num
        {
            get { return row2Num; }
        }

        public int Column2Num
        {
            get { return column2Num; }
        }

        public bool FixRow
        {
            get { return fixRow; }
        }

        public bool FixCol
        {
            get { return fixCol; }
        }

        /// <summary>
        /// The range of rows by columns that starts at the same top-left cell.
        /// </summary>
        public ExcelAddress Resize(int rows, int columns)
        {
            // MemberwiseClone copies all eight fields, so the '$' flags carry over and only the
            // second corner moves. Example: B3 resized to (2, 3) gets row2 3+2-1 = 4 and column2
            // 2+3-1 = 4, giving B3:D4.
            ExcelAddress resized = (ExcelAddress)MemberwiseClone();
            resized.row2Num = rowNum + rows - 1;
            resized.column2Num = columnNum + columns - 1;
            return resized;
        }

        /// <summary>
        /// The same-sized address moved right by columns and down by rows.
        /// </summary>
        public ExcelAddress OffsetBy(int columns, int rows)
        {
            // Example: B1:D1 offset by (1, 2) becomes C3:E3 with its flags kept.
            ExcelAddress moved = (ExcelAddress)MemberwiseClone();
            moved.rowNum += rows;
            moved.row2Num += rows;
            moved.columnNum += columns;
            moved.column2Num += columns;
            return moved;
        }

        public string ToString(bool fixRow, bool fixCol)
        {
            // These two flags apply to both corners in place of the stored ones, so $B$1:D1 with
            // (false, false) renders as B1:D1.
            return ToString(fixRow, fixCol, fixRow, fixCol);
        }

        public override string ToString()
        {
            return ToString(fixRow, fixCol, fixRow2, fixCol2);
        }

        private string ToString(bool fixRow, bool fixCol, bool fixRow2, bool fixCol2)
        {
            string text = CellText(rowNum, columnNum, fixRow, fixCol);
            if (rowNum == row2Num && columnNum == column2Num)
            {
                return text;
            }
            return text + ":" + CellText(row2Num, column2Num, fixRow2, fixCol2);
        }

        private static string CellText(int row, int column, bool fixRow, bool fixCol)
        {
            StringBuilder letters = new StringBuilder();
            // Subtracting one before each step makes this bijective base 26, so 26 maps to Z
            // instead of a zero digit. Example: column 28 gives (27 % 26) = 1, 'B', then rest
            // 27/26 = 1 gives 'A', so the result is AB.
            for (int rest = column; rest > 0; rest = (rest - 1) / 26)
            {
                letters.Insert(0, (char)('A' + (rest - 1) % 26));
            }
            return string.Format("{0}{1}{2}{3}", fixCol ? "$" : "", letters, fixRow ? "$" : "", row);
        }

        private static int ParseRow(string digits, string address)
        {
            // The pattern allows at most seven digits, so int.Parse cannot overflow. Leading zeros
            // parse, so B03 is row 3 and renders back as B3.
            int row = int.Parse(digits);
            if (row < 1 || row > MAX_ROW)
            {
                throw new FormatException(string.Format("The row of '{0}' is outside the sheet.", address));
            }
            return row;
        }

        private static int ParseColumn(string letters, string address)
        {
            // Example: 'xfd' becomes XFD, giving 24·676 + 6·26 + 4 = 16384, the last column
            // allowed, while XFE throws.
            int column = 0;
            foreach (char letter in letters.ToUpperInvariant())
            {
                column = column * 26 + (letter - 'A' + 1);
            }
            if (column > MAX_COLUMN)
            {
                throw new FormatException(string.Format("The column of '{0}' is outside the sheet.", address));
            }
            return column;
        }
    }
}
