using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talrotro.Util
{
    /// <summary>
    /// A DDE link SERVER|TOPIC!'ITEM', whose item holds the security, the fields and KEY=VALUE
    /// named values separated by commas. A text without a link has a null Name and Ticker.
    /// </summary>
    public class ExcelDDEFormula
    {
        private static readonly Regex REGEX_Link = new Regex(@"(?<server>[\w.]+)\|(?<topic>[\w.]+)!'(?<item>[^']*)'", RegexOptions.Compiled);

        private readonly string formula;
        private readonly string name = null;
        private readonly string topic = null;
        private readonly string ticker = null;
        private readonly string orientation = string.Empty;
        private readonly string[] unnamedParams = new string[0];
        private readonly Dictionary<string, string> namedParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the first link in the text. A strict parse throws ArgumentException when the
        /// formula is anything but '=' and that link.
        /// </summary>
        public ExcelDDEFormula(string formula, bool strict)
        {
            this.formula = formula;
            Match match = REGEX_Link.Match(formula);
            if (!match.Success)
            {
                return;
            }
            if (strict && formula != "=" + match.Value)
            {
                throw new ArgumentException(string.Format("'{0}' holds a link inside a larger expression.", formula));
            }

            name = match.Groups["server"].Value + "|" + match.Groups["topic"].Value;
            topic = match.Groups["topic"].Value.ToUpper();
            List<string> unnamed = new List<string>();
            foreach (string value in new CSVReader(true).GetCSVLine(match.Groups["item"].Value))
            {
                int equals = value.IndexOf('=');
                if (equals < 0)
                {
                    unnamed.Add(value);
                }
                else
                {
                    namedParams[value.Substring(0, equals).Trim()] = value.Substring(equals + 1).Trim();
                }
            }
            unnamedParams = unnamed.ToArray();
            ticker = unnamedParams.Length > 0 ? unnamedParams[0] : null;
            if (namedParams.ContainsKey("Dir"))
            {
                orientation = namedParams["Dir"];
            }
        }

        /// <summary>
        /// SERVER|TOPIC as written.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// TOPIC in upper case.
        /// </summary>
        public string Topic
        {
            get { return topic; }
        }

        /// <summary>
        /// The first value of the item, the security.
        /// </summary>
        public string Ticker
        {
            get { return ticker; }
        }

        /// <summary>
        /// The item's values without '=', in order; callers may change the array in place.
        /// </summary>
        public string[] UnnamedParams
        {
            get { return unnamedParams; }
        }

        /// <summary>
        /// The item's KEY=VALUE values in the order written, keys compared ignoring case.
        /// </summary>
        public Dictionary<string, string> NamedParams
        {
            get { return namedParams; }
        }

        /// <summary>
        /// The Dir named value, empty when there is none.
        /// </summary>
        public string Orientation
        {
            get { return orientation; }
        }

        public override string ToString()
        {
            return formula;
        }
    }
}
