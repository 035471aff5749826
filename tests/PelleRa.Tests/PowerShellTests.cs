/*
 * Runs the helper's PowerShell commands end to end. Each test first writes a script archive into a
 * data-exchange slot on the fixture's server. It then runs a command that names that slot with
 * -DEXID, and checks the returned code and the archive read back from the same slot with "-RET"
 * appended. Each test uses its own slot id, so results from different tests never share a slot.
 */
using ReqRespDNClient;
using Xunit;

namespace PelleRa.Tests
{
    [Collection("PelleRa")]
    public class PowerShellTests
    {
        private readonly HelperFixture m_fx;

        public PowerShellTests(HelperFixture fx)
        {
            m_fx = fx;
        }

        /// <summary>
        /// Writes SCRIPT, ARGS and TIMEOUT into one write-mode archive and stores its XML as the
        /// whole content of the slot, replacing anything put there earlier under the same id.
        /// </summary>
        private void PutScript(string dexID, string script, string args, int timeout)
        {
            XMLArchive ar = new XMLArchive(eXMLArchiveMode.xamWRITE);
            ar.WriteToArchive("SCRIPT", script);
            ar.WriteToArchive("ARGS", args);
            ar.WriteToArchive("TIMEOUT", timeout);
            m_fx.Server.SetSlot(dexID, ar.GetXML());
        }

        /// <summary>
        /// The assert fails the test at once if the -RET slot does not hold parseable XML, so the
        /// reads that follow never run on an empty archive.
        /// </summary>
        private XMLArchive Result(string dexID)
        {
            XMLArchive ar = new XMLArchive(eXMLArchiveMode.xamREAD);
            Assert.True(ar.SetXML(m_fx.Server.GetSlot(dexID + "-RET")));
            return ar;
        }

        [Fact]
        public void SupportedVersionsNameTheInstalledPowerShell()
        {
            // This command writes its answer straight into the named slot as plain text, not as an
            // archive.
            Assert.Equal(0u, m_fx.Host.Run("GET_SUPPORTED_POWERSHELL_VERS|-DEXID=psvers"));
            Assert.Equal("7.6.10", m_fx.Server.GetSlot("psvers"));
        }

        [Fact]
        public void MonitorReturnsTheScriptsExitCodeAndItsOutput()
        {
            PutScript("psmon", "Write-Output 'line one'\nWrite-Output 'line two'\nexit 2", "", 60);
            // PSHELL_MON hands back the script's own exit code as the command result, here 2 from
            // "exit 2".
            Assert.Equal(2u, m_fx.Host.Run("PSHELL_MON|-DEXID=psmon"));

            XMLArchive ar = Result("psmon");
            string output = "";
            int exitCode = -1;
            ar.ReadFromArchive("OUTPUT", ref output, "");
            ar.ReadFromArchive("EXITCODE", ref exitCode, -1);
            Assert.Equal(2, exitCode);
            Assert.Contains("line one", output);
            Assert.Contains("line two", output);
        }

        [Fact]
        public void ActionPassesItsArgumentsReturnsZeroAndGivesItsErrorsAsPlainText()
        {
            // ARGS is one string, and the quoted pair must reach the script as the single
            // parameter $b, so $b becomes "beta gamma".
            PutScript("psact", "param($a, $b)\nWrite-Output \"got $a and $b\"\nWrite-Error \"$b was slow\"\nexit 5", "alpha \"beta gamma\"", 60);
            // Unlike PSHELL_MON, PSHELL_ACT returns 0 even though the script exits with 5.
            Assert.Equal(0u, m_fx.Host.Run("PSHELL_ACT|-DEXID=psact"));

            string output = "", errors = "";
            XMLArchive ar = Result("psact");
            ar.ReadFromArchive("OUTPUT", ref output, "");
            ar.ReadFromArchive("ERRORS", ref errors, "");
            Assert.Contains("got alpha and beta gamma", output);
            Assert.Contains("beta gamma was slow", errors);
            // No escape character may appear in ERRORS, so the error text carries no terminal
            // colour sequences.
            Assert.DoesNotContain("\x1B", errors);
        }

        [Fact]
        public void AScriptPastItsTimeoutIsEndedAndFails()
        {
            // A 3-second timeout against a 60-second sleep, so the run ends well before the script
            // would, with 0x80000008 and "timed out" in ERRORS.
            PutScript("pslong", "Start-Sleep -Seconds 60", "", 3);
            Assert.Equal(0x80000008u, m_fx.Host.Run("PSHELL_MON|-DEXID=pslong"));

            string errors = "";
            Result("pslong").ReadFromArchive("ERRORS", ref errors, "");
            Assert.Contains("timed out", errors);
        }
    }
}
