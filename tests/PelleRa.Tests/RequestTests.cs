/*
 * Tests the Request client's process-wide settings against a local CentralServer. It covers a DEX
 * put and get round trip, when a session id travels with a request, and fallback to the alternate
 * API host when nothing listens on the primary port. It also covers error logging with rollover to
 * a .old file. The constructor points Request's host and port at this test's server, and Dispose
 * clears the session ids and the alternate host.
 */
using System;
using System.IO;
using System.Net.Sockets;
using PAHost;
using ReqRespDNClient;
using Xunit;

namespace PelleRa.Tests
{
    // Request's statics are process-wide: these tests run one at a time and put them back
    [Collection("Request statics")]
    public class RequestTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one class instance per test, so each test gets a new server and its
        /// Requests() list holds only that test's traffic.
        /// </summary>
        private readonly CentralServer m_server = new CentralServer();

        public RequestTests()
        {
            Request.sHostServer = "127.0.0.1";
            Request.sPort = (ushort)m_server.Port;
            // With the alternate host empty, a failed primary connection is not retried elsewhere;
            // UnreachableWithoutAlternateFails relies on this.
            Request.sAlternateAPIHostServer = "";
        }

        public void Dispose()
        {
            m_server.Dispose();
            Request.SetSessionID("");
            Request.SetAPISessionID("");
            Request.sAlternateAPIHostServer = "";
        }

        /// <summary>
        /// Discards the result code, since these callers check only the bool and the answer.
        /// </summary>
        private static bool Send(uint rid, string data, ref string answer, bool useSession)
        {
            Request.rrCode code = Request.rrCode.S_SUCCESS;
            return new Request().SendRequest(rid, data, ref answer, ref code, useSession, "RequestTests");
        }

        [Fact]
        public void DexPutThenGetReturnsTheData()
        {
            string answer = "";
            // RID 34 stores the inner XML of DATA under the DEXID, and RID 35 reads it back with
            // &amp; still escaped rather than decoded.
            Assert.True(Send(34, "<DEXID>d1</DEXID><DATA><a>1 &amp; 2</a></DATA>", ref answer, true));
            Assert.True(Send(35, "<DEXID>d1</DEXID>", ref answer, true));
            Assert.Equal("<a>1 &amp; 2</a>", answer);
        }

        [Fact]
        public void SessionIdGoesOnlyWithUseSession()
        {
            string answer = "";
            Request.SetSessionID("S-42");
            Send(32, "", ref answer, true);
            Send(6, "", ref answer, false);

            var seen = m_server.Requests();
            // With useSession true, the session id is carried inside the body as an SSID element.
            Assert.Equal("<RID=32><SSID>S-42</SSID></RID>", seen[0].Body);
            // answer now holds the reply to the later call, RID 6.
            Assert.Equal("OK", answer);
            Assert.Null(seen[1].SSID);
        }

        [Fact]
        public void UnreachablePrimaryFallsBackToAlternateWithApiSession()
        {
            Request.sPort = (ushort)CentralServer.FreePort(); // nothing listens there
            Request.sAlternateAPIHostServer = "127.0.0.1";
            Request.sAlternateAPIHostPort = (ushort)m_server.Port;
            // Both ids are set so the test can see which one the fallback sends: the alternate
            // gets the API session id and no SSID.
            Request.SetSessionID("S-1");
            Request.SetAPISessionID("API-7");

            string answer = "";
            // code starts as E_EXCEPTION, so the next assert proves SendRequest overwrote it with
            // S_SUCCESS.
            Request.rrCode code = Request.rrCode.E_EXCEPTION;
            Assert.True(new Request().SendRequest(35, "<DEXID>x</DEXID>", ref answer, ref code, true, "RequestTests"));
            Assert.Equal(Request.rrCode.S_SUCCESS, code);
            // Here m_server is the alternate, and it saw exactly one request because the primary
            // port refused the connection.
            var seen = Assert.Single(m_server.Requests());
            Assert.Equal("API-7", seen.APISSID);
            Assert.Null(seen.SSID);
        }

        [Fact]
        public void UnreachableWithoutAlternateFails()
        {
            Request.sPort = (ushort)CentralServer.FreePort();
            string answer = "";
            Request.rrCode code = Request.rrCode.S_SUCCESS;
            // With no listener and no alternate host, SendRequest returns false and reports
            // E_CONNECT_FAILED.
            Assert.False(new Request().SendRequest(6, "", ref answer, ref code, false, "RequestTests"));
            Assert.Equal(Request.rrCode.E_CONNECT_FAILED, code);
        }

        [Fact]
        public void LogHoldsCallerAndMessageAndRollsOver()
        {
            // A unique temp path, so the size check starts from a file that did not exist before.
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            string oldPath = Request.sLogFilePath;
            int oldSize = Request.sMaxLogFileSize;
            try
            {
                Request.sLogFilePath = log;
                Request.sMaxLogFileSize = 200;
                Request.RecordErrMsg("FirstCaller", "first message");
                // The first line can be read right after RecordErrMsg, before queued logging is
                // switched on.
                Assert.Contains("FirstCaller: first message", File.ReadAllText(log));

                // From here messages may wait in a queue, so ShutdownNotification has to come
                // before the file is read.
                Request.DoQueuedLogging();
                for (int i = 0; i < 10; i++)
                    Request.RecordErrMsg("Caller", "message number " + i);
                Request.ShutdownNotification();

                // The 200-byte limit forces at least one rollover, so the older lines sit in .old
                // while the newest line stays in a short current file.
                Assert.True(File.Exists(log + ".old"));
                Assert.Contains("message number 9", File.ReadAllText(log));
                Assert.True(new FileInfo(log).Length < 400);
            }
            finally
            {
                // Restored in finally because these statics outlive the test and are shared with
                // every class in the "Request statics" collection.
                Request.sLogFilePath = oldPath;
                Request.sMaxLogFileSize = oldSize;
            }
        }
    }
}
