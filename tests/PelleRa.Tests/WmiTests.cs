using System;
using System.IO;
using GARTAZO;
using PAHost;
using ReqRespDNClient;
using Xunit;

namespace PelleRa.Tests
{
    // The WMI command (GARTAZO.GetWMI) against the WMI stand-in's repository in Data/wmi
    [Collection("Request statics")]
    public class WmiTests : IDisposable
    {
        private readonly CentralServer m_server = new CentralServer();

        public WmiTests()
        {
            Request.sHostServer = "127.0.0.1";
            Request.sPort = (ushort)m_server.Port;
            // This variable is process-wide and is set before each test, so GetWMI finds its
            // repository.
            Environment.SetEnvironmentVariable("WMI_STANDIN_DIR", Path.Combine(HelperFixture.DataDir, "wmi"));
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        // objects: OBJ, REQ, then its PROP list, for each requested object
        private string Run(string computer, string user, string password, params object[] objects)
        {
            XMLArchive ar = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // Integer division: items are taken in threes, and any leftover items are ignored;
            // three items give ObjCount 1.
            ar.WriteToArchive("ObjCount", objects.Length / 3);
            for (int i = 0; i < objects.Length / 3; i++)
            {
                ar.WriteToArchive("OBJ" + i, (string)objects[3 * i]);
                ar.WriteToArchive("REQ" + i, (string)objects[3 * i + 1]);
                // The property list is written as a string array, one element per property.
                ar.WriteToArchive("PROP" + i, (string[])objects[3 * i + 2]);
            }
            // Slot content is computer, user, password and the archive XML joined by \x01, the
            // same layout WmiJobTests puts in its slot.
            m_server.SetSlot("7", string.Join("\x01", computer, user, password, ar.GetXML()));
            new GetWMI().HandleWMIRequest("7");
            return m_server.GetSlot("7-RET");
        }

        [Fact]
        public void ClassAndQueryRequestsGiveOneRecordPerInstance()
        {
            // A query request uses "S" and names its instances by the query text plus an index, so
            // the two matching rows come back as query0 and query1.
            const string query = "SELECT Name, ProcessId FROM Win32_Process WHERE Name = 'SVCHOST.EXE'";
            // The computer and user are written in different case from the other tests and still
            // succeed.
            string reply = Run("WINSRV1", "lab\\monitor", "s3cret",
                "Win32_OperatingSystem", "P", new[] { "Caption", "Version" },
                query, "S", new[] { "ProcessId" });
            Assert.Equal("Win32_OperatingSystem0\u0001Caption\u0002Microsoft Windows Server 2019 Standard\u0003Version\u000210.0.17763\u0003\u0004" +
                query + "0\u0001ProcessId\u0002812\u0003\u0004" + query + "1\u0001ProcessId\u00021024\u0003\u0004", reply);
        }

        [Fact]
        public void MissingPropertyGivesErrorRecordAndTheOthersStillCome()
        {
            // A failed property becomes an ERR0 record placed between the good pairs, and Version
            // still follows it.
            string reply = Run("winsrv1", "LAB\\monitor", "s3cret", "Win32_OperatingSystem", "P", new[] { "Caption", "NoSuchProp", "Version" });
            Assert.StartsWith("Win32_OperatingSystem0\u0001Caption\u0002Microsoft Windows Server 2019 Standard\u0003ERR0\u0001MSG\u0002Exception at", reply);
            Assert.Contains("Getting property value Win32_OperatingSystem:NoSuchProp.", reply);
            Assert.Contains("Msg=Not found", reply);
            Assert.EndsWith("\u0004Version\u000210.0.17763\u0003\u0004", reply);
        }

        [Fact]
        public void MethodPropertyGivesItsOutValues()
        {
            // the count gives the argument array's length; InvokeMethod writes the out-values into it
            const string query = "SELECT * FROM Win32_Process WHERE ProcessId = 812";
            // The value comes back as an XML fragment of numbered elements, one per out-value.
            string reply = Run("winsrv1", "LAB\\monitor", "s3cret", query, "S", new[] { "GetOwner:0:User:Domain" });
            Assert.Equal(query + "0\u0001GetOwner:0:User:Domain\u0002<v0>NETWORK SERVICE</v0><v1>NT AUTHORITY</v1>\u0003\u0004", reply);
        }

        [Fact]
        public void QueryWithNoRowsGivesNoObjects()
        {
            string reply = Run("winsrv1", "LAB\\monitor", "s3cret", "SELECT * FROM Win32_Service WHERE Name = 'NoSuchService'", "S", new[] { "Name" });
            // An empty result gives a single NOOBJS record rather than an empty reply.
            Assert.Equal("NOOBJS\u0001MSG\u0002No objects returned from request\u0003\u0004", reply);
        }

        [Fact]
        public void UnknownComputerFailsOverToWsManAndRepliesItsFailure()
        {
            // WMI cannot connect; WS-Man (the real package, without its native libmi here) fails too and its record replaces WMI's
            string reply = Run("nosuchhost", "LAB\\monitor", "s3cret", "Win32_OperatingSystem", "P", new[] { "Caption" });
            // The reply starts with the WS-Man ERR0 record, which names the computer and WS-MAN
            // and says nothing of WMI.
            Assert.StartsWith("ERR0\u0001MSG\u0002Exception at", reply);
            Assert.Contains("Computer=nosuchhost", reply);
            Assert.Contains("for WS-MAN", reply);
            Assert.DoesNotContain("via WMI", reply);
        }
    }
}
