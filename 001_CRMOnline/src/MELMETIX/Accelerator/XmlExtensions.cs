using System.Xml;

namespace MELMETIX.Accelerator
{
    /// <summary>
    /// Builds the FetchXML in CRMServer.GenerateQuery: each Add method appends to the node it is
    /// called on.
    /// </summary>
    public static class XmlExtensions
    {
        public static XmlNode AddRootNode(this XmlDocument doc, string name)
        {
            return doc.AppendChild(doc.CreateElement(name));
        }

        public static XmlNode AddNode(this XmlNode parent, string name)
        {
            return parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }

        public static void AddAttribute(this XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }
    }
}
