using Xunit;

namespace PelleRa.Tests
{
    // The WMI command sent through the helper against the WMI stand-in's repository Data/wmi/winsrv1.xml
    [Collection("PelleRa")]
    public class WmiJobTests
    {
        private readonly HelperFixture m_fx;

        public WmiJobTests(HelperFixture fx)
        {
            m_fx = fx;
        }

        [Fact]
        public void WmiAnswersTheRequestArchiveFromItsDexSlotInTheRetSlot()
        {
            m_fx.Server.SetSlot("wmi-1", "winsrv1\u0001LAB\\monitor\u0001s3cret\u0001" +
                "<ObjCount>1</ObjCount><OBJ0>Win32_Service</OBJ0><REQ0>P</REQ0><PROP0><i>Name</i><i>State</i></PROP0>");
            // The command returns 0; each instance comes back as one record named by its class and
            // index, holding name and value pairs.
            Assert.Equal(0u, m_fx.Host.Run("WMI|-DEXID=wmi-1"));
            Assert.Equal("Win32_Service0\u0001Name\u0002W32Time\u0003State\u0002Running\u0003\u0004" +
                "Win32_Service1\u0001Name\u0002Spooler\u0003State\u0002Stopped\u0003\u0004", m_fx.Server.GetSlot("wmi-1-RET"));
        }
    }
}
