/*
 * Opens a manifest resource by its exact name, and LoadXml parses one into an XmlDocument through
 * Open, so the null check guards both paths and Load never sees a null stream.
 */
using System.IO;
using System.Reflection;
using System.Xml;

namespace Talrotro.Util
{
    /// <summary>
    /// Reads an assembly's manifest resources; a missing one throws FileNotFoundException.
    /// </summary>
    public static class EmbeddedResource
    {
        public static Stream Open(Assembly assembly, string name)
        {
            Stream stream = assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                throw new FileNotFoundException(string.Format("The resource '{0}' is not embedded in {1}.", name, assembly.GetName().Name), name);
            }
            return stream;
        }

        public static XmlDocument LoadXml(Assembly assembly, string name)
        {
            XmlDocument document = new XmlDocument();
            // The using block disposes the stream once Load has read it, even when Load throws.
            using (Stream stream = Open(assembly, name))
            {
                document.Load(stream);
            }
            return document;
        }
    }
}
