using System;
using System.Xml;
using Talrotro.Util;

namespace Talrotro.OfficeTools.Function.Metadata
{
    /// <summary>
    /// The parameters one function shows: maps a standard parameter name, and a standard value
    /// where the function lists one, to what the function displays.
    /// </summary>
    public class FunctionMetadata
    {
        private const string METADATA_URI = "Talrotro.OfficeTools.Function.Metadata.FunctionMetadata.xml";

        private static readonly XmlDocument Metadata = EmbeddedResource.LoadXml(typeof(FunctionMetadata).Assembly, METADATA_URI);

        private readonly string functionName;

        public FunctionMetadata(string functionName)
        {
            this.functionName = functionName;
        }

        /// <summary>
        /// A key the function doesn't list throws InvalidStandardKeyException; a value it doesn't
        /// list stays as it is.
        /// </summary>
        public void MapStandardKeyValueToDisplay(ref string key, ref string value)
        {
            XmlNode param = Metadata.SelectSingleNode(string.Format("/Functions/Function[@name='{0}']/Param[@key='{1}']", functionName, key));
            if (param == null)
            {
                throw new InvalidStandardKeyException(string.Format("'{0}' is not a parameter of {1}.", key, functionName));
            }
            key = param.Attributes["display"].Value;

            XmlNode mappedValue = param.SelectSingleNode(string.Format("Value[@standard='{0}']", value));
            if (mappedValue != null)
            {
                value = mappedValue.Attributes["display"].Value;
            }
        }

        /// <summary>
        /// A standard parameter name that is unknown.
        /// </summary>
        public class InvalidStandardKeyException : Exception
        {
            public InvalidStandardKeyException(string message)
                : base(message)
            {
            }
        }
    }
}
