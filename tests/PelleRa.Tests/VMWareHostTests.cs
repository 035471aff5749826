/*
 * Runs VMWareClient.VMWareHost against the inventory found through ESX_STANDIN_DIR. It checks the
 * connection states (Connected after Connect, Authenticated after Login, Disconnected after
 * Disconnect) and what the queries fill in: host facts, health sensors, datastores, the VM list,
 * counter definitions and counter values. Queries need an authenticated host, and LoggedIn gets
 * there with an assert on each step.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using VMWareClient;
using Xunit;

namespace PelleRa.Tests
{
    // VMWareHost against the ESX stand-in with the inventory Data/esx/esx01.test.xml
    public class VMWareHostTests
    {
        /// <summary>
        /// This host name must match an inventory entry; "esx99.test" has none, so Connect fails
        /// for it.
        /// </summary>
        private const string Server = "esx01.test";

        public VMWareHostTests()
        {
            // An environment variable is process-wide, and it is set here before any VMWareHost is
            // created.
            Environment.SetEnvironmentVariable("ESX_STANDIN_DIR", Path.Combine(HelperFixture.DataDir, "esx"));
        }

        /// <summary>
        /// Asserts the state after each step, so a failing test shows whether Connect or Login went
        /// wrong first.
        /// </summary>
        private static VMWareHost LoggedIn()
        {
            var host = new VMWareHost(Server);
            string log = "";
            host.Connect();
            Assert.Equal(ConnectionState.Connected, host.ConnectionState);
            Assert.True(host.Login("root", "Esx-Pass1", ref log));
            Assert.Equal(ConnectionState.Authenticated, host.ConnectionState);
            return host;
        }

        [Fact]
        public void HostInformationWithHealthAndDatastores()
        {
            var host = LoggedIn();
            string log = "";
            // This one call fills both the host properties and the datastore and health lists
            // checked below.
            host.QueryVariableHostInformation(ref log);

            Assert.Equal("esx01.test", host.HostName);
            Assert.Equal(20328353, host.VMWareBuild);
            Assert.Equal(65536, host.MemoryInstalledMB);
            Assert.Equal((short)10, host.NumberOfCpuCores);
            Assert.Equal("PowerEdge R640", host.SystemModel);
            Assert.Equal(new DateTime(2024, 4, 1, 8, 30, 0, DateTimeKind.Utc), host.BootTimeUTC);
            Assert.Equal("poweredOn", host.PowerState);
            Assert.Equal(20, host.CpuUsagePercentage);     // 4800 MHz of 10 x 2400 MHz
            Assert.Equal(25, host.MemoryUsagePercentage);  // 16384 MB of 65536 MB

            // Datastores keep the inventory order, and each one records the host it came from.
            Assert.Equal(new[] { "datastore1", "backup" }, host._listDatastores.Select(d => d.m_name));
            Assert.Equal(750000000000L, host._listDatastores[1].m_freeSpace);
            Assert.Equal("esx01.test", host._listDatastores[1].m_host);

            Assert.Equal(2, host._listCPUStatusInfo.Count);
            // The health lists are read through casts to concrete status classes, so their element
            // type is wider than those classes.
            Assert.Equal("DIMM A1", ((MemoryHealthStatus)host._listMemoryStatusInfo[0]).m_name);
            var storage = (StorageHealthStatus)host._listStorageStatusInfo[1];
            Assert.Equal("Controller 0 Unconfigured Disk 1 - Disk Error", storage.m_name);
            Assert.Equal("red", storage.m_status_key);
            var fan = (NumericSensorStatus)host._listNumericSensorStatus[0];
            // The fan reading is kept unscaled, with its unit modifier of -2 stored beside it.
            Assert.Equal(540000L, fan.m_curr_reading);
            Assert.Equal(-2, fan.m_unit_modifier);
            Assert.Equal("RPM", fan.m_base_units);
        }

        [Fact]
        public void VirtualMachineListCountsTheRunningOnes()
        {
            var host = LoggedIn();
            string log = "";
            host.QueryVirtualMachineInformation(ref log);

            // Both VMs are counted, the powered-off one included, but only web01 counts as
            // running.
            Assert.Equal(2, host.VirtualMachineCount);
            Assert.Equal(1, host.RunningVirtualMachineCount);
            var web = host._listVMs.Single(v => v.m_name == "web01");
            Assert.Equal(VMWareVMStatusConsts.guestState.running, web.m_guestState);
            Assert.Equal(2100, web.m_hostMemoryUsageMB);
            var db = host._listVMs.Single(v => v.m_name == "db01");
            Assert.Equal(VMWareVMStatusConsts.virtualMachinePowerState.poweredOff, db.m_powerState);
            // A powered-off VM still reports its consolidation flag.
            Assert.True(db.m_bConsolidationNeeded);
        }

        [Fact]
        public void CounterDefinitionsHoldTheHostsAndTheEightPavmCounters()
        {
            // The definitions are keyed by counter id: the host's three plus eight pavm counters.
            var defs = LoggedIn().GetLoadPerformanceCounterDefs();

            Assert.Equal(3 + 8, defs.Count);
            // 2 here is a counter id used as a key, not a position in a list.
            var usage = defs[2];
            Assert.Equal("cpu.usage.AVERAGE", usage.m_counterName);
            Assert.Equal("percent", usage.m_unit);
            Assert.Equal("CPU usage as a percentage during the interval", usage.m_description);
            Assert.Equal(8, defs.Values.Count(d => d.m_counterName.StartsWith("pavm.")));
            Assert.Equal("pavm.powerState", defs[99].m_counterName);  // custom ids follow the highest host id
        }

        [Fact]
        public void CounterValuesScalePercentAndReadPavmFromTheVM()
        {
            var host = LoggedIn();
            string err = "";
            // An unknown counter name is dropped without any error text: err stays empty and only
            // three series come back.
            var vals = host.GetVMCounterValues(new[] { "web01" }, new[] { "cpu.usage.AVERAGE", "mem.consumed.AVERAGE", "pavm.powerState", "no.such.COUNTER" }, ref err);

            Assert.Equal("", err);
            Assert.Equal(3, vals.Count);
            var usage = vals.Single(v => v.m_counterName == "cpu.usage.AVERAGE");
            Assert.Equal("web01", usage.m_vmName);
            // The value is checked as the percent 12.34 to six decimal places, keyed by its UTC
            // sample time.
            Assert.Equal(12.34, usage.m_values[new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc)], 6);
            Assert.Equal(2097152.0, vals.Single(v => v.m_counterName == "mem.consumed.AVERAGE").m_values.Values.Single());
            // pavm.powerState gives 1.0 for web01.
            Assert.Equal(1.0, vals.Single(v => v.m_counterName == "pavm.powerState").m_values.Values.Single());
        }

        [Fact]
        public void WrongPasswordIsAnAuthenticationError()
        {
            var host = new VMWareHost(Server);
            string log = "";
            host.Connect();
            // A failed login throws instead of returning false, and leaves the host in the
            // Connected state.
            Assert.Throws<AuthenticationException>(() => host.Login("root", "wrong", ref log));
            Assert.Equal(ConnectionState.Connected, host.ConnectionState);
        }

        [Fact]
        public void DisconnectAfterLoginRefusesFurtherQueries()
        {
            var host = LoggedIn();
            string log = "";
            host.Disconnect();
            Assert.Equal(ConnectionState.Disconnected, host.ConnectionState);
            // After Disconnect, queries throw InvalidOperationException, just as they do before
            // login.
            Assert.Throws<InvalidOperationException>(() => host.QueryStaticHostInformation(ref log));
        }

        [Fact]
        public void ConnectLeavesTheProcesssCertificateCheckAsItWas()
        {
            // ServicePointManager's callback is process-wide; comparing references shows Connect
            // did not leave its own callback installed.
            RemoteCertificateValidationCallback before = ServicePointManager.ServerCertificateValidationCallback;
            new VMWareHost(Server) { IgnoreCertificateErrors = true }.Connect();
            Assert.Same(before, ServicePointManager.ServerCertificateValidationCallback);
        }

        [Fact]
        public void UnknownServerFailsToConnect()
        {
            // For an unknown host the WebException comes from Connect itself.
            Assert.Throws<WebException>(() => new VMWareHost("esx99.test").Connect());
        }

        [Fact]
        public void QueryBeforeLoginIsRefused()
        {
            var host = new VMWareHost(Server);
            string log = "";
            host.Connect();
            var e = Assert.Throws<InvalidOperationException>(() => host.QueryStaticHostInformation(ref log));
            // The message names the current state, Connected.
            Assert.Contains("Connected", e.Message);
        }
    }
}
