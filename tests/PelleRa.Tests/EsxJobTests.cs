/*
 * Sends the helper's ESX commands with server, user and password options and parses the slot each
 * one writes. ESX_VERIFY exits 0 even when the connection or login fails, and reports the outcome
 * in ERRID, ERRINFO and RES elements. FULLESX and the VM counter commands take a -CID; a second
 * FULLESX call with the same CID reuses that connection unless -SKIPCACHE is given, and each test
 * uses a CID of its own. ESX_GET_VM_COUNTER_VALS reads its VM and counter lists from its -DEXID
 * slot and answers in that id plus "-RET".
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PelleRa.Tests
{
    // The ESX commands sent through the helper against the ESX stand-in's inventory Data/esx/esx01.test.xml
    [Collection("PelleRa")]
    public class EsxJobTests
    {
        private const string Login = "-SERVER=esx01.test -USER=root -PW=Esx-Pass1";
        private readonly HelperFixture m_fx;

        public EsxJobTests(HelperFixture fx)
        {
            m_fx = fx;
        }

        /// <summary>
        /// A slot holds sibling elements with no single root, so they are wrapped in &lt;r&gt;.
        /// </summary>
        private XElement Slot(string dexID)
        {
            return XElement.Parse("<r>" + m_fx.Server.GetSlot(dexID) + "</r>");
        }

        [Fact]
        public void VerifyConnectGivesResOneForAKnownServerAndErrIdOneForAnUnknown()
        {
            Assert.Equal(0u, m_fx.Host.Run("ESX_VERIFY|-INFO=CONNECT -SERVER=esx01.test -DEXID=ev-known"));
            // A known server writes only RES, with no error elements.
            Assert.Equal("<RES>1</RES>", m_fx.Server.GetSlot("ev-known"));

            // An unknown server still exits 0; the failure shows only in the slot.
            Assert.Equal(0u, m_fx.Host.Run("ESX_VERIFY|-INFO=CONNECT -SERVER=nosuch.test -DEXID=ev-unknown"));
            XElement r = Slot("ev-unknown");
            Assert.Equal("1", (string)r.Element("ERRID"));
            Assert.StartsWith("Failed to make ESX connection to nosuch.test.", (string)r.Element("ERRINFO"));
            Assert.Equal("0", (string)r.Element("RES"));
        }

        [Fact]
        public void VerifyAuthGivesOkAndForAWrongPasswordErrIdTwoWithTheMessage()
        {
            // Only the slot is checked here, not the exit code.
            m_fx.Host.Run("ESX_VERIFY|-INFO=AUTH " + Login + " -DEXID=ea-ok");
            Assert.Equal("<ERRID>0</ERRID><ERRINFO>OK</ERRINFO>", m_fx.Server.GetSlot("ea-ok"));

            m_fx.Host.Run("ESX_VERIFY|-INFO=AUTH -SERVER=esx01.test -USER=root -PW=wrong -DEXID=ea-bad");
            XElement r = Slot("ea-bad");
            Assert.Equal("2", (string)r.Element("ERRID"));
            Assert.Equal("Failed to login to ESX server esx01.test as root. Username or password incorrect.", (string)r.Element("ERRINFO"));
        }

        [Fact]
        public void FullEsxGivesHostHealthSensorsAndDatastoresAndReusesTheConnectionOfItsCid()
        {
            // Login options plus CID 101, which the second call below reuses.
            Assert.Equal(0u, m_fx.Host.Run("FULLESX|" + Login + " -CID=101 -DEXID=fe-1"));
            XElement r = Slot("fe-1");
            Assert.Equal("2400", (string)r.Element("_cpuMhz"));
            Assert.Equal("65536", (string)r.Element("_memoryInstalledMB"));
            Assert.Equal("2021-10-05T00:00:00", (string)r.Element("_biosRreleaseDate"));
            Assert.Equal("25", (string)r.Element("_memoryUsagePercentage"));
            Assert.Equal("2", (string)r.Element("_virtualMachineCount"));
            Assert.Equal("1", (string)r.Element("_runningVirtualMachineCount"));
            Assert.Equal("2", (string)r.Element("CPUStatusCount"));
            Assert.Equal("1", (string)r.Element("MemoryStatusCount"));
            // the unconfigured disk in error is neither counted nor written
            Assert.Equal("2", (string)r.Element("StorageStatusCount"));
            Assert.Equal(new[] { "Disk 0 on Controller 0 - Online", "Disk 2 on Controller 0 - Disk Error" },
                r.Elements("Obj-StorageHealth").Select(e => (string)e.Element("m_name")));
            Assert.Equal("2", (string)r.Element("SensorCount"));
            // Element returns the first sensor, so this is that sensor's reading.
            Assert.Equal("540000", (string)r.Element("Obj-Sensor").Element("m_curr_reading"));
            Assert.Equal(new[] { "datastore1", "backup" }, r.Elements("Obj-Datastore").Select(e => (string)e.Element("m_name")));

            Assert.Equal(0u, m_fx.Host.Run("FULLESX|" + Login + " -CID=101 -DEXID=fe-2"));
            // The second call with the same CID logs the cache hit and writes exactly the same
            // slot text.
            Assert.True(m_fx.LogHas("HandleGetFullESXInfo - using cached connection"));
            Assert.Equal(m_fx.Server.GetSlot("fe-1"), m_fx.Server.GetSlot("fe-2"));

            // SKIPCACHE makes a new connection, so its wrong password fails although CID 101's cached one is logged in
            m_fx.Host.Run("FULLESX|-SERVER=esx01.test -USER=root -PW=wrong -CID=101 -SKIPCACHE=1 -DEXID=fe-3");
            // ERRID 2, the same value a wrong password gives in ESX_VERIFY.
            Assert.Equal("2", (string)Slot("fe-3").Element("ERRID"));
        }

        [Fact]
        public void VmCountersGivesTheCountersOfARunningVmWithEveryVmOfTheHostAsInstances()
        {
            Assert.Equal(0u, m_fx.Host.Run("ESX_GET_VM_COUNTERS|" + Login + " -CID=102 -DEXID=vc-1"));
            XElement r = Slot("vc-1");
            // the eight pavm counters, then the two with a sample for web01 (cpu.ready has none)
            Assert.Equal("10", (string)r.Element("perfCount"));
            Assert.Equal("pavm.powerState", (string)r.Element("counter0"));
            // Index 8 is the first counter after the eight pavm ones at indexes 0 to 7.
            Assert.Equal("cpu.usage.AVERAGE", (string)r.Element("counter8"));
            Assert.Equal("CPU usage as a percentage during the interval", (string)r.Element("desc8"));
            // The instance list names both VMs, not only the running web01.
            Assert.Equal(new[] { "web01", "db01" }, r.Element("instances8").Elements("i").Select(e => (string)e));
        }

        [Fact]
        public void VmCounterValsGivesAValuePerVmAndCounterInTheRetSlot()
        {
            // First line: VMs, comma separated; second line: counters.
            m_fx.Server.SetSlot("vv-1", "web01,db01\ncpu.usage.AVERAGE,pavm.powerState");
            Assert.Equal(0u, m_fx.Host.Run("ESX_GET_VM_COUNTER_VALS|" + Login + " -CID=103 -DEXID=vv-1"));
            // Three values, not four: cpu.usage.AVERAGE answers only for web01, and the powerState
            // entries come first although the input lists that counter second.
            Assert.Equal("<count>3</count>" +
                "<VAL0>1</VAL0><VM0>web01</VM0><COUNTER0>pavm.powerState</COUNTER0>" +
                "<VAL1>2</VAL1><VM1>db01</VM1><COUNTER1>pavm.powerState</COUNTER1>" +
                "<VAL2>12.34</VAL2><VM2>web01</VM2><COUNTER2>cpu.usage.AVERAGE</COUNTER2>", m_fx.Server.GetSlot("vv-1-RET"));
        }
    }
}
