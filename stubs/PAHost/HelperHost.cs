// Stand-in for the monitoring service that starts the helper (the parent): it makes the named shared memory and
// the ready/done/shutdown events, runs PelleRa.exe's Main in an AppDomain of this process with the 16 arguments
// (under Mono named maps and events are shared inside one process only), writes requests into the map and reads
// the helper's answers, as the service does. Not the service itself.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace PAHost
{
    public class HelperHost
    {
        public const uint DataSize = 65536;
        private const int SM_REPLY_VALUE_OFFSET = 0;
        private const int SM_REPLY_SEQ_OFFSET = 4;
        private const int SM_REQUEST_SEQ_OFFSET = 8;
        private const int SM_REQUEST_OFFSET = 16;

        private readonly MemoryMappedFile m_map;
        private readonly MemoryMappedViewAccessor m_view;
        private readonly EventWaitHandle m_ready;
        private readonly EventWaitHandle m_done;
        private readonly EventWaitHandle m_shutdown;
        private readonly object m_lock = new object();
        private uint m_seq = 0;

        public int HelperPid { get; private set; }
        public string[] Arguments { get; private set; }

        // starts the helper and waits for its "GO <pid>"
        public HelperHost(string exePath, int port, string logPath, string altHost = "", int altPort = 0, int runMinutes = 15)
        {
            string tag = Guid.NewGuid().ToString("N");
            m_map = MemoryMappedFile.CreateNew("PAHost_map_" + tag, DataSize);
            m_view = m_map.CreateViewAccessor(0, DataSize);
            m_ready = new EventWaitHandle(false, EventResetMode.AutoReset, "PAHost_ready_" + tag);
            m_done = new EventWaitHandle(false, EventResetMode.AutoReset, "PAHost_done_" + tag);
            m_shutdown = new EventWaitHandle(false, EventResetMode.AutoReset, "PAHost_shutdown_" + tag);

            Arguments = new string[] { "127.0.0.1", port.ToString(), DataSize.ToString(), "PAHost_map_" + tag, "PAHost_ready_" + tag,
                "PAHost_done_" + tag, "PAHost_shutdown_" + tag, Process.GetCurrentProcess().Id.ToString(), "D", logPath, "0",
                "0", "0", altHost, altPort == 0 ? "" : altPort.ToString(), runMinutes.ToString() };

            exePath = Path.GetFullPath(exePath);
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exePath), ConfigurationFile = exePath + ".config" };
            AppDomain domain = AppDomain.CreateDomain("PelleRa-" + tag, null, setup);
            Thread helper = new Thread(() => domain.ExecuteAssembly(exePath, Arguments)) { IsBackground = true, Name = "PelleRa Main" };
            helper.Start();

            for (DateTime until = DateTime.Now.AddSeconds(120); HelperPid == 0; Thread.Sleep(100))
            {
                if (DateTime.Now > until || !helper.IsAlive)
                    throw new TimeoutException("The helper did not answer GO; see its log " + logPath);

                byte[] bytes = new byte[64];
                m_view.ReadArray(0, bytes, 0, bytes.Length);
                string go = Encoding.Unicode.GetString(bytes).Split('\0')[0];
                if (go.StartsWith("GO "))
                    HelperPid = int.Parse(go.Substring(3));
            }
        }

        // writes one request into the map, signals it and returns the helper's answer (a return-code key)
        public uint Send(string request)
        {
            lock (m_lock)
            {
                m_seq++;
                byte[] text = Encoding.Unicode.GetBytes(request + "\0");
                m_view.WriteArray(SM_REQUEST_OFFSET, text, 0, text.Length);
                m_view.Write(SM_REQUEST_SEQ_OFFSET, m_seq);
                m_ready.Set();

                if (!m_done.WaitOne(TimeSpan.FromSeconds(30)) || m_view.ReadUInt32(SM_REPLY_SEQ_OFFSET) != m_seq)
                    throw new TimeoutException("The helper did not answer request " + request);

                return m_view.ReadUInt32(SM_REPLY_VALUE_OFFSET);
            }
        }

        // sends the same request again under the sequence number of the last one
        public void Resend(string request)
        {
            lock (m_lock)
            {
                byte[] text = Encoding.Unicode.GetBytes(request + "\0");
                m_view.WriteArray(SM_REQUEST_OFFSET, text, 0, text.Length);
                m_ready.Set();
            }
        }

        public uint RetCode(uint key)
        {
            return Send(string.Format("RETCODE {0} |{1}", HelperPid, key));
        }

        // sends a command and polls RETCODE until its result is in (uint.MaxValue = still running)
        public uint Run(string command, int timeoutSeconds = 120)
        {
            uint key = Send(command);
            for (DateTime until = DateTime.Now.AddSeconds(timeoutSeconds); ; Thread.Sleep(100))
            {
                uint code = RetCode(key);
                if (code != uint.MaxValue)
                    return code;
                if (DateTime.Now > until)
                    throw new TimeoutException("No result for " + command);
            }
        }
    }
}
