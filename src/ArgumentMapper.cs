/*
 * Loads one report's conversion rules from an XML resource embedded in the assembly. The report is
 * chosen by its upper-cased name, and each argument index of the source formula is resolved to the
 * ParamRef child at the same position. Keys that are not reserved markers are translated through
 * the shared ParamSet into a parameter name, with an optional value mapping. When the report names
 * a reportFunction, the FunctionMetadata display mapping is applied as well. Lookups by index go
 * through ParamRefIterator, which caches the iterator for the last index asked for, so the
 * predicate methods can be called one after another for the same index cheaply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using System.Xml.Schema;
using Talrotro.OfficeTools.Function.Metadata;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter
{
    public class ArgumentMapper
    {
        /// <summary>
        /// Manifest name of the embedded resource that both the constructor and FieldList open.
        /// </summary>
        private const string CONFIG_URI = "Talrotro.Excel.FormulaConverter.ArgumentMapper.xml";
        /// <summary>
        /// Reserved ParamRef key values. Each starts with an underscore followed by a letter, so
        /// MapKeyAndValue turns them into an empty key instead of searching the ParamSet for them.
        /// </summary>
        private const string AS_IS = "_as-is_";
        private const string IGNORE = "_ignore_";
        private const string FIELDS = "_fields_";
        private const string OVERRIDES = "_overrides_";
        private const string PROGID = "_progid_";
        private const string REQUIRED = "_required_";
        private const string TICKERTYPE = "_tickertype_";
        /// <summary>
        /// Positioned on the matched Report element; ParamRef children are selected relative to it.
        /// </summary>
        private readonly XPathNavigator reportNavigator;
        /// <summary>
        /// Positioned on the first ParamSet element; Param lookups in MapKeyAndValue are relative
        /// to it.
        /// </summary>
        private readonly XPathNavigator paramSetNavigator;
        /// <summary>
        /// Stays null when the report has no reportFunction attribute, which makes MapKeyAndValue
        /// skip the display mapping.
        /// </summary>
        private readonly FunctionMetadata functionMetaData = null;
        private readonly string targetFunction;
        private readonly string reportName;
        /// <summary>
        /// Both stay null unless the matching attribute is non-empty; DefaultValuePresent needs
        /// both of them.
        /// </summary>
        private readonly string defaultkey;
        private readonly string defaultval;

        /// <summary>
        /// Static cache filled on the first FieldList call and returned unchanged on every later
        /// call.
        /// </summary>
        private static List<string> ReportList;
        /// <summary>
        /// Cache used by ParamRefIterator; an index of -1 means nothing has been cached yet.
        /// </summary>
        private XPathNodeIterator currentKeyIter;
        private int currentKeyIndex = -1;

        /// <summary>
        /// Throws ArgumentException when no Report element has a name equal to the upper-cased
        /// reportName, so names in the configuration must be stored in upper case to be found.
        /// </summary>
        public ArgumentMapper(string reportName)
        {
            this.reportName = reportName;

            XPathNavigator xPathNavigator;
            // XPathDocument reads the whole stream into memory when it is built, so the navigator
            // keeps working after the stream is disposed.
            using (Stream configurationStream = EmbeddedResource.Open(typeof(ArgumentMapper).Assembly, CONFIG_URI))
            {
                // Read config and perform the mapping
                XPathDocument xPathDocument = new XPathDocument(configurationStream);
                xPathNavigator = xPathDocument.CreateNavigator();
            }

            XPathNodeIterator xPathNodeIterator = xPathNavigator.Select(string.Format("/Config/Report[@name = '{0}']", this.reportName.ToUpper()));
            if (!xPathNodeIterator.MoveNext())
            {
                throw new ArgumentException(string.Format("A converter for '{0}' was not found.", reportName));
            }

            reportNavigator = xPathNodeIterator.Current;
            string functionName = xPathNodeIterator.Current.GetAttribute("reportFunction", string.Empty);
            if (functionName.Length > 0)
            {
                functionMetaData = new FunctionMetadata(functionName);
            }
            string defkey = xPathNodeIterator.Current.GetAttribute("defaultkey", string.Empty);
            if (defkey.Length > 0)
            {
                defaultkey = defkey;
            }
            string defv = xPathNodeIterator.Current.GetAttribute("defaultval", string.Empty);
            if (defv.Length > 0)
            {
                defaultval = defv;
            }
            // Missing attribute yields an empty string here rather than null.
            targetFunction = xPathNodeIterator.Current.GetAttribute("targetFunction", string.Empty);

            // Locate Param set
            xPathNodeIterator = xPathNavigator.Select("/Config/ParamSet");
            // Only the first ParamSet element is used for key lookups.
            xPathNodeIterator.MoveNext();

            paramSetNavigator = xPathNodeIterator.Current;
        }

        /// <summary>
        /// Returns the name attribute of every Report element in the configuration. The list is
        /// built once and the same instance is returned afterwards.
        /// </summary>
        public static List<string> FieldList()
        {
            if (ReportList == null)
            {
                ReportList = new List<string>();
                XPathNodeIterator xPathNodeIterator;
                using (Stream configurationStream = EmbeddedResource.Open(typeof(ArgumentMapper).Assembly, CONFIG_URI))
                {
                    // Read config and perform the mapping
                    XPathDocument xPathDocument = new XPathDocument(configurationStream);
                    XPathNavigator xPathNavigator = xPathDocument.CreateNavigator();

                    xPathNodeIterator = xPathNavigator.Select(string.Format("/Config/Report"));
                }
                while (xPathNodeIterator.MoveNext())
                {
                    ReportList.Add(xPathNodeIterator.Current.GetAttribute("name", string.Empty));
                }
            }

            return ReportList;
        }

        // Properties


        public int ArgumentCount
        {
            // Selects the ParamRef children again on every call instead of caching the count.
            get { return reportNavigator.Select("ParamRef").Count; }
        }

        public string TargetFunction
        {
            get { return targetFunction; }
        }

        // Explicit Attributes
        public bool AttributeKeyDefer(int index)
        {
            // Only the exact value "y" defers the argument; a missing attribute or any other value
            // gives false.
            bool value = false;
            string defer = ParamRefIterator(index).Current.GetAttribute("defer", string.Empty);
            if (defer.Length > 0)
            {
                value = defer == "y";
            }
            return value;
        }

        public string AttributeForceValue(int index)
        {
            // Returns an empty string when the ParamRef has no force attribute.
            return ParamRefIterator(index).Current.GetAttribute("force", string.Empty);
        }

        /// <summary>
        /// Defaults to 1 when the attribute is absent. Int32.Parse throws FormatException for text
        /// that is not a number, and a value of 0 makes AssembleArguments emit nothing for this
        /// argument.
        /// </summary>
        public int AttributeKeyRepeatCount(int index)
        {
            string count = ParamRefIterator(index).Current.GetAttribute("repeat", string.Empty);
            if (count.Length > 0)
            {
                return Int32.Parse(count);
            }
            return 1;
        }

        public string DefaultKey
        {
            get
            {
                // Throws unless both defaultkey and defaultval were set by the constructor.
                if (!DefaultValuePresent())
                {
                    throw new InvalidOperationException("Default values are not present");
                }

                return defaultkey;
            }
        }

        
        
        public string DefaultValue
        {
            get
            {
                if (!DefaultValuePresent())
                {
                    throw new InvalidOperationException("Default values are not present");
                }
                
                return defaultval;
            }
        }

        public bool DefaultValuePresent()
        { 
            return defaultkey != null && defaultval != null;
        }

        /// <summary>
        /// Maps the ParamRef key with an empty value, so only the key translation matters here.
        /// Reserved markers come back as an empty string.
        /// </summary>
        public string GetKey(int index)
        {
            string key = AttributeKey(index);
            string value = string.Empty;

            MapKeyAndValue(ref key, ref value);
            return key;
        }

        /// <summary>
        /// Translates a standard key and value in place. The key is looked up in the ParamSet as a
        /// key attribute or a Key child, matched either as given or upper-cased, and is replaced by
        /// the Param's Name. The value is replaced by the Out of a MapValue whose In equals the
        /// upper-cased value, and is left unchanged when no MapValue matches. Throws
        /// InvalidStandardKeyException when the key is unknown.
        /// </summary>
        public void MapKeyAndValue(ref string key, ref string value)
        {
            // For example "_fields_" becomes an empty key with the value untouched, while a lone
            // "_" fails this check and is looked up like any other key.
            if (key.Length > 1 && key[0] == '_' && Char.IsLetter(key[1]))
            {
                key = string.Empty;
                return;
            }

            XPathNodeIterator xPathNodeIterator = paramSetNavigator.Select(string.Format("Param[@key='{0}' or Key='{0}' or @key='{1}' or Key='{1}']", key, key.ToUpper()));
            if (!xPathNodeIterator.MoveNext())
            {
                throw new FunctionMetadata.InvalidStandardKeyException("Param key is not pressent in Argument Mapper");
            }

            XPathNodeIterator xPathNodeIteratorParam
                = xPathNodeIterator.Current.Select("Name");
            xPathNodeIteratorParam.MoveNext();

            // The text of the first Name child becomes the output key.
            key = xPathNodeIteratorParam.Current.Value;

            // The value is upper-cased before matching, so MapValue In attributes must be upper
            // case to match.
            xPathNodeIteratorParam = xPathNodeIterator.Current.Select(String.Format("MapValue[@In='{0}']", value.ToUpper()));
            if (xPathNodeIteratorParam.MoveNext())
            {
                value = xPathNodeIteratorParam.Current.GetAttribute("Out", string.Empty);
            }

            // A report without a reportFunction attribute keeps the standard key and value.
            if (functionMetaData != null)
            {
                functionMetaData.MapStandardKeyValueToDisplay(ref key, ref value);
            }
        }

        /// <summary>
        /// Throws unless this index is the fields section. Expansion defaults to true, and only the
        /// exact value "no" turns it off.
        /// </summary>
        public bool ExpandFields(int index)
        {
            if (AttributeKey(index) != FIELDS)
            {
                throw new InvalidOperationException("Field expansion can only occur in a fields section.");
            }

            bool value = true;
            string expand = ParamRefIterator(index).Current.GetAttribute("expand", string.Empty);
            if (expand.Length > 0)
            {
                value = expand != "no";
            }
            return value;
        }

        public bool Fields(int index)
        {
            return AttributeKey(index) == FIELDS;
        }

        public bool Ignore(int index)
        {
            return AttributeKey(index) == IGNORE;
        }

        /// <summary>
        /// Returns null for any ParamRef that is not a progid marker, which lets AssembleArguments
        /// move on to its next check. For a progid marker, the source value with its quotes
        /// stripped must equal the In attribute ignoring case, so "abc" in quotes matches In="ABC"
        /// and returns Out; otherwise it throws ArgumentException.
        /// </summary>
        public string ProgIdChange(int index, string progid)
        {
            string value = null;
            if (AttributeKey(index) == PROGID)
            {
                XPathNodeIterator xPathNodeIterator = ParamRefIterator(index);
                string inVal = xPathNodeIterator.Current.GetAttribute("In", string.Empty);
                if (String.Compare(ExcelFormulaArgument.RemoveQuotesFromValue(progid), inVal, true) != 0)
                {
                    throw new ArgumentException(string.Format("Unknown progid to change '{0}'", progid));
                }
                value = xPathNodeIterator.Current.GetAttribute("Out", string.Empty);
            }
            return value;
        }

        public bool Overrides(int index)
        {
            return AttributeKey(index) == OVERRIDES;
        }

        public bool Required(int index)
        {
            return AttributeKey(index) == REQUIRED;
        }

        public bool TickerType(int index)
        {
            return AttributeKey(index) == TICKERTYPE;
        }

        private string AttributeKey(int index)
        {
            return ParamRefIterator(index).Current.GetAttribute("key", string.Empty);
        }

        /// <summary>
        /// Finds the ParamRef at a zero-based index by advancing a fresh iterator index + 1 times,
        /// so index 2 needs three successful MoveNext calls. It throws when the report defines
        /// fewer ParamRef entries, and in that case the previous cache is kept. The returned
        /// iterator is the shared cached instance, so callers read Current at once.
        /// </summary>
        private XPathNodeIterator ParamRefIterator(int index)
        {
            if (index != currentKeyIndex)
            {
                XPathNodeIterator xPathNodeIterator = reportNavigator.Select("ParamRef");
                for (int i = 0; i < index + 1; ++i)
                {
                    if (!xPathNodeIterator.MoveNext())
                    {
                        throw new ArgumentException(string.Format("Conversion for argument {0} in '{1}' is not supported.", index + 1, reportName));
                    }
                }

                currentKeyIter = xPathNodeIterator;
                currentKeyIndex = index;
            }
            return currentKeyIter;
        }
    }
}
