// Starts the central-server stand-in and the helper (PelleRa.exe) the way the monitoring service does, sends each
// command given on the command line, prints its result code, then the DEX slots the helper wrote and the requests
// the central server saw.
using System;
using System.Collections.Generic;
using System.IO;

namespace PAHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelleRa.exe");
            string logPath = Path.Combine(Path.GetTempPath(), string.Format("PelleRa-{0}.log", System.Diagnostics.Process.GetCurrentProcess().Id));
            List<string> commands = new List<string>();

            using (CentralServer server = new CentralServer())
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--exe" && i + 1 < args.Length)
                        exePath = args[++i];
                    else if (args[i] == "--log" && i + 1 < args.Length)
                        logPath = args[++i];
                    else if (args[i] == "--dex" && i + 1 < args.Length)
                    {
                        string slot = args[++i];
                        int eq = slot.IndexOf('=');
                        string text = slot.Substring(eq + 1);
                        server.SetSlot(slot.Substring(0, eq), text.StartsWith("@") ? File.ReadAllText(text.Substring(1)) : text);
                    }
                    else
                        commands.Add(args[i]);
                }

                Console.WriteLine("central server on 127.0.0.1:{0}, helper log {1}", server.Port, logPath);
                HelperHost host = new HelperHost(exePath, server.Port, logPath);
                Console.WriteLine("helper answered GO {0}", host.HelperPid);

                foreach (string command in commands)
                {
                    uint code = host.Run(command, 600);
                    Console.WriteLine("{0} -> {1} (0x{1:X8})", command.Split('|')[0], code);
                }

                Console.WriteLine("DEX slots written:");
                foreach (KeyValuePair<string, string> slot in server.WrittenSlots())
                    Console.WriteLine("  [{0}] {1}", slot.Key, slot.Value);

                Console.WriteLine("Requests seen:");
                foreach (SeenRequest seen in server.Requests())
                    Console.WriteLine("  RID {0}: {1}", seen.Rid, seen.Body);
            }

            // the helper runs until the process ends
            Environment.Exit(0);
            return 0;
        }
    }
}
