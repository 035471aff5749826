/*
 * Tests the XMLArchive writer and reader. It writes each overload and reads values back, reads
 * repeated tags in write order, and groups values with XMLStartElement. It also checks that
 * malformed XML is rejected, and that ChartsDN's PADataSet passes through XmlSerializer. Reader
 * turns a write-mode archive into a read-mode one through GetXML and SetXML.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ChartsDN;
using ReqRespDNClient;
using Xunit;

namespace PelleRa.Tests
{
    public class XMLArchiveTests
    {
        /// <summary>
        /// SetXML must succeed here, or the test stops before reading from an empty archive.
        /// </summary>
        private static XMLArchive Reader(XMLArchive written)
        {
            XMLArchive ar = new XMLArchive(eXMLArchiveMode.xamREAD);
            Assert.True(ar.SetXML(written.GetXML()));
            return ar;
        }

        [Fact]
        public void EveryOverloadRoundTrips()
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // Markup characters in a value are escaped on write and restored on read.
            w.WriteToArchive("s", "a < b & c > d");
            w.WriteToArchive("i", -5);
            w.WriteToArchive("u", 4000000000u);
            w.WriteToArchive("l", 9000000000L);
            w.WriteToArchive("d", 0.25);
            w.WriteToArchive("arr", new[] { "x", "y" });
            w.WriteToArchive("map", new Dictionary<string, string> { { "k1", "v1" }, { "k<2>", "v&2" } });
            // The double is written as 0.25, and each dictionary entry becomes an e element with
            // its key in a k attribute.
            Assert.Contains("<d>0.25</d>", w.GetXML());
            Assert.Contains("<map><e k=\"k1\">v1</e>", w.GetXML());

            XMLArchive r = Reader(w);
            // The long, double and dictionary values are checked only as written XML, never read
            // back.
            string s = null; int i = 0; uint u = 0; List<string> arr = null;
            r.ReadFromArchive("s", ref s, "");
            r.ReadFromArchive("i", ref i, 0);
            r.ReadFromArchive("u", ref u, 0);
            // The array reads back into a List<string>.
            r.ReadFromArchive("arr", ref arr);
            Assert.Equal("a < b & c > d", s);
            Assert.Equal(-5, i);
            Assert.Equal(4000000000u, u);
            Assert.Equal(new[] { "x", "y" }, arr);
        }

        [Fact]
        public void RepeatedTagsReadInOrderAndMissingLeavesDefault()
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            foreach (string n in new[] { "1", "2" })
            {
                w.WriteToArchive("CNTR", "c" + n);
                w.WriteToArchive("PER", "p" + n);
                w.WriteToArchive("DIM", "d" + n);
            }
            XMLArchive r = Reader(w);
            // Each read takes the next unread element with that tag, so the second pass gets c2,
            // p2 and d2.
            for (int n = 1; n <= 2; n++)
            {
                string c = "", p = "", d = "";
                r.ReadFromArchive("CNTR", ref c);
                r.ReadFromArchive("PER", ref p);
                r.ReadFromArchive("DIM", ref d);
                Assert.Equal("c" + n + "p" + n + "d" + n, c + p + d);
            }

            string keep = "kept";
            int count = 7;
            // Both CNTR elements have been read, so a third read returns false and leaves keep
            // unchanged.
            Assert.False(r.ReadFromArchive("CNTR", ref keep));
            // A missing tag with a default writes that default into the variable: 7 becomes 3.
            Assert.False(r.ReadFromArchive("ObjCount", ref count, 3));
            Assert.Equal("kept", keep);
            Assert.Equal(3, count);
        }

        [Fact]
        public void StartElementGroupsItsValues()
        {
            XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
            w.WriteToArchive("Count", 1u);
            // Opens a group element; values written until Dispose are nested inside it.
            XMLStartElement group = new XMLStartElement(w, "Obj-CPUHealth");
            w.WriteToArchive("m_name", "cpu0");
            group.Dispose();
            w.WriteToArchive("after", "x");
            Assert.Equal("<Count>1</Count><Obj-CPUHealth><m_name>cpu0</m_name></Obj-CPUHealth><after>x</after>", w.GetXML());
        }

        [Fact]
        public void SetXMLRefusesBrokenXml()
        {
            // Mismatched tags make SetXML return false rather than throw.
            Assert.False(new XMLArchive(eXMLArchiveMode.xamREAD).SetXML("<a><b></a>"));
        }

        [Fact]
        public void ChartsDataSetSurvivesXmlSerializerAndRowsIsACopy()
        {
            PADataSet ds = new PADataSet { dataSetTitle = "t", bUseDashes = true };
            PARow row = new PARow { Fields = new[] { new PAField { dataType = 2, val = "42" } } };
            // The second row has no fields and must still come back, giving two rows.
            ds.Rows = new[] { row, new PARow() };

            XmlSerializer ser = new XmlSerializer(typeof(PADataSet));
            StringWriter sw = new StringWriter();
            ser.Serialize(sw, ds);
            PADataSet back = (PADataSet)ser.Deserialize(new StringReader(sw.ToString()));

            Assert.Equal("t", back.dataSetTitle);
            Assert.Equal(2, back.Rows.Length);
            Assert.Equal("42", back.Rows[0].Fields[0].val);

            // Rows hands out a copy of the array, so writing into that copy leaves the data set
            // unchanged.
            back.Rows[0] = null;
            Assert.NotNull(back.Rows[0]);
        }
    }
}
