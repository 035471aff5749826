/*
 * Runs the helper's Azure commands (verify, resource list, metric list, metric values) with
 * tenant, client and client-secret sign-in, and checks the slots they fill. The constructor stops
 * every test unless https_proxy or HTTPS_PROXY is set. Most commands take dash options; metric
 * values instead reads its whole request from an XMLArchive stored in a slot named by -DEXIDIN,
 * and answers in the slot named by RETDEXID. Slot wraps a slot's sibling elements in <r> so they
 * can be parsed and queried.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using ReqRespDNClient;
using Xunit;

namespace PelleRa.Tests
{
    // the Azure jobs through the helper, against the Azure stand-in (stubs/azure) reached through https_proxy;
    // ids, secrets and values are those of Data/azure/inventory.json
    [Collection("PelleRa")]
    public class AzureJobTests
    {
        private const string Tenant = "6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7";
        private const string Client = "0a1b2c3d-1111-4222-8333-944455566677";
        private const string Secret = "Sv3~cret.Value-01";
        private const string Sub = "9e8d7c6b-5a49-4382-a716-151413121110";
        /// <summary>
        /// Full resource id of the VM; the metric commands get it as RESID, and the resource list
        /// must contain it.
        /// </summary>
        private const string Vm = "/subscriptions/" + Sub + "/resourceGroups/rg-web/providers/Microsoft.Compute/virtualMachines/vm-web-01";
        private const string Creds = "-TENTANTID=" + Tenant + " -CLIENTID=" + Client + " -CLIENTSECRET=" + Secret;

        private readonly HelperFixture m_fx;

        public AzureJobTests(HelperFixture fx)
        {
            // The lowercase name is checked first and the uppercase one is the fallback.
            string proxy = Environment.GetEnvironmentVariable("https_proxy") ?? Environment.GetEnvironmentVariable("HTTPS_PROXY");
            Assert.False(string.IsNullOrEmpty(proxy),
                "https_proxy is not set: start stubs/azure/azure_standin.py and point https_proxy at it (see README), or these tests would call real Azure");
            m_fx = fx;
        }

        private XElement Slot(string dexID)
        {
            string text = m_fx.Server.GetSlot(dexID);
            // Needed because "<r>" + null would parse as an empty element and hide a missing slot.
            Assert.NotNull(text);
            return XElement.Parse("<r>" + text + "</r>");
        }

        private XElement MetricValues(string dexID, params string[] counters)
        {
            // Request fields in write order: credentials, RESID, the counter count, one
            // CNTR/PER/DIM triple per counter, then RETDEXID.
            XMLArchive ar = new XMLArchive(eXMLArchiveMode.xamWRITE);
            ar.WriteToArchive("TENANTID", Tenant);
            ar.WriteToArchive("CLIENTID", Client);
            ar.WriteToArchive("CLIENTSECRET", Secret);
            ar.WriteToArchive("RESID", Vm);
            ar.WriteToArchive("COUNTERS-COUNT", counters.Length);
            foreach (string counter in counters)
            {
                // For example, "Disk Read Bytes|LUN=0" gives CNTR "Disk Read Bytes" and DIM
                // "LUN=0"; text with no '|' gives DIM "".
                string[] parts = counter.Split('|');
                ar.WriteToArchive("CNTR", parts[0]);
                // Every counter asks for the one-minute grain.
                ar.WriteToArchive("PER", "PT1M");
                ar.WriteToArchive("DIM", parts.Length > 1 ? parts[1] : "");
            }
            ar.WriteToArchive("RETDEXID", dexID + "-ret");
            m_fx.Server.SetSlot(dexID, ar.GetXML());
            Assert.Equal(0u, m_fx.Host.Run("AZUREGET_METRIC_VALS|-DEXIDIN=" + dexID));
            // The answer is in the slot named dexID + "-ret", as written into RETDEXID above.
            return Slot(dexID + "-ret");
        }

        [Fact]
        public void VerifySignsIn()
        {
            // A successful sign-in leaves the error slot unwritten.
            Assert.Equal(0u, m_fx.Host.Run("AZUREVERIFY|" + Creds + " -ERRDEXID=azv-err"));
            Assert.Null(m_fx.Server.GetSlot("azv-err"));
        }

        [Fact]
        public void VerifyWithAWrongSecretAnswersOneAndTheSignInError()
        {
            // a client of its own: a token pooled for the other client would be taken whatever the secret
            Assert.Equal(1u, m_fx.Host.Run("AZUREVERIFY|-TENTANTID=" + Tenant + " -CLIENTID=0a1b2c3d-2222-4222-8333-944455566677" +
                                           " -CLIENTSECRET=wrong -ERRDEXID=azv-bad"));
            // The error slot carries the sign-in service's error text.
            Assert.Contains("AADSTS7000215: Invalid client secret", m_fx.Server.GetSlot("azv-bad"));
        }

        [Fact]
        public void ResourceListNamesEveryResourceWithItsGroupAndSubscription()
        {
            Assert.Equal(0u, m_fx.Host.Run("AZUREGETRESOURCELIST|" + Creds + " -ERRDEXID=azr-err -DATADEXID=azr"));
            XElement r = Slot("azr");
            // Resources come back as seven parallel lists of elements, one per tag; the i-th
            // element of each tag belongs to the i-th resource.
            Assert.Equal("3", (string)r.Element("rcount"));
            string[] tags = { "id", "kind", "name", "loc", "group", "subID", "subName" };
            // Builds row i by joining the i-th value of every tag with ';'.
            string[] rows = Enumerable.Range(0, 3)
                .Select(i => string.Join(";", tags.Select(t => (string)r.Elements(t).ElementAt(i)))).ToArray();
            // The VM has an empty kind, which gives the ";;" after its id.
            Assert.Contains(Vm + ";;vm-web-01;East US;rg-web;" + Sub + ";Monitoring Test", rows);
            Assert.Contains("/subscriptions/" + Sub + "/resourceGroups/rg-data/providers/Microsoft.Sql/servers/sql-data-01;v12.0;sql-data-01;" +
                            "West Europe;rg-data;" + Sub + ";Monitoring Test", rows);
            Assert.Null(m_fx.Server.GetSlot("azr-err"));
        }

        [Fact]
        public void MetricListGivesGrainAndDimensionValuesAndLeavesOutDimensionsNoneKnown()
        {
            Assert.Equal(0u, m_fx.Host.Run("AZUREGET_METRICSLIST|" + Creds + " -ERRDEXID=azm-err -DATADEXID=azm -RESID=" + Vm));
            XElement r = Slot("azm");
            Assert.Equal("3", (string)r.Element("count"));
            // Names come in the order returned; desc, unit and smPer are checked only for the
            // first metric, since Element returns the first match.
            Assert.Equal(new[] { "Percentage CPU", "Disk Read Bytes", "Available Memory Bytes" }, r.Elements("name").Select(e => (string)e));
            Assert.Equal("The percentage of allocated compute units in use.", (string)r.Element("desc"));
            Assert.Equal("Percent", (string)r.Element("unit"));
            Assert.Equal("PT1M", (string)r.Element("smPer"));
            // Only Disk Read Bytes reports a dimension, and the single key/vals pair belongs to
            // it.
            Assert.Equal(new[] { "0", "1", "0" }, r.Elements("dimCount").Select(e => (string)e));
            Assert.Equal("LUN", (string)r.Element("key"));
            Assert.Equal(new[] { "0", "1" }, r.Element("vals").Elements("i").Select(e => (string)e));
        }

        [Fact]
        public void MetricValuesGiveTheLatestValuePerMetricAndDimension()
        {
            // Percentage CPU's newest minute has no value yet: its point holds only the timeStamp
            XElement r = MetricValues("azval", "percentage cpu", "Disk Read Bytes|LUN=0", "Disk Read Bytes|LUN=1");
            // A dimensioned counter's key is "Name(DIM)", e.g. "Disk Read Bytes(LUN=0)".
            var vals = r.Element("vals").Elements("e").ToDictionary(e => (string)e.Attribute("k"), e => (string)e);
            Assert.Equal(3, vals.Count);
            Assert.Equal("14.5", vals["percentage cpu"]);
            Assert.Equal("200", vals["Disk Read Bytes(LUN=0)"]);
            Assert.Equal("400", vals["Disk Read Bytes(LUN=1)"]);
        }

        [Fact]
        public void MetricValuesSkipABadDimensionAndAnswerErrWithoutData()
        {
            // The "nodim" DIM is logged as bad and that counter drops out, while Percentage CPU
            // still answers.
            XElement r = MetricValues("azbad", "Percentage CPU", "Disk Read Bytes|nodim");
            Assert.Equal(new[] { "Percentage CPU" }, r.Element("vals").Elements("e").Select(e => (string)e.Attribute("k")));
            Assert.True(m_fx.LogHas("BAD DIMENSION FORMAT: nodim"));

            r = MetricValues("aznone", "Available Memory Bytes");
            // A metric with no data writes no vals element, only ERR.
            Assert.Null(r.Element("vals"));
            Assert.Equal("No data available from Azure for the past hour", (string)r.Element("ERR"));
        }
    }
}
