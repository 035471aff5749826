using System;
using System.IO;
using System.Runtime.CompilerServices;
using PAHost;
using Xunit;

namespace PelleRa.Tests
{
    // one PelleRa started as the service starts it, in its own AppDomain, shared by the tests of the "PelleRa" collection;
    // it runs until the test process ends (its runMinutes are set far beyond the run)
    public class HelperFixture : IDisposable
    {
        public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelleRa.exe");
        public static readonly string DataDir = SourceDataDir();

        public readonly CentralServer Server = new CentralServer();
        public readonly string LogPath = Path.Combine(Path.GetTempPath(), "PelleRa-tests-" + Guid.NewGuid().ToString("N") + ".log");
        public readonly HelperHost Host;

        private static string SourceDataDir([CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(source), "Data");
        }

        public HelperFixture()
        {
            // the ESX and WMI stand-ins' data, read by the helper's AppDomain from the process environment
            Environment.SetEnvironmentVariable("ESX_STANDIN_DIR", Path.Combine(DataDir, "esx"));
            Environment.SetEnvironmentVariable("WMI_STANDIN_DIR", Path.Combine(DataDir, "wmi"));
            Host = new HelperHost(ExePath, Server.Port, LogPath, runMinutes: 600);
        }

        // the helper writes its log from a background queue: give it a moment
        public bool LogHas(string text)
        {
            for (int i = 0; i < 50; i++, System.Threading.Thread.Sleep(100))
            {
                using (FileStream fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(fs))
                    if (reader.ReadToEnd().Contains(text))
                        return true;
            }
            return false;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("PelleRa")]
    public class PelleRaCollection : ICollectionFixture<HelperFixture>
    {
    }
}
