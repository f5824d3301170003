using System;

namespace Talrotro.Util
{
    /// <summary>
    /// A formula parsed into the name and parameters of its function call. A text without a
    /// leading '=' or without any call has a null Name and no parameters.
    /// </summary>
    public class ExcelFormula
    {
        private readonly string formula;
        private readonly string name = null;
        private readonly string[] parameters = new string[0];

        /// <summary>
        /// Takes the call that spans the whole expression. Any other call, as in =BLP(...)*2, makes
        /// a strict parse throw ArgumentException; otherwise the first call is taken.
        /// </summary>
        public ExcelFormula(string formula, bool strict, CSVReader reader)
        {
            this.formula = formula;
            if (!formula.StartsWith("="))
            {
                return;
            }

            string expression = formula.Substring(1);
            int close;
            int open = FindCall(expression, out close);
            if (open < 0)
            {
                return;
            }

            int nameStart = open;
            while (nameStart > 0 && IsNameChar(expression[nameStart - 1]))
            {
                --nameStart;
            }
            if (strict && (nameStart != 0 || close != expression.Length - 1))
            {
                throw new ArgumentException(string.Format("'{0}' holds a call inside a larger expression.", formula));
            }

            name = expression.Substring(nameStart, open - nameStart);
            string inside = expression.Substring(open + 1, close - open - 1);
            if (inside.Length > 0)
            {
                parameters = reader.GetCSVLine(inside);
            }
        }

        public string Name
        {
            get { return name; }
        }

        public string[] Params
        {
            get { return parameters; }
        }

        public override string ToString()
        {
            return formula;
        }

        /// <summary>
        /// The index of the first '(' that directly follows a name, outside quoted text, or -1;
        /// close is the index of its matching ')', or the expression's length when none closes it.
        /// </summary>
        private static int FindCall(string expression, out int close)
        {
            char quote = '\0';
            int open = -1;
            int depth = 0;
            close = expression.Length;
            for (int i = 0; i < expression.Length; ++i)
            {
                char c = expression[i];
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
                else if (c == '(')
                {
                    if (open < 0 && i > 0 && IsNameChar(expression[i - 1]))
                    {
                        open = i;
                    }
                    if (open >= 0)
                    {
                        ++depth;
                    }
                }
                else if (c == ')' && open >= 0 && --depth == 0)
                {
                    close = i;
                    break;
                }
            }
            return open;
        }

        private static bool IsNameChar(char c)
        {
            return Char.IsLetterOrDigit(c) || c == '_' || c == '.';
        }
    }
}
