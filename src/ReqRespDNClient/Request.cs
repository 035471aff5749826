using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ReqRespDNClient
{
    /// <summary>
    /// Client of the central server: sends requests (RID + body) over HTTP and keeps the helper's log.
    /// </summary>
    public class Request
    {
        public enum rrCode
        {
            S_SUCCESS = 0,
            E_CONNECT_FAILED,   // the host could not be reached
            E_HTTP_ERROR,       // the host answered with a status other than 200
            E_EXCEPTION         // anything else went wrong
        }

        public static string sHostServer = "";
        public static ushort sPort = 0;
        public static string sLogFilePath = "";
        public static int sMaxLogFileSize = 20000000;
        public static string sAlternateAPIHostServer = "";
        public static ushort sAlternateAPIHostPort = 0;

        private static string sSessionID = "";
        private static string sAPISessionID = "";

        private static readonly object sLogFileLock = new object();
        private static readonly object sQueueLock = new object();
        private static Queue<string> sLogQueue = new Queue<string>();
        private static Thread sLogWriter = null;

        public Request()
        {
        }

        //
        // SendRequest: POSTs <RID=rid>[<SSID>..</SSID>]data</RID> to the central server, falling back to the
        // alternate API host (with the API session id) when the central server cannot be reached
        public bool SendRequest(uint requestID, string data, ref string answer, ref rrCode code, bool useSession, string caller)
        {
            string body = string.Format("<RID={0}>{1}{2}</RID>", requestID, useSession ? string.Format("<SSID>{0}</SSID>", sSessionID) : "", data);
            if (Post(sHostServer, sPort, body, ref answer, ref code, caller))
                return true;

            if (code != rrCode.E_CONNECT_FAILED || string.IsNullOrEmpty(sAlternateAPIHostServer))
                return false;

            body = string.Format("<RID={0}>{1}{2}</RID>", requestID, useSession ? string.Format("<APISSID>{0}</APISSID>", sAPISessionID) : "", data);
            return Post(sAlternateAPIHostServer, sAlternateAPIHostPort, body, ref answer, ref code, caller);
        }

        private static bool Post(string host, ushort port, string body, ref string answer, ref rrCode code, string caller)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}:{1}/", host, port));
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    answer = reader.ReadToEnd();
                    code = rrCode.S_SUCCESS;
                    return true;
                }
            }
            catch (WebException exp)
            {
                HttpWebResponse resp = exp.Response as HttpWebResponse;
                code = (resp == null) ? rrCode.E_CONNECT_FAILED : rrCode.E_HTTP_ERROR;
                RecordErrMsg(caller, string.Format("Request to {0}:{1} failed: {2}", host, port, exp.Message));
            }
            catch (Exception exp)
            {
                code = rrCode.E_EXCEPTION;
                RecordException(caller, exp, string.Format("host: {0}:{1}", host, port));
            }
            return false;
        }

        public static void SetSessionID(string sessionID)
        {
            sSessionID = sessionID ?? "";
        }

        public static void SetAPISessionID(string apiSessionID)
        {
            sAPISessionID = apiSessionID ?? "";
        }

        public static bool IsIPv4Orv6Address(string address)
        {
            IPAddress ip;
            return IPAddress.TryParse(address, out ip);
        }

        //
        // Logging
        private static string LogFilePath()
        {
            if (!string.IsNullOrEmpty(sLogFilePath))
                return sLogFilePath;

            Assembly prog = Assembly.GetEntryAssembly() ?? typeof(Request).Assembly;
            return prog.Location + ".log";
        }

        private static void WriteToLogFile(string line)
        {
            lock (sLogFileLock)
            {
                try
                {
                    string path = LogFilePath();
                    FileInfo fi = new FileInfo(path);
                    if (sMaxLogFileSize > 0 && fi.Exists && fi.Length > sMaxLogFileSize)
                    {
                        File.Delete(path + ".old");
                        File.Move(path, path + ".old");
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // nowhere left to report it
                }
            }
        }

        private static string FormatLine(string caller, string msg)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, caller, msg);
        }

        public static void RecordErrMsg(string caller, string msg)
        {
            string line = FormatLine(caller, msg);
            lock (sQueueLock)
            {
                if (sLogWriter != null)
                {
                    sLogQueue.Enqueue(line);
                    Monitor.Pulse(sQueueLock);
                    return;
                }
            }
            WriteToLogFile(line);
        }

        public static void RecordErrMsgDirect(string caller, string msg)
        {
            WriteToLogFile(FormatLine(caller, msg));
        }

        public static void RecordException(string caller, Exception exp, string extraInfo = null)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(extraInfo))
                sb.AppendFormat("{0} ", extraInfo);

            for (string prefix = "Exception"; exp != null; exp = exp.InnerException, prefix = "Inner exception")
                sb.AppendFormat("{0}: {1} [{2}]\r\nStack: {3}\r\n", prefix, exp.Message, exp.GetType().FullName, exp.StackTrace);

            RecordErrMsg(caller, sb.ToString());
        }

        // from now on RecordErrMsg queues its lines for a background writer
        public static void DoQueuedLogging()
        {
            lock (sQueueLock)
            {
                if (sLogWriter != null)
                    return;

                sLogWriter = new Thread(LogWriterLoop);
                sLogWriter.IsBackground = true;
                sLogWriter.Start();
            }
        }

        private static void LogWriterLoop()
        {
            for (; ; )
            {
                string[] lines;
                lock (sQueueLock)
                {
                    while (sLogQueue.Count == 0 && sLogWriter == Thread.CurrentThread)
                        Monitor.Wait(sQueueLock);

                    if (sLogQueue.Count == 0)
                        return;

                    lines = sLogQueue.ToArray();
                    sLogQueue.Clear();
                }
                foreach (string line in lines)
                    WriteToLogFile(line);
            }
        }

        // flushes the queued lines and stops the background writer
        public static void ShutdownNotification()
        {
            Thread writer;
            lock (sQueueLock)
            {
                writer = sLogWriter;
                sLogWriter = null;
                Monitor.PulseAll(sQueueLock);
            }
            if (writer != null)
                writer.Join(10000);
        }

        public static void EnableExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                RecordException("UnhandledException", e.ExceptionObject as Exception, e.IsTerminating ? "terminating" : null);
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
                RecordErrMsg("ValidateServerCertificate", string.Format("{0} for [{1}], accepted", sslPolicyErrors, certificate == null ? "(none)" : certificate.Subject));
            return true;
        }

        public static IEnumerable<string> GetInstalledDotNetVersions()
        {
            List<string> versions = new List<string>();
            try
            {
                using (RegistryKey ndp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                {
                    if (ndp != null)
                    {
                        foreach (string name in ndp.GetSubKeyNames())
                        {
                            using (RegistryKey key = ndp.OpenSubKey(name))
                            using (RegistryKey full = key.OpenSubKey("Full"))
                            {
                                object version = key.GetValue("Version") ?? (full == null ? null : full.GetValue("Version"));
                                if (version != null)
                                    versions.Add(string.Format("{0} ({1})", name, version));
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                RecordException("GetInstalledDotNetVersions", exp);
            }
            return versions;
        }

        // the client protocols SChannel has not been told to turn off
        public static IEnumerable<string> GetSChannelSupportedProtocols()
        {
            List<string> protocols = new List<string>();
            foreach (string name in new string[] { "TLS 1.0", "TLS 1.1", "TLS 1.2" })
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\{0}\Client", name)))
                    {
                        if (key != null && (Convert.ToInt32(key.GetValue("Enabled", 1)) == 0 || Convert.ToInt32(key.GetValue("DisabledByDefault", 0)) != 0))
                            continue;
                    }
                }
                catch (Exception exp)
                {
                    RecordException("GetSChannelSupportedProtocols", exp);
                }
                protocols.Add(name);
            }
            return protocols;
        }
    }
}
