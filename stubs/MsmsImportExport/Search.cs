// Stand-in for the host application's import library: XML reading and mass tolerances.
using System;
using System.IO;
using System.Xml;

namespace Nonlinear.Lcms.Search
{
    public interface IMassTolerance
    {
    }

    public enum Unit
    {
        DaltonMassUnit,
        PercentMassErrorUnit,
        PartsPerMillion
    }

    /// <summary>
    /// Walks the start elements of a document, or of one element's subtree, forward only.
    /// </summary>
    public class XmlReaderHelper : IDisposable
    {
        private int lastLine = -1;
        private int lastPosition = -1;

        public XmlReaderHelper(Stream stream, XmlNameTable nameTable, bool closeInput)
            : this(XmlReader.Create(stream, new XmlReaderSettings { NameTable = nameTable, CloseInput = closeInput }))
        {
        }

        private XmlReaderHelper(XmlReader reader)
        {
            Reader = reader;
        }

        public XmlReader Reader { get; private set; }

        /// <summary>
        /// The local name, atomised in the reader's name table, so it can be compared by reference.
        /// </summary>
        public object LocalNameObject
        {
            get { return Reader.LocalName; }
        }

        /// <summary>
        /// Moves to the next start element and returns false at the end. A start element that the
        /// reader reached since the last call, as a ReadElementContentAs... leaves it on unindented
        /// XML, is the next one and is not skipped.
        /// </summary>
        public bool ReadToNextStartElement()
        {
            var lineInfo = (IXmlLineInfo)Reader;
            var reached = Reader.NodeType == XmlNodeType.Element &&
                          (lineInfo.LineNumber != lastLine || lineInfo.LinePosition != lastPosition);
            while (!reached)
            {
                if (!Reader.Read())
                {
                    return false;
                }
                reached = Reader.NodeType == XmlNodeType.Element;
            }
            lastLine = lineInfo.LineNumber;
            lastPosition = lineInfo.LinePosition;
            return true;
        }

        /// <summary>
        /// A helper over the current element's subtree, standing on that element; disposing it
        /// leaves this reader on the element's end.
        /// </summary>
        public XmlReaderHelper ReadSubtree()
        {
            var subtree = new XmlReaderHelper(Reader.ReadSubtree());
            subtree.ReadToNextStartElement();
            return subtree;
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
