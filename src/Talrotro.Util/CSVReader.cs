using System.Collections.Generic;

namespace Talrotro.Util
{
    /// <summary>
    /// Splits one line into its comma-separated values. A comma inside double quotes, apostrophes,
    /// parentheses or braces does not split, and the quotes stay in the values.
    /// </summary>
    public class CSVReader
    {
        private readonly bool trimValues;

        public CSVReader(bool trimValues)
        {
            this.trimValues = trimValues;
        }

        /// <summary>
        /// An empty line gives one empty value.
        /// </summary>
        public string[] GetCSVLine(string line)
        {
            List<string> values = new List<string>();
            char quote = '\0';
            int depth = 0;
            int start = 0;
            for (int i = 0; i < line.Length; ++i)
            {
                char c = line[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '(' || c == '{')
                {
                    ++depth;
                }
                else if (c == ')' || c == '}')
                {
                    --depth;
                }
                else if (c == ',' && depth == 0)
                {
                    values.Add(Value(line.Substring(start, i - start)));
                    start = i + 1;
                }
            }
            values.Add(Value(line.Substring(start)));
            return values.ToArray();
        }

        private string Value(string text)
        {
            return trimValues ? text.Trim() : text;
        }
    }
}
