using System;

namespace PelleRa
{
    // a queued request and the key its return code is kept under
    internal class CallParam
    {
        public string cmd;
        public uint returnCodeKey;
    }

    // a PDF/image report being made, or made lately, for one URL and extension
    internal struct ReportStatus
    {
        public bool bInProgress;
        public string outputLocation;
        public DateTime finishedTime;
    }
}
