/*
 * Checks the helper's start-up and command protocol: the initial ping, keys and return codes for
 * sent commands, and session ids set by SETSSID. It also checks that a repeated request sequence
 * number is refused and that requests fall back to an alternate central server. It ends with the
 * run check when the program starts without arguments, and the Arguments parser's token forms.
 * Most tests use the shared m_fx.Host, the fallback test builds its own HelperHost, and the
 * run-check test starts the program under mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommandLine.Utility;
using PAHost;
using Xunit;

namespace PelleRa.Tests
{
    [Collection("PelleRa")]
    public class StartTests
    {
        private readonly HelperFixture m_fx;

        public StartTests(HelperFixture fx)
        {
            m_fx = fx;
        }

        [Fact]
        public void AnswersGoThenKeysCommandsAndTheirReturnCodes()
        {
            // HelperPid equals this test process's id, so the helper runs inside the test process
            // rather than as a child process.
            Assert.Equal(Process.GetCurrentProcess().Id, m_fx.Host.HelperPid);
            Assert.True(m_fx.LogHas("Initial ping succeeded"));

            // Send returns a key at once, and neither 0 nor uint.MaxValue counts as a valid key.
            uint key = m_fx.Host.Send("NO_SUCH_COMMAND|-X=1");
            Assert.NotEqual(0u, key);
            Assert.NotEqual(uint.MaxValue, key);
            uint code = uint.MaxValue;
            // Polls up to 100 times, 50 ms apart (about 5 seconds); uint.MaxValue means the return
            // code is not ready yet.
            for (int i = 0; i < 100 && code == uint.MaxValue; i++, System.Threading.Thread.Sleep(50))
                code = m_fx.Host.RetCode(key);
            // A command name the helper does not know ends with uint.MaxValue - 3.
            Assert.Equal(uint.MaxValue - 3, code);

            // A key that was never issued gives uint.MaxValue - 1, which is distinct from "not
            // ready".
            Assert.Equal(uint.MaxValue - 1, m_fx.Host.RetCode(12345));
        }

        [Fact]
        public void SessionIdSetBySetSsidGoesWithLaterRequestsAndARepeatedSequenceIsIgnored()
        {
            // The quotes keep the space, so the session id becomes "sess 1".
            Assert.Equal(0u, m_fx.Host.Run("SETSSID|-SESSID=\"sess 1\""));

            // the same request sequence number again: the helper must not take it
            m_fx.Host.Resend("SETSSID|-SESSID=sess2");
            Assert.True(m_fx.LogHas("already handled"));

            m_fx.Host.Run("GET_SUPPORTED_POWERSHELL_VERS|-DEXID=ssid-check");
            // Last picks the put this command made for its DEXID; its SSID still being "sess 1"
            // shows that "sess2" was never applied.
            SeenRequest put = m_fx.Server.Requests().Last(r => r.Body.Contains("<DEXID>ssid-check</DEXID>"));
            Assert.Equal("sess 1", put.SSID);
        }

        [Fact]
        public void WithThePrimaryDownRequestsReachTheAlternateWithTheApiSession()
        {
            using (CentralServer alternate = new CentralServer())
            {
                // a second helper, in an AppDomain of its own, whose central server port is closed
                HelperHost host = new HelperHost(HelperFixture.ExePath, CentralServer.FreePort(), m_fx.LogPath + ".alt", "127.0.0.1", alternate.Port, 600);
                host.Run("SETAPISSID|-APISESSID=api-9");
                host.Run("GET_SUPPORTED_POWERSHELL_VERS|-DEXID=alt-check");

                // RID 34 is the DEX put, so its APISSID shows that the API session id went with
                // the fallback request.
                SeenRequest put = alternate.Requests().Last(r => r.Rid == 34);
                Assert.Equal("api-9", put.APISSID);
                Assert.NotNull(alternate.GetSlot("alt-check"));
            }
        }

        [Fact]
        public void StartWithoutArgumentsWritesTheRunCheckToTheLogBesideTheProgram()
        {
            string log = HelperFixture.ExePath + ".log";
            // Deleted first, so the later read can only see output from this run.
            File.Delete(log);
            // Starts the program as a separate process with no arguments, which makes it run its
            // run check and write the log next to the executable.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + HelperFixture.ExePath + "\"") { UseShellExecute = false };
            using (Process proc = Process.Start(psi))
                Assert.True(proc.WaitForExit(60000));
            Assert.Contains("Main: RUN-CHECK tests OK", File.ReadAllText(log));
        }

        [Fact]
        public void ArgumentsTakeEveryTokenForm()
        {
            // Covers -name=value, -name:value, /name=value, --name followed by a separate value, a
            // quoted value holding a space and an equals sign, and bare flags.
            Arguments args = new Arguments(new[] { "-DEXID=d1", "-USER:admin", "/REGION=us-east-1", "--SERVER", "esx1", "-PW=\"a b=c\"", "-LOG_PW", "-RUN-CHECK" });
            Assert.Equal("d1", args["DEXID"]);
            // Lookup ignores case: the value written as USER is read back as "user".
            Assert.Equal("admin", args["user"]);
            Assert.Equal("us-east-1", args["REGION"]);
            Assert.Equal("esx1", args["SERVER"]);
            Assert.Equal("a b=c", args["PW"]);
            Assert.True(args.Contains("LOG_PW") && args.Contains("RUN-CHECK"));
            // A name that was never given returns null rather than throwing.
            Assert.Null(args["MISSING"]);
            // OrigArgs keeps all eight raw tokens, including "esx1", which was also taken as the
            // value of SERVER.
            Assert.Equal(8, args.OrigArgs.Length);
        }
    }
}
