// Stand-in for the central server that the helper talks to (ReqRespDNClient.Request.SendRequest): an HTTP
// listener on 127.0.0.1 that answers pings (RID 6, 32), stores data-exchange slots (RID 34 puts DATA under
// DEXID, RID 35 returns it) and records every request it gets. Not the real server: nothing else is served.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PAHost
{
    public class SeenRequest
    {
        public uint Rid;
        public string SSID;     // null when the request carried none
        public string APISSID;  // null when the request carried none
        public string Body;
    }

    public class CentralServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, string> m_slots = new Dictionary<string, string>();
        private readonly List<string> m_written = new List<string>();
        private readonly List<SeenRequest> m_seen = new List<SeenRequest>();

        public int Port { get; private set; }

        public CentralServer()
        {
            Port = FreePort();
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
            m_listener.Start();
            Thread t = new Thread(Serve) { IsBackground = true, Name = "CentralServer" };
            t.Start();
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void SetSlot(string dexID, string text)
        {
            lock (m_slots)
                m_slots[dexID] = text;
        }

        public string GetSlot(string dexID)
        {
            lock (m_slots)
            {
                string text;
                return m_slots.TryGetValue(dexID, out text) ? text : null;
            }
        }

        // the slots written through RID 34, in the order they were first written
        public List<KeyValuePair<string, string>> WrittenSlots()
        {
            lock (m_slots)
                return m_written.ConvertAll(id => new KeyValuePair<string, string>(id, m_slots[id]));
        }

        public List<SeenRequest> Requests()
        {
            lock (m_seen)
                return new List<SeenRequest>(m_seen);
        }

        private static string Between(string text, string open, string close, bool toLast)
        {
            int start = text.IndexOf(open, StringComparison.Ordinal);
            if (start < 0)
                return null;
            start += open.Length;
            int end = toLast ? text.LastIndexOf(close, StringComparison.Ordinal) : text.IndexOf(close, start, StringComparison.Ordinal);
            return end < start ? null : text.Substring(start, end - start);
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // a thread of its own: the helper's thread pool may be full of handlers waiting on us
                new Thread(() => Answer(ctx)) { IsBackground = true }.Start();
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            Match rid = Regex.Match(body, @"^<RID=(\d+)>");
            SeenRequest seen = new SeenRequest
            {
                Rid = rid.Success ? uint.Parse(rid.Groups[1].Value) : 0,
                SSID = Between(body, "<SSID>", "</SSID>", false),
                APISSID = Between(body, "<APISSID>", "</APISSID>", false),
                Body = body
            };
            lock (m_seen)
                m_seen.Add(seen);

            string answer = "";
            string dexID = Between(body, "<DEXID>", "</DEXID>", false);
            switch (seen.Rid)
            {
                case 6:
                case 32:
                    answer = "OK";
                    break;
                case 34:
                    lock (m_slots)
                    {
                        dexID = dexID ?? "";
                        if (!m_written.Contains(dexID))
                            m_written.Add(dexID);
                        m_slots[dexID] = Between(body, "<DATA>", "</DATA>", true) ?? "";
                    }
                    answer = "OK";
                    break;
                case 35:
                    answer = GetSlot(dexID ?? "") ?? "";
                    break;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
