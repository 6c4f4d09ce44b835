using System.Xml;
using Britevex.Core;

namespace Britevex.Post.Filters.Xml
{
    /// <summary>
    /// Kinds of XML package, with Unknown for anything that is not an exchange package.
    /// </summary>
    public enum XmlPackageType
    {
        Unknown,
        Utd,
        UtdApperak
    }

    /// <summary>
    /// Tells the kind of an XML package by its root element: PACKAGE (a document or a REPLY receipt)
    /// or APPERAK (an EDO notice). Nothing past the root is read.
    /// </summary>
    public class XmlPackageTypeRecognizer : Singleton<XmlPackageTypeRecognizer>
    {
        private XmlPackageTypeRecognizer()
        {
        }

        public XmlPackageType RecognizePackage(string path)
        {
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                try
                {
                    if (reader.MoveToContent() != XmlNodeType.Element)
                        return XmlPackageType.Unknown;
                }
                catch (XmlException)
                {
                    return XmlPackageType.Unknown;
                }
                switch (reader.Name)
                {
                    case XmlFilterDocument.TagPackage:
                        return XmlPackageType.Utd;
                    case XmlFilterDocument.TagApperak:
                        return XmlPackageType.UtdApperak;
                    default:
                        return XmlPackageType.Unknown;
                }
            }
        }
    }
}
