using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ReqRespDNClient
{
    public enum eXMLArchiveMode
    {
        xamREAD,
        xamWRITE
    }

    /// <summary>
    /// The XML exchanged through the DEX slots: one element per value, &lt;TAG&gt;text&lt;/TAG&gt;, in write order.
    /// Reading takes, for each tag, the next element of that name not read yet.
    /// </summary>
    public class XMLArchive
    {
        private readonly StringBuilder m_text = new StringBuilder();
        private readonly XmlWriter m_writer;
        private XmlElement m_root;
        private readonly Dictionary<string, int> m_readCursor = new Dictionary<string, int>();

        public XMLArchive(eXMLArchiveMode mode)
        {
            if (mode == eXMLArchiveMode.xamWRITE)
                m_writer = XmlWriter.Create(m_text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true });
        }

        public bool SetXML(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<archive>" + xml + "</archive>");
                m_root = doc.DocumentElement;
                m_readCursor.Clear();
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public string GetXML()
        {
            m_writer.Flush();
            return m_text.ToString();
        }

        internal XmlWriter Writer
        {
            get { return m_writer; }
        }

        //
        // writing
        public void WriteToArchive(string tag, string val)
        {
            m_writer.WriteElementString(tag, val ?? "");
        }

        public void WriteToArchive(string tag, int val)
        {
            WriteToArchive(tag, val.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteToArchive(string tag, uint val)
        {
            WriteToArchive(tag, val.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteToArchive(string tag, long val)
        {
            WriteToArchive(tag, val.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteToArchive(string tag, double val)
        {
            WriteToArchive(tag, val.ToString("R", CultureInfo.InvariantCulture));
        }

        public void WriteToArchive(string tag, string[] vals)
        {
            m_writer.WriteStartElement(tag);
            foreach (string val in vals)
                m_writer.WriteElementString("i", val ?? "");
            m_writer.WriteEndElement();
        }

        public void WriteToArchive(string tag, Dictionary<string, string> vals)
        {
            m_writer.WriteStartElement(tag);
            foreach (KeyValuePair<string, string> pair in vals)
            {
                m_writer.WriteStartElement("e");
                m_writer.WriteAttributeString("k", pair.Key);
                m_writer.WriteString(pair.Value ?? "");
                m_writer.WriteEndElement();
            }
            m_writer.WriteEndElement();
        }

        //
        // reading
        private XmlElement NextElement(string tag)
        {
            if (m_root == null)
                return null;

            int wanted;
            m_readCursor.TryGetValue(tag, out wanted);

            int seen = 0;
            foreach (XmlNode node in m_root.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == tag && seen++ == wanted)
                {
                    m_readCursor[tag] = wanted + 1;
                    return (XmlElement)node;
                }
            }
            return null;
        }

        public bool ReadFromArchive(string tag, ref string val, string dflt)
        {
            XmlElement elem = NextElement(tag);
            val = (elem == null) ? dflt : elem.InnerText;
            return elem != null;
        }

        public bool ReadFromArchive(string tag, ref string val)
        {
            return ReadFromArchive(tag, ref val, val);
        }

        public bool ReadFromArchive(string tag, ref int val, int dflt)
        {
            XmlElement elem = NextElement(tag);
            if (elem == null || !int.TryParse(elem.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                val = dflt;
            return elem != null;
        }

        public bool ReadFromArchive(string tag, ref uint val, uint dflt)
        {
            XmlElement elem = NextElement(tag);
            if (elem == null || !uint.TryParse(elem.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                val = dflt;
            return elem != null;
        }

        public bool ReadFromArchive(string tag, ref List<string> vals)
        {
            XmlElement elem = NextElement(tag);
            if (elem == null)
                return false;

            vals = new List<string>();
            foreach (XmlNode node in elem.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && node.Name == "i")
                    vals.Add(node.InnerText);
            }
            return true;
        }
    }

    /// <summary>
    /// Opens &lt;name&gt; in the archive; the values written until Dispose go inside it.
    /// </summary>
    public sealed class XMLStartElement : IDisposable
    {
        private XMLArchive m_archive;

        public XMLStartElement(XMLArchive archive, string elementName)
        {
            m_archive = archive;
            m_archive.Writer.WriteStartElement(elementName);
        }

        public void Dispose()
        {
            if (m_archive != null)
                m_archive.Writer.WriteEndElement();
            m_archive = null;
        }
    }
}
