/*
 * Runs as a helper process under a parent program and talks to it through a named shared-memory
 * block and named events. At startup it writes "GO <pid>" into the block, then loops: it waits on
 * the ready event, reads one request, and answers with a numeric key. Ordinary requests go to
 * thread-pool workers through ProcessReq, which picks a handler from the command word and stores
 * the handler's uint result in m_returnValues under that key. A later RETCODE request reads that
 * result back through the same block, while bulky results travel separately as data-exchange
 * records named by a DEXID. Timers, a shutdown event and the parent's exit bound the lifetime, and
 * a graceful stop waits for in-flight workers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;
using PelleRa.MMF;
using PA_Native;

using CommandLine;
using ReqRespDNClient;
using System.Text;
using System.Net;



using EO.Pdf;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using TwoFA;
using System.Reflection;
using System.Security.Principal;


namespace PelleRa
{
	/// <summary>
	/// Holds all state in statics. Main creates the only instance first, so the constructor's COM
	/// security call runs before anything else.
	/// </summary>
	public class Program
    {
        /// <summary>
        /// Request identifiers passed as the first argument of Request.SendRequest. They tell the
        /// host server which operation a call is.
        /// </summary>
        private const int RID_PING_HOST = 6;
        private const int RID_CLIENT_LOGIN = 30;
        private const int RID_SECURE_PING_HOST = 32;
        private const int RID_DATA_EXCHANGE_PUT = 34;
        private const int RID_DATA_EXCHANGE_GET = 35;
        private const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        private const int RID_GET_MONITOR_STATUS = 202;
        private const int RID_SEND_DEVICE_PROPS = 232;
        private const int RID_PS_GETSTATID = 248;
        private const int RID_PS_RECORDSTAT = 249;
        private const int RID_PS_GETSCRIPTDATA = 250;
        private const int RID_PS_STORESCRIPTDATA = 251;
        private const int RID_SEND_EMAIL = 252;
        private const int RID_GET_CUSTOM_PROP = 278;
        private const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        private const int RID_SET_CUSTOM_PROP = 325;
        private const int RID_TO_LOG = 350;
        private const int RID_RUN_ACTION = 383;
        private const int RID_SET_MONITOR_STATUS = 412;

        /// <summary>
        /// Result codes stored in m_returnValues. ProcessReq records HELPER_E_EXCEPTION when a
        /// handler throws, so a RETCODE poll can tell a crash apart from a handler's own return
        /// value.
        /// </summary>
        private const uint HELPER_E_BASE      = 4042281251u;
        private const uint HELPER_E_EXCEPTION = 4042281252u;

        /// <summary>
        /// Shared-memory layout. The helper writes the reply key as a uint at byte 0 and, at byte
        /// 4, the sequence number of the request it answers. The parent writes its request sequence
        /// at byte 8 and the request text, as null-terminated UTF-16, from byte 16 on.
        /// </summary>
        private const int SM_REPLY_VALUE_OFFSET = 0;
        private const int SM_REPLY_SEQ_OFFSET = 4;

        private const int SM_REQUEST_SEQ_OFFSET = 8;
        private const int SM_REQUEST_OFFSET = 16;

        /// <summary>
        /// Opened in Main with the map name taken from positional argument 3.
        /// </summary>
        private static MemoryMappedFile m_mmf = new MemoryMappedFile();

        /// <summary>
        /// Main reassigns this to a read/write view of dataSize bytes at offset 0. Every request,
        /// reply and the startup handshake pass through that view.
        /// </summary>
        static public MapViewStream m_dataStream = new MapViewStream();

        //  keep running until main thread exits
        private static bool bKeepRunning = true;

        /// <summary>
        /// Named event given as positional argument 6. StartShutdown sets it and then drops the
        /// reference, so repeated shutdown calls signal it at most once.
        /// </summary>
        private static EventWaitHandle shuttingDownNotification = null;

        /// <summary>
        /// Count of queued or running ProcessReq workers, changed only through Interlocked. The
        /// main loop and the final shutdown check read it to decide whether stopping now would
        /// abandon work.
        /// </summary>
        private static int inProgressRequests = 0;

        /// <summary>
        /// Stays -1 when the constructor's CoInitializeSecurity call threw; otherwise it holds the
        /// returned HRESULT. Main leaves it out of the startup log while it is -1.
        /// </summary>
        private static int coInitSecurityRetVal = -1;

        /// <summary>
        /// Keyed by the upper-cased URL plus the output extension, so concurrent PDF or image
        /// requests for the same report share one rendering. Every access takes a lock on the
        /// dictionary itself.
        /// </summary>
        static private Dictionary<string, ReportStatus> m_pdfInProgress = new Dictionary<string, ReportStatus>();

        /// <summary>
        /// ESX host connections parked between requests, keyed by the CID argument. A request
        /// removes its entry while using it, so no two workers hold the same host object at once.
        /// </summary>
        static private Dictionary<uint, VMWareClient.VMWareHost> m_esxHostMap = new Dictionary<uint, VMWareClient.VMWareHost>();


        /// <summary>
        /// Maps each reply key handed to the parent to its result: uint.MaxValue while the worker
        /// runs, then the handler's return value. No shown path removes entries, so a finished key
        /// can be polled any number of times.
        /// </summary>
        static private Dictionary<uint, uint> m_returnValues = new Dictionary<uint, uint>();

        /// <summary>
        /// Set when positional argument 8 is "D". Main then logs the full command line, and the
        /// flag is passed to the AWS, Azure and PowerShell handlers.
        /// </summary>
        static private bool bDebugging = false;

        /// <summary>
        /// Lets the keep-alive handler log only its first tick.
        /// </summary>
        static private bool bDidFirstKeepAlive = false;

        static private bool Debugging(ref CommandLine.Utility.Arguments CommandLine)
        {
            return true;
        }



        /// <summary>
        /// Download the page from the given URL
        /// </summary>
        /// <param name="url">URL of desired page</param>
        /// <returns>HTML from url or null if there was an error</returns>
        //
        // PageDownloader
        private static string DownloadPage(string url, out TimeSpan timeToLoad)
        {
            // Stays null when any step throws, which is how callers detect a failed download;
            // timeToLoad is still set in that case.
            string sHTML = null;
            DateTime dtStart = DateTime.Now;
            try
            {
                // The cast assumes an http or https URL. Any other scheme produces a different
                // request type, the cast throws, and the catch returns null.
                HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);

                req.UserAgent = string.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)");

                // setting no cache and keep alive to false -- hopefully this is the combination of things that
                // will seamlessly add a cache buster to the URL
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // Each call opens a fresh connection and bypasses caches, so timeToLoad reflects
                // an actual fetch.
                req.KeepAlive = false;
                req.Timeout = 30 * 1000; // 30 sec
                req.Method = "GET";
                // the page's certificate must verify, as the renderer's own download requires (Main's callback accepts any)
                req.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;

                // The body is decoded as UTF-8 whatever charset the server declares.
                using (WebResponse resp = req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    sHTML = reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                // noop
            }
            // Measured on failure as well, so a request that hits the 30-second timeout reports
            // roughly that long.
            timeToLoad = DateTime.Now - dtStart;

            return sHTML;
        } // DownloadPage

        /// <summary>
        /// Renders URL to FILEOUT as a PDF, or as a JPEG or PNG built from the rendered page
        /// images. It returns 0 on success and 0x80000008 when the last pass failed. CONV_DELAY is
        /// the minimum page-load wait in seconds; DESIRED_WIDTH and DESIRED_HEIGHT in pixels, or
        /// else PAPER_SIZE and LAYOUT, set the page.
        /// </summary>
        static private uint HandlePDFRequest_EO(CommandLine.Utility.Arguments cmdLine)
        {
            string url = cmdLine["URL"];
            string outputLocation = cmdLine["FILEOUT"];
            // A missing CONV_DELAY gives 0, because Convert.ToInt32 maps a null string to 0. A
            // non-numeric value throws, and ProcessReq records that as HELPER_E_EXCEPTION.
            int convertDelay = Convert.ToInt32(cmdLine["CONV_DELAY"]);

            // Pixel sizes. 0 means the named paper size is used instead.
            int desiredWidth = 0;
            int desiredHeight = 0;
            if (cmdLine.Contains("DESIRED_WIDTH"))
                desiredWidth = Convert.ToInt32(cmdLine["DESIRED_WIDTH"]);

            if (cmdLine.Contains("DESIRED_HEIGHT"))
                desiredHeight = Convert.ToInt32(cmdLine["DESIRED_HEIGHT"]);



            // paper size    0=Letter, 1=A4, 2=A3
            int paperSize = 0;
            if (cmdLine.Contains("PAPER_SIZE"))
                paperSize =  Convert.ToInt32(cmdLine["PAPER_SIZE"]);

            // When only one dimension is given, the other follows a 2:1 width-to-height ratio:
            // width 1200 gives height 600, and height 500 gives width 1000.
            if (desiredWidth != 0 && desiredHeight == 0)
                desiredHeight = desiredWidth / 2;

            if (desiredHeight != 0 && desiredWidth == 0)
                desiredWidth = desiredHeight * 2;



            // 0=Portrait, 1=Landscape
            int layout = 0;
            if (cmdLine.Contains("LAYOUT"))
                layout = Convert.ToInt32(cmdLine["LAYOUT"]);

            uint retVal = 0;
            // Lower-cased so .JPG and .jpg choose the same branch.
            string ext = Path.GetExtension(outputLocation).ToLower();

            Request.RecordErrMsg("Helper.HandlePDFRequest", string.Format("(EO.PDF/{3}) URL=[{0}] FO=[{1}] CONV_DELAY=[{2}]", url, outputLocation, convertDelay, ext));

            // Keeps the image path the caller asked for. For image output, outputLocation is
            // redirected to a .pdf beside it, because the converter writes a PDF first; that PDF
            // is deleted once the image is saved.
            string finalJPGoutLocation = outputLocation;
            bool doJPGconversion = false;
            ImageFormat imgFormat = ImageFormat.Jpeg;
            if (ext == ".jpg" || ext == ".jpeg")
            {
                outputLocation = Path.ChangeExtension(outputLocation, ".pdf");
                doJPGconversion = true;
                imgFormat = ImageFormat.Jpeg;
            }

            // add support for PNG
            if (ext == ".png")
            {
                outputLocation = Path.ChangeExtension(outputLocation, ".pdf");
                doJPGconversion = true;
                imgFormat = ImageFormat.Png;
            }

            // Upper-casing merges URLs that differ only in letter case. Appending the extension
            // keeps a JPG and a PNG of the same page as separate jobs.
            var reportKey = url + ext;
            reportKey = reportKey.ToUpper();

            ReportStatus repStatus;
            // Repeats until this call either owns the key or has reused a recent result. Each pass
            // re-reads the shared entry under the lock.
            while (true)
            {
                // A fresh object on each pass, so the instance added to the dictionary belongs to
                // this call exactly when bStartedByUs is set.
                repStatus = new ReportStatus();
                bool bStartedByUs = false;

                lock (m_pdfInProgress)
                {
                    if (m_pdfInProgress.ContainsKey(reportKey))
                    {
                        repStatus = m_pdfInProgress[reportKey];
                    }
                    else
                    {
                        // nobody has this report, start the process to do it
                        bStartedByUs = true;
                        repStatus.bInProgress = true;
                        repStatus.outputLocation = outputLocation;
                        m_pdfInProgress.Add(reportKey, repStatus);
                    }
                }

                if (bStartedByUs)
                    break;

                // Another worker is rendering the same report, so this one polls every 5 seconds
                // instead of rendering twice.
                if (repStatus.bInProgress)
                {
                    // someone else is producing this report, wait for it
                    Thread.Sleep(5000);
                }
                else
                {
                    // finishedTime is set only when a render ends, so this branch sees a completed
                    // job. Output under 15 seconds old is reused: a job finished 9 seconds ago is
                    // copied, while one finished 20 seconds ago is rendered again.
                    TimeSpan elapsedSinceLastDoc = DateTime.Now - repStatus.finishedTime;
                    if (elapsedSinceLastDoc.TotalSeconds < 15)
                    {
                        try
                        {
                            // Copies the finished file onto this request's own output path. If the
                            // copy fails, control falls through and the report is rendered afresh.
                            File.Copy(repStatus.outputLocation, outputLocation, true);
                            Request.RecordErrMsg("Helper.HandlePDFRequest (PDF/JPG)", string.Format("Reusing fresh output for URL=[{0}]", outputLocation));
                            return retVal;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Drops the finished entry so the next pass can claim the key. The check
                    // repeats under the lock because another worker may already have claimed it.
                    lock (m_pdfInProgress)
                    {
                        if (m_pdfInProgress.ContainsKey(reportKey))
                        {
                            repStatus = m_pdfInProgress[reportKey];
                            if (!repStatus.bInProgress)
                                m_pdfInProgress.Remove(reportKey);
                        }
                    }
                }
            }

            EO.Pdf.Runtime.AddLicense("YOUR_EO_PDF_LICENSE_KEY");

            // URLs containing this marker get at least 65 seconds of load time: CONV_DELAY 10
            // becomes 65, while 90 stays 90.
            if (url.IndexOf("STATUS_NETMAP_(") != -1)
                convertDelay = Math.Max(convertDelay, 65);

            var bGotSuccess = false;

            // At most two passes. The first lets the renderer fetch the URL itself; the second
            // fetches the HTML with DownloadPage and renders that string. The loop ends after a
            // pass that finishes, or after a failure where the page cannot be downloaded at all.
            for (int tryPass = 0; tryPass < 2 && bGotSuccess == false; tryPass++)
            {
                // A fresh capture of the renderer's script console for each pass, scanned
                // afterwards for error words.
                StringWriter debugConsole = new StringWriter();

                try
                {
                    // Reset so a successful second pass does not keep the failure code set by the
                    // first.
                    retVal = 0;

                    // With no pixel size the page uses named paper, and LAYOUT 1 swaps width and
                    // height for landscape.
                    if (desiredWidth == 0)
                    {
                        switch (paperSize)
                        {
                            case 1:
                                //A4    8.27 x 11.69 inches
                                EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(EO.Pdf.PdfPageSizes.A4.Width, EO.Pdf.PdfPageSizes.A4.Height);
                                if (1 == layout)
                                    EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(EO.Pdf.PdfPageSizes.A4.Height, EO.Pdf.PdfPageSizes.A4.Width);
                                break;

                            case 2:
                                //A3    11.69 x 16.54 inches
                                EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(EO.Pdf.PdfPageSizes.A3.Width, EO.Pdf.PdfPageSizes.A3.Height);
                                if (1 == layout)
                                    EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(EO.Pdf.PdfPageSizes.A3.Height, EO.Pdf.PdfPageSizes.A3.Width);
                                break;

                            case 0:
                            default:
                                // Letter 8.5 x 11 inches
                                EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(EO.Pdf.PdfPageSizes.Letter.Width, EO.Pdf.PdfPageSizes.Letter.Height);
                                if (1 == layout)
                                {
                                    EO.Pdf.HtmlToPdf.Options.PageSize = new SizeF(EO.Pdf.PdfPageSizes.Letter.Height, EO.Pdf.PdfPageSizes.Letter.Width);
                                }
                                break;

                        }

                        // The margin is in the same inch units as PageSize and is trimmed from
                        // every side. A Letter page of 8.5 by 11 therefore gets an output area of
                        // 8.3 by 10.8.
                        float margin = 0.1f;
                        EO.Pdf.HtmlToPdf.Options.OutputArea = new System.Drawing.RectangleF(
                            margin, margin, (EO.Pdf.HtmlToPdf.Options.PageSize.Width - 2 * margin), ((EO.Pdf.HtmlToPdf.Options.PageSize.Height) - 2 * margin)
                            );
                        Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("Using width={0}, height={1}, landscape={2}", EO.Pdf.HtmlToPdf.Options.PageSize.Width, EO.Pdf.HtmlToPdf.Options.PageSize.Height, (1 == layout) ? "true" : "false"));


                    }
                    else
                    {
                        // Pixels become inches at 96 per inch. 1200 by 600 pixels gives a 12.5 by
                        // 6.25 inch page, and after margins a 12.3 by 6.05 inch output area.
                        float width = (float)(desiredWidth) / 96; // we used to multiple this by 96 dpi (which makes our PDFs super hi res), now leaving it at 96 dpi
                        float height = (float)(desiredHeight) / 96;

                        EO.Pdf.HtmlToPdf.Options.PageSize = new System.Drawing.SizeF(width, height);

                        float margin = 0.1f;
                        EO.Pdf.HtmlToPdf.Options.OutputArea = new System.Drawing.RectangleF(
                            margin, margin, (EO.Pdf.HtmlToPdf.Options.PageSize.Width - 2 * margin), ((EO.Pdf.HtmlToPdf.Options.PageSize.Height) - 2 * margin)
                            );
                        Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("Using width={0}, height={1}, landscape={2}", EO.Pdf.HtmlToPdf.Options.PageSize.Width, EO.Pdf.HtmlToPdf.Options.PageSize.Height, (1 == layout) ? "true" : "false"));

                    }

                    // Seconds to milliseconds, so 65 becomes 65000.
                    EO.Pdf.HtmlToPdf.Options.MinLoadWaitTime = 1000 * convertDelay;

                    //  Absolute URLs are URLs that resource on the local computer, usually starting with file:// or file:/// (on Mac and Unix systems).
                    //  Relative URLs are URLs that are neither absolute URLs nor data URLs. They usually point to external resources on the web.
                    //  Remote URLs are absolute URLs or data URLs.
                    EO.Pdf.HtmlToPdf.Options.NoLink = true;

                    // Page bitmaps are requested only for image output, since they are read back
                    // below to build the JPG or PNG.
                    EO.Pdf.HtmlToPdf.Options.GeneratePageImages = doJPGconversion;

                    EO.Pdf.HtmlToPdf.Options.SSLVerificationMode = EO.Pdf.SSLVerificationMode.Full;

                    // 2 minutes 
                    EO.Pdf.HtmlToPdf.EngineIdleTimeout = new TimeSpan(0, 2, 0);

                    // pull off the session ID if it is passed in
                    Uri uri = new Uri(url);

                    // An SSID query parameter is handed to the renderer as the app_sessionid
                    // cookie, so the page loads in that session. An absent or empty SSID adds no
                    // cookie.
                    var queryStringFields = HttpUtility.ParseQueryString(uri.Query);
                    var ssid = queryStringFields.Get("SSID");

                    if (null != ssid && ssid.Length != 0)
                    {
                        EO.Pdf.HtmlToPdf.Options.Cookies.Add(new System.Net.Cookie("app_sessionid", ssid));
                    }


                    EO.Pdf.HtmlToPdf.DebugConsole = debugConsole;


                    // Worker Process Renderer, located beside this executable
                    string workerExe = Assembly.GetExecutingAssembly().Location;
                    // Strips the four-character ".exe" and appends "_PDF_Renderer.exe", so an
                    // assembly at dir\PelleRa.exe uses dir\PelleRa_PDF_Renderer.exe as the worker
                    // process. This relies on the assembly location ending in .exe.
                    workerExe = workerExe.Substring(0, workerExe.Length - (".exe".Length));
                    workerExe += "_PDF_Renderer.exe";
                    EO.Base.Runtime.InitWorkerProcessExecutable(workerExe);

                    ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("[try {2}] Starting save of [{0}] from [{1}]", outputLocation, url, tryPass));
                    if (tryPass == 0)
                    {
                        EO.Pdf.HtmlToPdf.ConvertUrl(
    url, outputLocation);
                    }
                    else
                    {
                        // for some reason, the HTML is no longer downloaded, so we do it here
                        int last_slash_idx = url.LastIndexOf('/');
                        // The base URL keeps everything up to and including the last slash, so
                        // relative links in the downloaded HTML resolve against the page's folder.
                        // The search runs over the whole URL, query string included.
                        string base_url = url.Substring(0, last_slash_idx + 1);

                        TimeSpan timeToLoad;
                        string html = DownloadPage(url, out timeToLoad);
                        EO.Pdf.HtmlToPdf.Options.BaseUrl = base_url;
                        EO.Pdf.HtmlToPdf.ConvertHtml(html, outputLocation);
                    }

                    if (doJPGconversion)
                    {
                        // Several page images are stacked top to bottom on one white canvas as
                        // wide as the widest page. Pages of 800x1000 and 780x1000 give an 800x2000
                        // image, with the narrower page left-aligned.
                        if (EO.Pdf.HtmlToPdf.Result.PageImages.Length > 1)
                        {
                            int total_height = 0;
                            int total_width = 0;
                            foreach (var img in EO.Pdf.HtmlToPdf.Result.PageImages)
                            {
                                total_height += img.Height;
                                total_width = Math.Max(total_width, img.Width);
                            }

                            using (Bitmap final = new Bitmap(total_width, total_height))
                            {

                                using (Graphics g = Graphics.FromImage(final))
                                {
                                    using (Brush b = new SolidBrush(Color.White))
                                    {
                                        g.FillRectangle(b, 0, 0, total_width, total_height);
                                    }                                        
                                    int y_position = 0;
                                    foreach (var img in EO.Pdf.HtmlToPdf.Result.PageImages)
                                    {
                                        g.DrawImage(img, 0, y_position);
                                        y_position += img.Height;
                                    }
                                    // Saved once, after all pages are drawn, in the format chosen
                                    // from the requested extension.
                                    final.Save(finalJPGoutLocation, imgFormat);
                                }
                            }
                        }
                        else if (EO.Pdf.HtmlToPdf.Result.PageImages.Length > 0)
                        {
                            // A single page image is saved as is.
                            EO.Pdf.HtmlToPdf.Result.PageImages[0].Save(finalJPGoutLocation, imgFormat);
                        }

                        ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("Saved JPG {0}", finalJPGoutLocation));
                        // Removes the intermediate PDF so only the requested image remains at the
                        // caller's path.
                        File.Delete(outputLocation);
                    }

                    string debugStr = debugConsole.ToString();
                    // Script console output is logged only when it mentions ERROR, FAIL or
                    // EXCEPTION in any letter case. Each logged index is the first hit of that
                    // word, or -1.
                    if (0 != debugStr.Length)
                    {
                        string upperCopy = debugStr.ToUpper();
                        int errInd = upperCopy.IndexOf("ERROR");
                        int failInd = upperCopy.IndexOf("FAIL");
                        int expInd = upperCopy.IndexOf("EXCEPTION");

                        if (-1 != errInd || -1 != failInd || -1 != expInd)
                        {
                            ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)",
                                string.Format("Javascript output (errInd={0}, failInd={1}, expInd={2}:\r\n{3}", errInd, failInd, expInd, debugStr));
                        }
                    }

                    ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("[try {2}] Finished save of [{0}] from [{1}]", outputLocation, url, tryPass));

                    bGotSuccess = true;
                }
                catch (Exception exp)
                {
                    // Same scan as on success, so script errors behind a render failure also reach
                    // the log.
                    string debugStr = debugConsole.ToString();
                    if (0 != debugStr.Length)
                    {
                        string upperCopy = debugStr.ToUpper();
                        int errInd = upperCopy.IndexOf("ERROR");
                        int failInd = upperCopy.IndexOf("FAIL");
                        int expInd = upperCopy.IndexOf("EXCEPTION");

                        if (-1 != errInd || -1 != failInd || -1 != expInd)
                        {
                            ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)",
                                string.Format("Javascript Exception output (errInd={0}, failInd={1}, expInd={2}:\r\n{3}", errInd, failInd, expInd, debugStr));
                        }
                    }

                    // The renderer's own log is appended to the exception text in the error
                    // record.
                    string theMessage = exp.ToString();
                    theMessage += Environment.NewLine;
                    theMessage += EO.Base.Runtime.GetLogs();

                    ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("[try {3}] Exception: {0}, Stack={1}, URL={2}, Log={4}", exp.Message, exp.StackTrace, url, tryPass, theMessage));
                    // The failure code stays unless a later pass succeeds and resets it.
                    retVal = 0x80000008;
                    TimeSpan pageDL_time;
                    // Probes whether the page is reachable at all. If it cannot be downloaded,
                    // bGotSuccess is set to stop retrying, since the second pass would need that
                    // same download, and the failure code is returned. If it downloads, its length
                    // and load time are logged and the next pass renders from fetched HTML.
                    string pageHTML = DownloadPage(url, out pageDL_time);
                    long pageLen = -1;
                    if (pageHTML == null)
                        bGotSuccess = true;
                    else
                        pageLen = pageHTML.Length;

                    ReqRespDNClient.Request.RecordErrMsg("Helper.HandlePDFRequest (EO.PDF)", string.Format("[try {2}] DBG: pageLen={0}, pageLoad={1}ms", pageLen, pageDL_time.TotalMilliseconds, tryPass));
                }
            }

            // Publishes completion. Waiting workers then see bInProgress false and may copy this
            // output for the next 15 seconds. The entry is written back under the lock because
            // other workers read it.
            repStatus.finishedTime = DateTime.Now;
            repStatus.bInProgress = false;

            lock (m_pdfInProgress)
            {
                m_pdfInProgress[reportKey] = repStatus;
            }
            return retVal;
        }


        /// <summary>
        /// Sets process-wide COM security with packet-privacy authentication and delegate
        /// impersonation, and records the HRESULT in coInitSecurityRetVal.
        /// </summary>
        public Program()
        {
            try
            {
                // Everything calls into our DLLs here to make sure that our DLLs are loaded as this is a starting point in the program   :-)
                coInitSecurityRetVal = NativeMethods.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, NativeMethods.RpcAuthnLevel.PktPrivacy, NativeMethods.RpcImpLevel.Delegate, IntPtr.Zero, NativeMethods.EoAuthnCap.None, IntPtr.Zero);

                // A non-S_OK result is only traced; startup continues either way.
                if(coInitSecurityRetVal != NativeMethods.S_OK)
                {
                    Trace.Write(string.Format("Helper: CoInitializeSecurity returned {0}", coInitSecurityRetVal));
                }
            }
            catch(Exception exp)
            {
                // The exception and one level of inner exception go to Trace, and the process
                // carries on without the security setting.
                string trace = String.Format("Helper: CoInitializeSecurity Msg: {0}\r\nHelper: HResult: {1}\r\nHelper: Source: {2}\r\nHelper: Stack: {3}\r\n\r\n", exp.Message, exp.HResult, exp.Source, exp.StackTrace);

                if (exp.InnerException != null)
                    trace += string.Format("Helper: INNER Exception\r\nHelper: Msg: {0}\r\nHelper: HResult: {1}\r\nHelper: Source: {2}\r\nHelper: Stack: {3}\r\n\r\n",
                        exp.InnerException.Message, exp.InnerException.HResult, exp.InnerException.Source, exp.InnerException.StackTrace);

                Trace.Write(trace);
            }
        }

        /// <summary>
        /// Timer handler that runs every two minutes from Main and sends a secure ping. The answer
        /// and status code are not examined.
        /// </summary>
        static private void sessionKeepAlive_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!bDidFirstKeepAlive)
            {
                bDidFirstKeepAlive = true;
                Request.RecordErrMsg("sessionKeepAlive_Elapsed", "Sending first keep alive");
            }

            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            string answer = "";
            ReqRespDNClient.Request.rrCode ansCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            req.SendRequest(RID_SECURE_PING_HOST, "", ref answer, ref ansCode, true, "sessionKeepAlive_Elapsed");
        }


        /// <summary>
        /// Fires when the per-run allowance runs out. It requests a graceful stop, so the main loop
        /// exits once in-flight work drains; the log write runs on its own thread.
        /// </summary>
        static private void opTimeout_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StartShutdown(false);

            Thread logThread = new Thread(new ThreadStart(() =>
            {
                Request.RecordErrMsgDirect("MiveRex", "Timed out -- trying to shut down");
            }));
            logThread.Start();
        }

        /// <summary>
        /// Fires at killAtMinutes. It starts the log write on a new thread, then
        /// StartShutdown(true) sleeps two seconds, which gives that thread time to write before the
        /// process exits with code 1.
        /// </summary>
        static private void forceShutdownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread logThread = new Thread(new ThreadStart(() =>
            {
                Request.RecordErrMsgDirect("MiveRex", "Final time out -- forcing shut down");
            }));
            logThread.Start();

            StartShutdown(true);
        }


        /// <summary>
        /// Raised when the parent process named by positional argument 7 exits. The helper then
        /// exits at once instead of draining requests.
        /// </summary>
        static private void parentProcess_Exited(object sender, EventArgs e)
        {
            Thread logThread = new Thread(new ThreadStart(() =>
            {
                Request.RecordErrMsgDirect("MiveRex", "Parent shutdown -- shutting down NOW");
            }));
            logThread.Start();

            StartShutdown(true);
        }


        /// <summary>
        /// Common stop path. It signals the shared shutdown event, tells Request to stop, and
        /// clears bKeepRunning so the main loop winds down. With bImmediateShutdown it waits two
        /// seconds and then ends the process with exit code 1, without waiting for workers.
        /// </summary>
        static private void StartShutdown(bool bImmediateShutdown)
        {
            if(shuttingDownNotification != null)
                shuttingDownNotification.Set();
            shuttingDownNotification = null;


            ReqRespDNClient.Request.ShutdownNotification();
            bKeepRunning = false;

            if (bImmediateShutdown)
            {
                Thread.Sleep(2000);
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// Logs the calling thread's principal name and the principal's type name, with placeholder
        /// text where a part is null. Main calls it at startup and every worker calls it, showing
        /// which identity each runs under.
        /// </summary>
        public static void LogThreadPrincipal()
        {
            IPrincipal threadPrincipal = System.Threading.Thread.CurrentPrincipal;

            if (threadPrincipal != null)
            {
                string msg = "";

                if (threadPrincipal.Identity != null)
                {
                    if (threadPrincipal.Identity.Name != null)
                        msg = threadPrincipal.Identity.Name;
                    else
                        msg = "Identity.Name is null";

                }
                else
                    msg = "Identity is null";

                if (threadPrincipal.GetType() != null)
                {
                    if (threadPrincipal.GetType().Name != null)
                        msg += string.Format(" [{0}]", threadPrincipal.GetType().Name);
                    else
                        msg += " [type.Name is null]";
                }
                else
                    msg += " [type is null]";

                ReqRespDNClient.Request.RecordErrMsg("Helper",
                    string.Format("Thread Principal: {0}", msg));

            }
            else
            {
                ReqRespDNClient.Request.RecordErrMsg("Helper",
                    string.Format("Thread Principal: null"));
            }
        }

        /// <summary>
        /// Reads sixteen positional arguments, sets up logging, timers and the shared-memory
        /// channel, then serves requests until shutdown. Any exception is logged and falls through
        /// to the shutdown steps at the end.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // make sure we initalize the linker on the PelleRa.exe so it loads and inits the PAManagedData.dll first thing

                Program progObj = new Program();

                // Makes the process's Windows identity the principal for this thread and for
                // threads created later, which is what LogThreadPrincipal then reports.
                AppDomain.CurrentDomain.SetThreadPrincipal(new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()));
                System.AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);


                // Times the startup diagnostics. TimeSpan.Seconds is only the seconds component,
                // so a 75-second gap would show as 15 in TS and PCL.
                DateTime dtMark = DateTime.Now;
                string msg = "";
                msg += string.Format("CLR: {0}, ", System.Environment.Version.ToString());
                msg += string.Format("Runtime: {0}, ", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
                msg += string.Format("PowerShell versions: {0}, ", PowerShell.GetSupportedPowerShellVersions());
                if (-1 != coInitSecurityRetVal)
                    msg += string.Format("CoInitSec: {0}, ", coInitSecurityRetVal.ToString("X"));
                WindowsIdentity me = WindowsIdentity.GetCurrent();
                msg += string.Format("running as {0}, ", me.Name);

                msg += string.Format("TS:{0}, ", (DateTime.Now - dtMark).Seconds);

                Trace.WriteLine(msg);
                CommandLine.Utility.Arguments commandLine = new CommandLine.Utility.Arguments(args);
                // Cleared before parsing. The test path sets it to "testing", and the normal path
                // sets it to argument 0.
                Request.sHostServer = "";

                // if we are started with no args, log it for background-service testing
                if (args.Length == 0 || commandLine.Contains("RUN-CHECK"))
                {
                    // Test start, taken with no arguments or a RUN-CHECK switch. It logs the
                    // runtime summary and shows it in a message box that blocks until dismissed,
                    // then exits with code 1 two seconds later.
                    Request.sHostServer = "testing";
                    string testMsg = string.Format("BraviRa Started successfully.\r\n{0}", msg);
                    Request.RecordErrMsg("Main", "RUN-CHECK tests OK");
                    Request.RecordErrMsg("Main", testMsg);

                    NativeMethods.MessageBoxW(IntPtr.Zero, testMsg, "Start Test", 0);

                    StartShutdown(true);
                    return;
                }



                Request.RecordErrMsg("Main-Start-Log", msg);
                Request.DoQueuedLogging();

                // OK, lets kick this off
                // Watch for unhandled exceptions
                Request.EnableExceptionHandling();

                // Process-wide HTTP settings for all later requests. Idle connections never
                // expire, certificates are checked by Request.ValidateServerCertificate, the
                // Expect: 100-continue handshake is off, and the Nagle delay is off.
                ServicePointManager.MaxServicePointIdleTime = -1;
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(Request.ValidateServerCertificate);
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;

                // Positional arguments 0 to 15 come in a fixed order. Numeric ones get a leading
                // "0" so an empty string parses as 0: "" becomes "0", and "443" becomes "0443",
                // which is 443. Fewer than sixteen arguments throws, and the top-level catch
                // handles it.
                Request.sHostServer = commandLine.OrigArgs[0]; // args[0];
                Request.sPort = Convert.ToUInt16("0" + commandLine.OrigArgs[1]); // args[1]);
                uint dataSize = Convert.ToUInt32("0" + commandLine.OrigArgs[2]); // args[2]);
                string mapName = commandLine.OrigArgs[3]; // args[3];
                string readyEvent = commandLine.OrigArgs[4]; // args[4];
                string doneEvent = commandLine.OrigArgs[5]; // args[5];
                string shutdownNotification = commandLine.OrigArgs[6]; // args[6];
                int pid = Convert.ToInt32("0" + commandLine.OrigArgs[7]); // args[7]);

                if (commandLine.OrigArgs[8] == "D")
                    bDebugging = true;

                Request.sLogFilePath = commandLine.OrigArgs[9];

                // TryParse leaves 0 on an empty or bad value, and the next check replaces 0 with
                // 20000000.
                Int32.TryParse(commandLine.OrigArgs[10], out Request.sMaxLogFileSize);

                if(Request.sMaxLogFileSize == 0)
                    Request.sMaxLogFileSize = 20000000;

                uint maxThreads = Convert.ToUInt32("0" + commandLine.OrigArgs[11]); // args[11]);
                uint killAtMinutes = Convert.ToUInt32("0" + commandLine.OrigArgs[12]); // args[12]);

                Request.sAlternateAPIHostServer = commandLine.OrigArgs[13];
                Request.sAlternateAPIHostPort = Convert.ToUInt16("0" + commandLine.OrigArgs[14]);

                uint runTimeInMinutesMaxBeforeTimeOut = Convert.ToUInt32("0" + commandLine.OrigArgs[15]);

                LogThreadPrincipal();

                if (bDebugging)
                {
                    string origCmd = "";
                    for (int ii = 0; ii < commandLine.OrigArgs.Length; ii++)
                    {
                        origCmd += string.Format("{0} ", commandLine.OrigArgs[ii]);
                    }

                    Request.RecordErrMsg("Helper", string.Format("DEBUG: Helper Cmd: {0}", origCmd));
                }








                // Defaults and bounds: 20 pool threads, a run allowance of 15 minutes with a floor
                // of 5, and a kill time of 30 minutes kept at least 10 minutes past the allowance.
                // An allowance of 3 becomes 5 while a kill time of 0 becomes 30; an allowance of
                // 25 pushes the kill time to 35.
                if (maxThreads == 0)
                    maxThreads = 20;

                if (runTimeInMinutesMaxBeforeTimeOut == 0)
                    runTimeInMinutesMaxBeforeTimeOut = 15;

                // min is 5 minutes
                if (runTimeInMinutesMaxBeforeTimeOut < 5)
                    runTimeInMinutesMaxBeforeTimeOut = 5;

                // 30 min default to kill the process
                if (killAtMinutes == 0)
                    killAtMinutes = 30;

                // keep killAtMinutes at least 10 minutes beyond runTimeInMinutesMaxBeforeTimeOut
                if (killAtMinutes < (runTimeInMinutesMaxBeforeTimeOut + 10))
                    killAtMinutes = runTimeInMinutesMaxBeforeTimeOut + 10;


                // default to maximum # of threads
                System.Threading.ThreadPool.SetMaxThreads((int)maxThreads, (int)maxThreads);
                msg += string.Format("maxT:{0} kTM:{1}, runM:{2} ", maxThreads, killAtMinutes, runTimeInMinutesMaxBeforeTimeOut);

                // max minutes per run allowance
                System.Timers.Timer timer = new System.Timers.Timer(runTimeInMinutesMaxBeforeTimeOut * 60 * 1000);
                // Minutes become milliseconds, so 15 gives 900000. When it elapses, a graceful
                // stop starts.
                timer.Elapsed += new System.Timers.ElapsedEventHandler(opTimeout_Elapsed);
                timer.Start();

                // Force-exit backstop. It always falls at least 10 minutes after the graceful
                // stop, which gives workers time to drain.
                System.Timers.Timer killTimer = new System.Timers.Timer(killAtMinutes * 60 * 1000);
                killTimer.Elapsed += new System.Timers.ElapsedEventHandler(forceShutdownTimer_Elapsed);
                killTimer.Start();


                // Every 120000 ms the secure ping keeps the server session alive.
                System.Timers.Timer sessionKeepAlive = new System.Timers.Timer(60 * 2 * 1000);
                sessionKeepAlive.Elapsed += new System.Timers.ElapsedEventHandler(sessionKeepAlive_Elapsed);
                sessionKeepAlive.Start();


                msg += string.Format("PCL:{0} ", (DateTime.Now - dtMark).Seconds);


                Request.RecordErrMsg("Helper", String.Format("Helper starting up - {0}, ver={1}, log={2}", readyEvent, Assembly.GetExecutingAssembly().GetName().Version, msg));
                System.OperatingSystem osInfo = System.Environment.OSVersion;
                Request.RecordErrMsg("Helper", String.Format("OS: {0}", osInfo.VersionString));

                Request.RecordErrMsg("Helper", String.Format("Installed .NET versions: "));
                foreach(string s in ReqRespDNClient.Request.GetInstalledDotNetVersions())
                {
                    Request.RecordErrMsg("Helper", s);
                }

                string protoStr = "SChannel (client) supported protocols: ";
                foreach(string s in ReqRespDNClient.Request.GetSChannelSupportedProtocols())
                {
                    protoStr += string.Format("{0}, ", s);
                }
                Request.RecordErrMsg("Helper", protoStr);






                // Attaches the shared block. dataSize, from argument 2, must cover the 16-byte
                // header plus the request text the parent writes.
                m_mmf.Open(mapName);

                m_dataStream = m_mmf.MapView(MapAccess.FileMapAllAccess, 0, dataSize);

                // Named events shared with the parent, all auto-reset, so each Set releases one
                // waiter. The parent sets readyHandle for each request, this loop sets doneHandle
                // after each reply, and StartShutdown signals the third.
                EventWaitHandle readyHandle = new EventWaitHandle(false, EventResetMode.AutoReset, readyEvent);
                EventWaitHandle doneHandle = new EventWaitHandle(true, EventResetMode.AutoReset, doneEvent);
                shuttingDownNotification = new EventWaitHandle(false, EventResetMode.AutoReset, shutdownNotification);

                // Watches the parent process, so its exit stops this helper at once.
                // GetProcessById throws when that process is already gone, which ends startup
                // through the top-level catch.
                Process parent = Process.GetProcessById(pid);
                parent.EnableRaisingEvents = true;
                parent.Exited += new EventHandler(parentProcess_Exited);


                // we send this in the heartbeat, but we don't want the background client to be throttled by being BelowNormal because of the startup check
                ReqRespDNClient.Request req = new ReqRespDNClient.Request();
                string ans = "";
                ReqRespDNClient.Request.rrCode ansStatus = ReqRespDNClient.Request.rrCode.S_SUCCESS;

                // Startup ping, retried once. A failure is logged but does not stop startup.
                bool bSentPing = req.SendRequest(RID_PING_HOST, "", ref ans, ref ansStatus, false, "HelperStartup");
                if (!bSentPing)
                    bSentPing = req.SendRequest(RID_PING_HOST, "", ref ans, ref ansStatus, false, "HelperStartup"); // try once more

                if (!bSentPing)
                    Request.RecordErrMsg("Helper", "Failed to send initial ping");
                else
                    Request.RecordErrMsg("Helper", "Initial ping succeeded");




                // Handshake that gives the parent this process id. For pid 4321, "GO 4321" plus
                // two nulls is 9 UTF-16 characters, 18 bytes, written from offset 0.
                string toSend = string.Format("GO {0}\0\0", System.Diagnostics.Process.GetCurrentProcess().Id);
                byte[] toSendBytes = Encoding.Unicode.GetBytes(toSend);
                m_dataStream.Seek(0, SeekOrigin.Begin);
                m_dataStream.Write(toSendBytes, 0, toSendBytes.Length);
                m_dataStream.Flush();

                Request.RecordErrMsg("Helper", String.Format("Helper wrote: GO {0}", System.Diagnostics.Process.GetCurrentProcess().Id));

                // The process runs at below-normal priority while this dispatch thread runs at
                // highest. Accepting requests stays responsive while the workers run at lower
                // priority.
                System.Diagnostics.Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Highest;


                string debugMsg = "";


                // Counts consecutive passes with no worker running. Once shutdown starts, the loop
                // ends only after two such passes.
                int notInUse = 0;

                // Sequence of the last request answered. 0 means none yet, and a request sequence
                // of 0 is never accepted.
                uint lastReadSeq = 0;

                // Example: bKeepRunning is cleared with no workers and no new requests. notInUse
                // becomes 1, then 2, over two waits of up to 5 seconds each, and then the
                // condition fails and the loop ends.
                while (bKeepRunning || (inProgressRequests > 0 || notInUse < 2))
                {
                    if (inProgressRequests == 0)
                        notInUse++;
                    else
                        notInUse = 0;

                    // Waits at most 5 seconds, so the exit condition is re-checked even when no
                    // request arrives.
                    if (readyHandle.WaitOne(new TimeSpan(0, 0, 5), false))
                    {
                        notInUse = 0;

                        debugMsg = "";

                        DateTime dtReqStart = System.DateTime.Now;

                        // Reads the request sequence, then the whole block, then the sequence
                        // again, with barriers keeping those reads in order. A zero or changed
                        // sequence means the parent was writing meanwhile, so this copy is dropped
                        // and the loop waits for the next signal.
                        uint readSeq = m_dataStream.ReadUInt32At(SM_REQUEST_SEQ_OFFSET);
                        System.Threading.Thread.MemoryBarrier();

                        m_dataStream.Seek(0, SeekOrigin.Begin);
                        byte[] bytes = new byte[dataSize];
                        m_dataStream.Read(bytes, 0, (int)dataSize);
                        System.Threading.Thread.MemoryBarrier();
                        uint readSeq_end = m_dataStream.ReadUInt32At(SM_REQUEST_SEQ_OFFSET);

                        if (readSeq == 0 || readSeq != readSeq_end)
                        {
                            Request.RecordErrMsg("Helper", String.Format("Request changed while reading it (seq {0} -> {1}), waiting for the new request", readSeq, readSeq_end));
                            continue;
                        }

                        // ignore resets
                        if (readSeq == lastReadSeq)
                        {
                            // A repeated signal for a sequence already answered gets no new reply
                            // and no new key.
                            Request.RecordErrMsg("Helper", String.Format("Ignoring request seq {0}, already handled", readSeq));
                            continue;
                        }

                        // The request is UTF-16 text from byte 16, cut at the first null
                        // character, or at the end of the block when there is none.
                        string request = Encoding.Unicode.GetString(bytes, SM_REQUEST_OFFSET, bytes.Length - SM_REQUEST_OFFSET);

                        int nullLoc = request.IndexOf('\0');
                        if (nullLoc >= 0)
                            request = request.Substring(0, nullLoc);


                        debugMsg += string.Format("Read:{0}ms ", (DateTime.Now - dtReqStart).TotalMilliseconds);

                        // The reply defaults to uint.MaxValue, the in-progress value. A RETCODE
                        // with no '|' part also returns it.
                        uint returnCodeKey = uint.MaxValue;

                        // check to see if this is a status request
                        if (request.Length > 7 && request.Substring(0, 7) == "RETCODE")
                        {
                            // The second space-separated token is the target process id, and the
                            // text after the first '|' is the key. "RETCODE 4321 |77" asks process
                            // 4321 for key 77.
                            string[] retStatTokens = request.Split(' ');

                            int forPID = Convert.ToInt32("0" + retStatTokens[1]);

                            // skip the RETCODE request if it is not for us
                            if (forPID != System.Diagnostics.Process.GetCurrentProcess().Id)
                            {
                                // Not for this process, so the ready event is set again for
                                // another waiter on it. No reply is written and lastReadSeq is
                                // left unchanged.
                                Request.RecordErrMsg("Helper", string.Format("Skipping RETCODE request for PID {0}", forPID));
                                readyHandle.Set();
                                System.Threading.Thread.Sleep(1000);
                                continue;
                            }

                            string[] keyParts = request.Split('|');
                            if (keyParts.Length > 1)
                            {
                                // A known key returns its stored result, which is uint.MaxValue
                                // while still running. An unknown key returns uint.MaxValue - 1.
                                uint keyID = Convert.ToUInt32("0" + keyParts[1]);

                                lock (m_returnValues)
                                {
                                    if (m_returnValues.ContainsKey(keyID))
                                    {
                                        returnCodeKey = m_returnValues[keyID];
                                    }
                                    else
                                        returnCodeKey = uint.MaxValue - 1;
                                } // end lock
                            } // end if we are using keyed requests

                            debugMsg += string.Format("GetRetCode:{0}ms ", (DateTime.Now - dtReqStart).TotalMilliseconds);
                        }
                        else
                        {
                            // During shutdown new work is refused: the signal is handed back to
                            // the event and no reply is written.
                            if (!bKeepRunning)
                            {
                                readyHandle.Set();
                                System.Threading.Thread.Sleep(1000);
                                continue;
                            }

                            // otherwise, set a return code entry, queue the reqeust, and respond that the request is in progress

                            for (; ; )
                            {
                                // a key of zero is never used
                                uint candidateKey = 0;
                                // Draws until nonzero, and the outer loop draws again until the
                                // key is not already in m_returnValues. Random.Next stays below
                                // int.MaxValue, so a key never equals the reserved values near
                                // uint.MaxValue.
                                for (; candidateKey == 0; candidateKey = (uint)(new Random()).Next()) { }

                                returnCodeKey = candidateKey;

                                lock (m_returnValues)
                                {
                                    if (!m_returnValues.ContainsKey(returnCodeKey))
                                    {
                                        // Marked in progress before the worker is queued. A
                                        // RETCODE that arrives at once therefore gets
                                        // uint.MaxValue rather than the unknown-key value.
                                        m_returnValues[returnCodeKey] = uint.MaxValue; // in progress status
                                        break;
                                    }
                                } // end lock
                            }


                            debugMsg += string.Format("SetRetCode:{0}ms ", (DateTime.Now - dtReqStart).TotalMilliseconds);

                            // spin up a thread to process the request.  This allows us to take the next request
                            System.Threading.Interlocked.Increment(ref inProgressRequests);
                            var cp = new CallParam();
                            cp.cmd = request;
                            cp.returnCodeKey = returnCodeKey;

                            // Queued to the thread pool capped at maxThreads, so the reply below
                            // goes out without waiting for the handler.
                            ThreadPool.QueueUserWorkItem(ProcessReq, cp);


                            debugMsg += string.Format("Queue:{0}ms ", (DateTime.Now - dtReqStart).TotalMilliseconds);
                        }



                        // Writes the reply value, then a barrier, then the sequence. A parent that
                        // sees its sequence at offset 4 also sees the matching value at offset 0.
                        m_dataStream.WriteUInt32At(SM_REPLY_VALUE_OFFSET, returnCodeKey);
                        System.Threading.Thread.MemoryBarrier();
                        m_dataStream.WriteUInt32At(SM_REPLY_SEQ_OFFSET, readSeq);
                        m_dataStream.Flush();

                        lastReadSeq = readSeq;

                        debugMsg += string.Format("Write:{0}ms ", (DateTime.Now - dtReqStart).TotalMilliseconds);


                        // Tells the parent that the reply is in place.
                        doneHandle.Set();

                        // Dispatch passes taking over 5 seconds are logged with their per-step
                        // timings.
                        if ((DateTime.Now - dtReqStart).TotalSeconds > 5)
                        {
                            Request.RecordErrMsg("SLOW ", debugMsg);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any startup or loop exception ends serving. Only its message is logged, and the
                // shutdown steps below still run.
                Request.RecordErrMsg("Main-Top-Level-Exception", e.Message);
            }



            // Graceful stop first. The immediate exit below runs only when no worker is in
            // progress; otherwise Main simply returns.
            StartShutdown(false);


            // this is correct, do NOT change it 
            Request.RecordErrMsg("Helper", string.Format("Helper shutting down -- outstanding requests={0}",inProgressRequests));

            if (inProgressRequests == 0)
                StartShutdown(true);
        }

        /// <summary>
        /// Finds the ProcessThread whose id matches the calling thread's native id, so ProcessReq
        /// can sample its CPU time. Returns null when the process snapshot does not list it.
        /// </summary>
        public static ProcessThread GetCurrentProcessThread()
        {
            uint tid = NativeMethods.GetCurrentThreadId();

            foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
                if (thread != null && thread.Id == tid)
                    return thread;
            return null;
        }

        //
        // ProcessRequest
        private static void ProcessReq(Object stateInfo)
        {
            // Runs on a pool thread for each queued request. It times the handler in wall-clock
            // and CPU terms and stores the handler's result under the request's key.
            LogThreadPrincipal();


            string origCmd = "(not set)";

            if (stateInfo != null)
            {

                // The native thread is sampled before and after, so the CPU figure covers only
                // this request. When it is null, cpuPct stays 0.
                ProcessThread pt = GetCurrentProcessThread();

                TimeSpan cpuTimeStart = new TimeSpan();

                if (pt != null)
                {
                    cpuTimeStart = pt.TotalProcessorTime;
                }

                Stopwatch sw = new Stopwatch();
                sw.Start();


                CallParam cp = (CallParam)stateInfo;
                string cmd = cp.cmd;
                origCmd = cmd;
                try
                {
                    // first read the command then its arguments
                    int index = cmd.IndexOf('|');
                    // The command word is the text before the first '|', and the arguments are the
                    // rest. With no '|', Substring throws and the request is recorded as
                    // HELPER_E_EXCEPTION.
                    string[] cmdAndArgs = new string[2];
                    cmdAndArgs[0] = cmd.Substring(0, index);
                    cmdAndArgs[1] = cmd.Substring(index + 1, cmd.Length - (index + 1));

                    List<string> argSet = new List<string>();

                    // Splits the arguments on spaces and tabs outside double quotes. Quote
                    // characters stay in the tokens and runs of blanks give no empty tokens, so
                    // SERVER x "a b"  y yields SERVER, x, "a b" and y.
                    int iargStart = 0;
                    bool IsInQuotes = false;
                    int len = cmdAndArgs[1].Length;

                    int i = 0;
                    for (; i != len; i++)
                    {
                        switch (cmdAndArgs[1][i])
                        {
                            case '\t':
                            case ' ':

                                if (IsInQuotes)
                                    break;
                                else if (i > iargStart)
                                    argSet.Add(cmdAndArgs[1].Substring(iargStart, i - iargStart));
                                iargStart = i + 1;
                                break;
                            case '"':
                                IsInQuotes = !IsInQuotes;
                                break;
                        }
                    }

                    // Adds the last token, which has no trailing blank to end it.
                    if (i > iargStart)
                    {
                        argSet.Add(cmdAndArgs[1].Substring(iargStart, i - iargStart));
                    }

                    // Handlers then look values up by name, such as SERVER, DEXID or KEY.
                    CommandLine.Utility.Arguments commandLine = new CommandLine.Utility.Arguments(argSet.ToArray());
                    Request.RecordErrMsg("Helper.ProcessReq Start", String.Format("{0}, retKey:{1}", cmdAndArgs[0], cp.returnCodeKey));

                    uint ret = 0;


                    // Each handler returns the uint that a RETCODE poll later sees. SETSSID and
                    // SETAPISSID leave ret at 0.
                    switch (cmdAndArgs[0])
                    {
                        case "ESX_VERIFY":
                            {
                                ret = HandleESXVerify(commandLine);
                                break;
                            }


                        case "FULLESX":
                            {
                                ret = HandleGetFullESXInfo(commandLine);
                                break;
                            }

                        case "ESX_GET_VM_COUNTERS":
                            {
                                ret = HandleGetESXPerfCounterDefs(commandLine);
                                break;
                            }

                        case "ESX_GET_VM_COUNTER_VALS":
                            {
                                ret = HandleGetESXPerfCounterVals(commandLine);
                                break;
                            }


                        case "WMI":
                            {
                                ret = HandleWMIRequest(commandLine);
                                break;
                            }

                        case "PDF":
                            {
                                ret = HandlePDFRequest_EO(commandLine);
                                break;
                            }

                        case "2FAVERIFY":
                            {
                                ret = Handle2FAVerify(commandLine);
                                break;
                            }
                        case "MAKE2FAQRCODE":
                            {
                                ret = HandleMake2FAQRCode(commandLine);
                                break;
                            }

                        // AWS
                        case "AWSVERIFY":
                            {
                                ret = AWSQuery.HandleVerifyAWSCreds(commandLine, bDebugging);
                                break;
                            }
                        case "AWSGETREGIONS":
                            {
                                ret = AWSQuery.HandleGetRegions(commandLine, bDebugging);
                                break;
                            }

                        case "AWSGETMETRICS":
                            {
                                ret = AWSQuery.HandleGetCloudWatchMetrics(commandLine, bDebugging);
                                break;
                            }

                        case "AWSGETMETRICSVALUES":
                            {
                                ret = AWSQuery.HandleGetCloudWatchMetricValues(commandLine, bDebugging);
                                break;
                            }

                        case "AWSGETRESOURCES":
                            {
                                ret = AWSQuery.HandleGetAWSResources(commandLine, bDebugging);
                                break;
                            }


                        // Azure
                        case "AZUREVERIFY":
                            {
                                ret = AzureQuery.HandleVerifyAzureCreds(commandLine, bDebugging);
                                break;
                            }

                        case "AZUREGETRESOURCELIST":
                            {
                                ret = AzureQuery.HandleGetResourceListForCreds(commandLine, bDebugging);
                                break;
                            }

                        case "AZUREGET_METRICSLIST":
                            {
                                ret = AzureQuery.HandleGetMetricListForDevice(commandLine, bDebugging);
                                break;
                            }

                        case "AZUREGET_METRIC_VALS":
                            {
                                ret = AzureQuery.HandleGetMetricValues(commandLine, bDebugging);
                                break;
                            }

                        case "GET_SUPPORTED_POWERSHELL_VERS":
                            {

                                ret = PowerShell.HandleGetSupportedPowershellVersions(commandLine, bDebugging);
                                break;
                            }



                        // Powershell (local)
                        case "PSHELL_MON":
                            {

                                ret = PowerShell.HandlePowerShellScriptMonitor(commandLine, bDebugging);
                                break;
                            }

                        case "PSHELL_ACT":
                            {

                                ret = PowerShell.HandlePowerShellScriptAction(commandLine, bDebugging);
                                break;
                            }
                        // Hands the SESSID value to Request for its later calls.
                        case "SETSSID":
                            {
                                Request.SetSessionID(commandLine["SESSID"]);
                                break;
                            }

                        case "SETAPISSID":
                            {
                                Request.SetAPISessionID(commandLine["APISESSID"]);
                                break;
                            }



                        // Unknown command words store uint.MaxValue - 3 instead of running
                        // anything.
                        default:
                            {
                                Request.RecordErrMsg("MiveRex:ProcessReq", String.Format("Unrecognized command: {0} from string {1}", cmdAndArgs[0], cmd));
                                ret = uint.MaxValue - 3; // test failure status
                                break;
                            }
                    }

                    // Replaces the in-progress marker with the result.
                    lock (m_returnValues)
                    {
                        m_returnValues[cp.returnCodeKey] = ret;
                    }
                    sw.Stop();

                    // CPU share of wall time: 150 ms of CPU over 300 ms elapsed logs 50.0. A
                    // request finishing in under 1 ms logs 0.
                    double cpuPct = 0.0;

                    if (pt != null)
                    {
                        TimeSpan cpuEnd = pt.TotalProcessorTime;

                        if (sw.ElapsedMilliseconds != 0)
                            cpuPct = (100.0 * (cpuEnd - cpuTimeStart).TotalMilliseconds) / sw.ElapsedMilliseconds;
                    }


                    Request.RecordErrMsg("Helper.ProcessReq Finished", String.Format("{0}, retKey:{1}, retVal:{2}, time:{3}ms, cpu:{4}%", cmdAndArgs[0], cp.returnCodeKey, ret, sw.ElapsedMilliseconds, cpuPct.ToString("F1")));
                }
                catch (Exception exp)
                {
                    // Any exception, including one from argument parsing, stores
                    // HELPER_E_EXCEPTION, so a poll stops seeing the in-progress value.
                    Request.RecordException("Helper.ProcessReq", exp, string.Format("origCmd={0}", origCmd));
                    string requestDetail = string.Format("req={0}\r\nmsg={1}\r\nstack={2}", origCmd, exp.Message, exp.StackTrace);

                    lock (m_returnValues)
                    {
                        m_returnValues[cp.returnCodeKey] = HELPER_E_EXCEPTION;

                        if (requestDetail.Contains("!!0[]"))
                        {
                            m_returnValues[cp.returnCodeKey] = HELPER_E_EXCEPTION;
                        }
                    }
                } // end catch
            }

            else
            {
                Request.RecordErrMsg("Helper.ProcessReq", "Got NULL params");
            }

            // Decremented on every path, the null-state one included, to balance the increment
            // made before queueing.
            System.Threading.Interlocked.Decrement(ref inProgressRequests);
        } // end ProcessRequest



        /// <summary>
        /// Logs msg under caller when it is non-empty, then empties it. The VMware query steps
        /// share one buffer, so each step's messages are logged once.
        /// </summary>
        private static void LogAndClear(string caller, ref string msg)
        {
            if (0 != msg.Length)
                Request.RecordErrMsg(caller, msg);

            msg = "";
        }

        /// <summary>
        /// Returns a host object to the cache after a successful request, or disconnects it. Only
        /// objects created under 5 minutes ago are kept: one created 4 minutes ago is stored, one
        /// created 6 minutes ago is disconnected. If another worker already stored a host for the
        /// same CID, this one is disconnected instead.
        /// </summary>
        private static void SaveVMWareHostObj(VMWareClient.VMWareHost hostObj, uint targetCompID, ref string debugPos)
        {
            lock (m_esxHostMap)
            {
                bool bSaveObj = false;

                if ((DateTime.Now - hostObj.CreatedTime()).TotalMinutes < 5)
                    bSaveObj = true;

                if (bSaveObj)
                {
                    debugPos = "returning host";
                    if (!m_esxHostMap.ContainsKey(targetCompID))
                        m_esxHostMap.Add(targetCompID, hostObj);
                    else
                    {
                        bSaveObj = false;
                    }
                }
                if (!bSaveObj)
                {
                    debugPos = "host disconnect 2";
                    hostObj.Disconnect();
                    hostObj = null;
                }
            } // end host lock
        }

        /// <summary>
        /// Supplies a host for targetCompID. It takes the cached object unless bSkipCache is
        /// nonzero and probes it; otherwise it connects a new one and logs in when a user name is
        /// given. On failure it sets retCode 1 for connect, 2 for login or 5 for unexpected errors,
        /// with errID 1, 2 or 3 and text in errInfo. Callers drop the object on any nonzero code
        /// and return it through SaveVMWareHostObj otherwise.
        /// </summary>
        private static VMWareClient.VMWareHost GetVMWareHostObj(string funcName,
            uint targetCompID,
            string targetCompName,
            uint bSkipCache,
            string userName,
            string password,
            bool bLogPW,
            ref string debugPos,
            ref string errInfo,
            ref int errID,
            ref uint   retCode

)
        {
            string msg = "";

            retCode = 0;
            errID = 0;
            errInfo = "";


            // start by attempting to reacquire an already-existing ESX host
            // this is very important -- it allows us to preserve internal session ID's, which allow us to
            //  not re-query for data we already have
            VMWareClient.VMWareHost hostObj = null;
            try
            {
                debugPos = "checking for host";
                // Removing the map entry gives this request sole use of the object until it is
                // saved back.
                if (0 == bSkipCache)
                {
                    lock (m_esxHostMap)
                    {
                        if (m_esxHostMap.ContainsKey(targetCompID))
                        {
                            hostObj = m_esxHostMap[targetCompID];
                            m_esxHostMap.Remove(targetCompID); // delete the table entry

                            Request.RecordErrMsg(string.Format("{0} - using cached connection", funcName), "");
                        }
                    }
                }

                if (null != hostObj)
                {
                    try
                    {
                        debugPos = "before hostObj probe";
                        // Probe call. Any exception means the cached session is unusable, and a
                        // new connection is made.
                        hostObj.QueryStaticHostInformation(ref msg); // throws an exception if the last connect did not did not work
                    }
                    catch (Exception exp)
                    {
                        Request.RecordErrMsg(string.Format("{0} - cached connection not valid - will create new connection", funcName), "");
                        hostObj = null;
                    }
                } // end if host is still OK


                // init a host object if we don't have one
                if (null == hostObj)
                {
                    debugPos = "initing new host";
                    hostObj = new VMWareClient.VMWareHost(targetCompName);
                    hostObj.AutomaticallyRefreshStaleConnection = true;
                    hostObj.IgnoreCertificateErrors = true;

                    // reaquire this valid host object since it was mostly likely closed from a prior error
                    Request.RecordErrMsg(string.Format("{0} - creating new connection", funcName), "");

                    // connect to the host
                    try
                    {
                        debugPos = "host Connect";
                        hostObj.Connect();
                        Request.RecordErrMsg(string.Format("{0} - connect", funcName), "succeeded");
                    }
                    catch (Exception exp)
                    {
                        Request.RecordException(string.Format("{0} - connect", funcName), exp, string.Format("Target: {0}", targetCompName));

                        errID = 1;
                        // The connect error text gathers every inner exception message, one per
                        // line.
                        string estr = string.Format("Failed to make ESX connection to {1}.  {0}", exp.Message, targetCompName);

                        while (exp.InnerException != null)
                        {
                            exp = exp.InnerException;
                            estr += string.Format("  \r\n{0}", exp.Message);
                        }

                        errInfo = estr;
                        retCode = 1;
                    }


                    // we do NOT want to retain a login object -- we will renew opportunistically
                    if (0 != userName.Length && 0 == retCode)
                    {
                        // Login runs only when a user name was given and the connect succeeded.
                        try
                        {
                            debugPos = "host login";
                            hostObj.Login(userName, password, ref msg);
                            LogAndClear(string.Format("{0} - Login", funcName), ref msg); // if a login attempt fails, then it does Disconnect
                            string dbgMsg = string.Format("login succeeded - {0}, {1}", userName, "(not logged)");
                            Request.RecordErrMsg(string.Format("{0} - login", funcName), dbgMsg);
                            debugPos = "After login";
                        }
                        catch (Exception exp)
                        {
                            Request.RecordException(string.Format("{0} - login", funcName), exp, string.Format("Target: {0}", targetCompName));
                            LogAndClear(string.Format("{0} - Login Exception", funcName), ref msg);

                            string dbgMsg = string.Format("failed to login - {0}, {1}", userName, (bLogPW ? password : "(not logged)"));
                            dbgMsg += "\r\n";
                            dbgMsg += exp.Message;
                            dbgMsg += "\r\n";
                            dbgMsg += exp.StackTrace;

                            errID = 2;
                            dbgMsg = string.Format("Failed to login to ESX server {1} as {2}. {0}", exp.Message, targetCompName, userName);
                            errInfo = dbgMsg;
                            retCode = 2;
                        }


                        // A failed login disconnects and returns null, so no half-authenticated
                        // object reaches the cache.
                        if (0 != retCode)
                        {
                            debugPos = "host disconnect";
                            hostObj.Disconnect();
                            hostObj = null;
                        }
                    } // end if we need to login
                } // end if we coulnd't find an open hostObj to use                
            }
            catch (Exception exp)
            {
                // Unexpected failures give retCode 5 and errID 3. hostObj keeps whatever was
                // assigned before the throw.
                Request.RecordException(string.Format("{0} - outer catch", funcName), exp, string.Format("pos: {0}", debugPos));
                errID = 3;
                msg = string.Format("Failed while querying ESX server {0} for user {1}. {2}", targetCompName, userName, exp.Message);
                errInfo = msg;

                // important - we MUST do this so that the processing catch 
                retCode = 5; // error 0x80000008
            }


            return hostObj;
        }

        //
        // HandleGetESXPerfCounterVals()
        //
        private static uint HandleGetESXPerfCounterVals(CommandLine.Utility.Arguments cmdLine)
        {
            // Collects values for the VM and counter names listed in a data-exchange record and
            // writes them back under DEXID plus "-RET". Returns the GetVMWareHostObj code, 5 after
            // an unexpected exception, or 6 when no DEXID was given.
            ReqRespDNClient.XMLArchive archive = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);

            string dexID = "";
            uint retCode = 0;

            string errInfo = "";
            int errID = 0;
            string msg;

            string targetCompName = "(not set)";
            string userName = "(not set)";

            string debugPos = "";

            uint targetCompID = 0;



            try
            {

                debugPos = "Loading params";

                // identify the target computer
                targetCompName = cmdLine["SERVER"];
                dexID = cmdLine["DEXID"];
                bool bLogPW = cmdLine.Contains("LOG_PW");

                Request.RecordErrMsg(string.Format("HandleGetESXPerfCounterVals - SERVER:{0}", targetCompName), "");

                // CID is the cache key, and a missing CID becomes 0 through the leading "0".
                targetCompID = System.Convert.ToUInt32(("0" + cmdLine["CID"]));


                userName = cmdLine["USER"];
                string passWord = cmdLine["PW"];

                // Any nonzero SKIPCACHE forces a new connection.
                uint bSkipCache = Convert.ToUInt32("0" + cmdLine["SKIPCACHE"]);



                debugPos = "getting hostObj";
                VMWareClient.VMWareHost hostObj = GetVMWareHostObj("HandleGetESXPerfCounterVals", targetCompID, targetCompName, bSkipCache, userName, passWord, bLogPW,
                    ref debugPos, ref errInfo, ref errID, ref retCode);

                // handle an error
                if (0 != retCode || 0 != errID)
                {
                    // errID falls back to retCode, so ERRID is nonzero on failure, and the host is
                    // discarded without being cached.
                    if (0 == errID) errID = (int)retCode;
                    archive.WriteToArchive("ERRID", (uint)errID);
                    archive.WriteToArchive("ERRINFO", errInfo);
                    hostObj = null;
                }


                ReqRespDNClient.Request req = new ReqRespDNClient.Request();
                string dexData = "";
                ReqRespDNClient.Request.rrCode dexCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                // Fetches the request payload stored under DEXID: the first line holds
                // comma-separated VM names, the second comma-separated counter names.
                req.SendRequest(RID_DATA_EXCHANGE_GET, String.Format("<DEXID>{0}</DEXID>", dexID), ref dexData, ref dexCode, true, "HandleGetESXPerfCounterVals");

                string[] rows = dexData.Split('\n');

                // With fewer than two lines, no values and no count are written.
                if (rows.Length >= 2)
                {
                    string[] vmnames = rows[0].Split(',');
                    string[] counters = rows[1].Split(',');


                    List<VMWareClient.VMPerformanceCounterValue> perfs = hostObj.GetVMCounterValues(vmnames, counters, ref errInfo);
                    archive.WriteToArchive("count", perfs.Count);
                    int i = 0;

                    foreach (VMWareClient.VMPerformanceCounterValue pcv in perfs)
                    {
                        // Only the first entry of each counter's m_values is reported, and an
                        // empty set reports -1.
                        double aval = -1;
                        foreach (var p in pcv.m_values.Values)
                        {
                            aval = p;
                            break;
                        }

                        // Written as indexed triples VAL0, VM0, COUNTER0, then VAL1 and so on,
                        // matching count.
                        archive.WriteToArchive(string.Format("VAL{0}", i), aval);
                        archive.WriteToArchive(string.Format("VM{0}", i), pcv.m_vmName);
                        archive.WriteToArchive(string.Format("COUNTER{0}", i), pcv.m_counterName);
                        i++;
                    }
                }



                if (0 == retCode && null != hostObj)
                {
                    SaveVMWareHostObj(hostObj, targetCompID, ref debugPos);
                    hostObj = null;
                }

            } // end try
            catch (Exception exp)
            {
                Request.RecordException(string.Format("HandleGetESXPerfCounterVals - outer catch"), exp, string.Format("pos: {0}", debugPos));
                archive.WriteToArchive("ERRID", 3u);
                msg = string.Format("Failed while querying ESX server {0} for user {1}. {2}", targetCompName, userName, exp.Message);
                archive.WriteToArchive("ERRINFO", msg);

                // important - we MUST do this so that the processing catch 
                retCode = 5; // error 0x80000008
            }



            // send the results
            if (null != dexID && dexID.Length != 0)
            {
                ReqRespDNClient.Request req = new ReqRespDNClient.Request();
                string answer = null;
                ReqRespDNClient.Request.rrCode ansCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                // Results go under DEXID with a "-RET" suffix, so the reply does not overwrite the
                // input record read above.
                req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}-RET</DEXID><DATA>{1}</DATA>", dexID, archive.GetXML()), ref answer, ref ansCode, true, "HandleGetESXPerfCounterVals");
            }
            else
            {
                // Without a DEXID the results cannot be delivered, so the call reports 6 even when
                // the query worked.
                retCode = 6; // error 0x80000009
            }




            return retCode;
        }

        /// <summary>
        /// Lists the load counters available for the host's VMs. It refreshes the VM list when it
        /// is older than 30 seconds or empty, samples the counters on one guest VM, and writes
        /// perfCount plus counter{i}, desc{i} and instances{i} per counter to the DEXID record.
        /// </summary>
        private static uint HandleGetESXPerfCounterDefs(CommandLine.Utility.Arguments cmdLine)
        {
            ReqRespDNClient.XMLArchive archive = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);

            string dexID = "";
            uint retCode = 0;

            string errInfo = "";
            int errID = 0;
            string msg;

            string targetCompName = "(not set)";
            string userName = "(not set)";

            string debugPos = "";

            uint targetCompID = 0;



            try
            {

                debugPos = "Loading params";

                // identify the target computer
                targetCompName = cmdLine["SERVER"];
                dexID = cmdLine["DEXID"];
                bool bLogPW = cmdLine.Contains("LOG_PW");

                Request.RecordErrMsg(string.Format("HandleGetESXPerfCounterDefs - SERVER:{0}", targetCompName), "");

                targetCompID = System.Convert.ToUInt32(("0" + cmdLine["CID"]));


                userName = cmdLine["USER"];
                string passWord = cmdLine["PW"];

                uint bSkipCache = Convert.ToUInt32("0" + cmdLine["SKIPCACHE"]);


                debugPos = "getting hostObj";
                VMWareClient.VMWareHost hostObj = GetVMWareHostObj("HandleGetESXPerfCounterDefs", targetCompID, targetCompName, bSkipCache, userName, passWord, bLogPW, 
                    ref debugPos, ref errInfo, ref errID, ref retCode);

                // handle an error
                if(0 != retCode || 0 != errID)
                {
                    if (0 == errID) errID = (int)retCode;
                    archive.WriteToArchive("ERRID", (uint)errID);
                    archive.WriteToArchive("ERRINFO", errInfo);
                    hostObj = null;
                }



                // The VM list is reused for up to 30 seconds, so a list fetched 20 seconds ago is
                // kept.
                if(hostObj.SecondsSinceLastVMListRetrieval() > 30 || hostObj._listVMs.Count == 0)
                {
                    debugPos = "before QueryVirtualMachineInformation";
                    hostObj.QueryVirtualMachineInformation(ref debugPos);
                    debugPos = "after QueryVirtualMachineInformation";
                }

                List<string> running_vms = new List<string>();
                List<string> guest_vm = new List<string>();

                // Every VM in the list goes into instances, but only the first VM with
                // m_guestState 1 is used to sample counters. With no such VM, perfCount is 0.
                foreach (var vm in hostObj._listVMs)
                {

                    if (vm.m_guestState == 1 && guest_vm.Count == 0)
                        guest_vm.Add(vm.m_name);

                    running_vms.Add(vm.m_name);
                }


                var perfs = new List<VMWareClient.VMPerformanceCounterValue>();

                var counterDescriptions = new Dictionary<string, string>();

                if (guest_vm.Count != 0)
                {
                    debugPos = "before GetLoadPerformanceCounterDefs";
                    var counters = hostObj.GetLoadPerformanceCounterDefs();
                    debugPos = "after GetLoadPerformanceCounterDefs";

                    if (counters.Count != 0)
                    {
                        var vm_counters = new List<string>();

                        foreach (var counter in counters.Values)
                        {
                            vm_counters.Add(counter.m_counterName);
                            // Descriptions are kept by counter name so each returned value can be
                            // labelled. A repeated name keeps its last description.
                            counterDescriptions[counter.m_counterName] = counter.m_description;
                        }






                        debugPos = "before GetVMCounterValues";
                        perfs = hostObj.GetVMCounterValues(guest_vm.ToArray(), vm_counters.ToArray(), ref errInfo);
                        debugPos = "before GetVMCounterValues";
                    }
                }

                // Count first, so the reader knows how many indexed entries follow.
                archive.WriteToArchive("perfCount", perfs.Count);

                int i = 0;
                string[] instances = running_vms.ToArray();

                foreach (var perf in perfs)
                {
                    string counterDesc = "";
                    if (counterDescriptions.ContainsKey(perf.m_counterName))
                    {
                        counterDesc = counterDescriptions[perf.m_counterName];
                    }

                    archive.WriteToArchive(String.Format("counter{0}", i), perf.m_counterName);
                    archive.WriteToArchive(String.Format("desc{0}", i), counterDesc);
                    // Every counter entry carries the same full list of VM names.
                    archive.WriteToArchive(String.Format("instances{0}", i), instances);
                    i++;
                }

                if(0 == retCode && null != hostObj)
                {
                    SaveVMWareHostObj(hostObj, targetCompID, ref debugPos);
                    hostObj = null;
                }
            } // end try
            catch (Exception exp)
            {
                Request.RecordException(string.Format("HandleGetESXPerfCounterDefs - outer catch"), exp, string.Format("pos: {0}", debugPos));
                archive.WriteToArchive("ERRID", 3u);
                msg = string.Format("Failed while querying ESX server {0} for user {1}. {2}", targetCompName, userName, exp.Message);
                archive.WriteToArchive("ERRINFO", msg);

                // important - we MUST do this so that the processing catch 
                retCode = 5; // error 0x80000008
            }



            // send the results
            if (null != dexID && dexID.Length != 0)
            {
                ReqRespDNClient.Request req = new ReqRespDNClient.Request();
                string answer = null;
                ReqRespDNClient.Request.rrCode ansCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                // Unlike the values request, this reply is written back under the same DEXID.
                req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID, archive.GetXML()), ref answer, ref ansCode, true, "HandleGetESXPerfCounterDefs");
            }
            else
            {
                retCode = 6; // error 0x80000009
            }




            return retCode;
        }

        //
        // HandleGetFullESXInfo()
        //
        private static uint HandleGetFullESXInfo(CommandLine.Utility.Arguments cmdLine)
        {
            // Writes a full host snapshot to the DEXID record: hardware and version fields, health
            // lists, sensors, datastores and usage figures. Static and variable information are
            // refreshed separately, each only when older than 30 seconds, so quick repeated calls
            // on a cached host reuse its data.
            ReqRespDNClient.XMLArchive archive = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);

            string dexID = "";
            uint retCode = 0;

            string errInfo = "";
            int errID = 0;
            string msg = "";

            string targetCompName = "(not set)";
            string userName = "(not set)";

            string debugPos = "";

            uint targetCompID = 0;



            try
            {

                debugPos = "Loading params";

                // identify the target computer
                targetCompName = cmdLine["SERVER"];
                dexID = cmdLine["DEXID"];
                bool bLogPW = cmdLine.Contains("LOG_PW");

                Request.RecordErrMsg(string.Format("HandleGetFullESXInfo - SERVER:{0}", targetCompName), "");

                targetCompID = System.Convert.ToUInt32(("0" + cmdLine["CID"]));


                userName = cmdLine["USER"];
                string passWord = cmdLine["PW"];

                uint bSkipCache = Convert.ToUInt32("0" + cmdLine["SKIPCACHE"]);




                debugPos = "getting hostObj";
                VMWareClient.VMWareHost hostObj = GetVMWareHostObj("HandleGetFullESXInfo", targetCompID, targetCompName, bSkipCache, userName, passWord, bLogPW,
                    ref debugPos, ref errInfo, ref errID, ref retCode);


                // handle an error
                if (0 != retCode || 0 != errID)
                {
                    if(0 == errID) errID = (int)retCode;
                    archive.WriteToArchive("ERRID", (uint)errID);
                    archive.WriteToArchive("ERRINFO", errInfo);
                    hostObj = null;
                }

                // only press on if we have a usable host
                if (0 == retCode && null != hostObj)
                {
                    // Needs a logged-in host, which GetVMWareHostObj has already provided.
                    if (hostObj.SecondsSinceLastStaticHostQuery() > 30)
                    {
                        debugPos = "before static-QueryStaticHostInformation";
                        hostObj.QueryStaticHostInformation(ref msg); // must be run *after* our login...
                        debugPos = "after static-QueryStaticHostInformation";
                        LogAndClear("HandleGetFullESXInfo", ref msg);
                    }

                    if (hostObj.SecondsSinceLastVariableHostQuery() > 30)
                    {
                        debugPos = "before dynamic-QueryVariableHostInformation";
                        hostObj.QueryVariableHostInformation(ref msg); // must be run *after* our login...
                        debugPos = "after dynamic-QueryVariableHostInformation";
                        LogAndClear("HandleGetFullESXInfo", ref msg);

                        debugPos = "before dynamic-QueryVirtualMachineInformation";
                        hostObj.QueryVirtualMachineInformation(ref msg); // must be run *after* our logis
                        debugPos = "after dynamic-QueryVirtualMachineInformation";
                        LogAndClear("HandleGetFullESXInfo", ref msg);
                    }

                    debugPos = "writing results to archive";
                    // Missing numbers are written as -1 and missing strings as empty, so the
                    // reader finds every field.
                    archive.WriteToArchive("_cpuMhz", (int)(hostObj.CpuMhz == null ? -1 : hostObj.CpuMhz));
                    archive.WriteToArchive("_cpuModel", (hostObj.CpuModel == null) ? "" : hostObj.CpuModel);
                    archive.WriteToArchive("_memoryInstalledMB", (int)(hostObj.MemoryInstalledMB == null ? -1 : hostObj.MemoryInstalledMB));
                    archive.WriteToArchive("_cpuCoreCount", (int)(hostObj.NumberOfCpuCores == null ? -1 : hostObj.NumberOfCpuCores));
                    archive.WriteToArchive("_cpuPackageCount", (int)(hostObj.NumberOfCpuPackages == null ? -1 : hostObj.NumberOfCpuPackages));
                    archive.WriteToArchive("_cpuThreadCount", (int)(hostObj.CpuThreadCount == null ? -1 : hostObj.CpuThreadCount));
                    archive.WriteToArchive("_nicCount", (int)(hostObj.NicCount == null ? -1 : hostObj.NicCount));
                    archive.WriteToArchive("_biosVersion", (hostObj.BiosVersion == null) ? "" : hostObj.BiosVersion);
                    // Dates use zero-padded year-month-day, a T, then hour:minute:second, with no
                    // time-zone suffix.
                    archive.WriteToArchive("_biosRreleaseDate", (hostObj.BiosReleaseDate == null) ? "" :
                        string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", new object[]{
                            hostObj.BiosReleaseDate.Value.Year,
                            hostObj.BiosReleaseDate.Value.Month,
                            hostObj.BiosReleaseDate.Value.Day,
                            hostObj.BiosReleaseDate.Value.Hour,
                            hostObj.BiosReleaseDate.Value.Minute,
                            hostObj.BiosReleaseDate.Value.Second
                    }));
                    archive.WriteToArchive("_bootTimeUTC", (hostObj.BootTimeUTC == null) ? "" :
                        string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", new object[]{
                            hostObj.BootTimeUTC.Value.Year,
                            hostObj.BootTimeUTC.Value.Month,
                            hostObj.BootTimeUTC.Value.Day,
                            hostObj.BootTimeUTC.Value.Hour,
                            hostObj.BootTimeUTC.Value.Minute,
                            hostObj.BootTimeUTC.Value.Second
                    }));
                    archive.WriteToArchive("_powerState", (hostObj.PowerState == null) ? "" : hostObj.PowerState);

                    debugPos = "writing CPU results to archive";
                    // Each list is written as its count followed by one named element per item, so
                    // the count must match the elements written.
                    archive.WriteToArchive("CPUStatusCount", (uint)(hostObj._listCPUStatusInfo == null ? 0 : hostObj._listCPUStatusInfo.Count));
                    if (hostObj._listCPUStatusInfo != null)
                    {
                        foreach (VMWareClient.CPUHealthStatus status in hostObj._listCPUStatusInfo)
                        {
                            // Fields written between creating the XMLStartElement and disposing it
                            // belong to one Obj-CPUHealth element.
                            ReqRespDNClient.XMLStartElement pieceObj = new ReqRespDNClient.XMLStartElement(archive, "Obj-CPUHealth");

                            archive.WriteToArchive("m_name", (status.m_name == null) ? "" : status.m_name);
                            archive.WriteToArchive("m_status_key", (status.m_status_key == null) ? "" : status.m_status_key);
                            archive.WriteToArchive("m_status_summary", (status.m_status_summary == null) ? "" : status.m_status_summary);
                            pieceObj.Dispose();

                        }
                    }

                    debugPos = "writing mem results to archive";
                    archive.WriteToArchive("MemoryStatusCount", (uint)(hostObj._listMemoryStatusInfo == null ? 0 : hostObj._listMemoryStatusInfo.Count));
                    if (hostObj._listMemoryStatusInfo != null)
                    {
                        foreach (VMWareClient.MemoryHealthStatus status in hostObj._listMemoryStatusInfo)
                        {
                            ReqRespDNClient.XMLStartElement pieceObj = new ReqRespDNClient.XMLStartElement(archive, "Obj-MemoryHealth");

                            archive.WriteToArchive("m_name", (status.m_name == null) ? "" : status.m_name);
                            archive.WriteToArchive("m_status_key", (status.m_status_key == null) ? "" : status.m_status_key);
                            archive.WriteToArchive("m_status_summary", (status.m_status_summary == null) ? "" : status.m_status_summary);

                            pieceObj.Dispose();
                        }
                    }

                    debugPos = "writing storage results to archive";

                    // Storage entries are counted in a first pass with the same filter as the
                    // writing pass, so StorageStatusCount matches the Obj-StorageHealth elements
                    // written.
                    uint storageObjCount = 0;

                    if (hostObj._listStorageStatusInfo != null)
                    {
                        foreach (VMWareClient.StorageHealthStatus status in hostObj._listStorageStatusInfo)
                        {
                            bool bWriteIt = true;
                            if (status.m_name != null)
                            {
                                string upperStr = status.m_name.ToUpper();
                                // Entries whose name contains both UNCONFIGURED DISK and DISK
                                // ERROR, in any letter case, are left out.
                                if (upperStr.Contains("UNCONFIGURED DISK") && upperStr.Contains("DISK ERROR"))
                                    bWriteIt = false;
                            }

                            if (bWriteIt)
                                storageObjCount++;
                        }
                    }

                    archive.WriteToArchive("StorageStatusCount", storageObjCount);
                    if (hostObj._listStorageStatusInfo != null)
                    {
                        foreach (VMWareClient.StorageHealthStatus status in hostObj._listStorageStatusInfo)
                        {
                            bool bWriteIt = true;
                            if (status.m_name != null)
                            {
                                string upperStr = status.m_name.ToUpper();
                                if (upperStr.Contains("UNCONFIGURED DISK") && upperStr.Contains("DISK ERROR"))
                                    bWriteIt = false;
                            }

                            if (bWriteIt)
                            {
                                ReqRespDNClient.XMLStartElement pieceObj = new ReqRespDNClient.XMLStartElement(archive, "Obj-StorageHealth");

                                archive.WriteToArchive("m_name", (status.m_name == null) ? "" : status.m_name);
                                archive.WriteToArchive("m_status_key", (status.m_status_key == null) ? "" : status.m_status_key);
                                archive.WriteToArchive("m_status_summary", (status.m_status_summary == null) ? "" : status.m_status_summary);
                                pieceObj.Dispose();
                            }
                        }
                    }

                    debugPos = "writing sensor results to archive";
                    archive.WriteToArchive("SensorCount", (uint)(hostObj._listNumericSensorStatus == null ? 0 : hostObj._listNumericSensorStatus.Count));
                    if (hostObj._listNumericSensorStatus != null)
                    {
                        foreach (VMWareClient.NumericSensorStatus status in hostObj._listNumericSensorStatus)
                        {
                            ReqRespDNClient.XMLStartElement pieceObj = new ReqRespDNClient.XMLStartElement(archive, "Obj-Sensor");

                            archive.WriteToArchive("m_base_units", (status.m_base_units == null) ? "" : status.m_base_units);
                            // A missing reading is written as -1.
                            archive.WriteToArchive("m_curr_reading", status.m_curr_reading != null ? status.m_curr_reading.Value : -1L);
                            archive.WriteToArchive("m_status_key", (status.m_status_key == null) ? "" : status.m_status_key);
                            archive.WriteToArchive("m_name", (status.m_name == null) ? "" : status.m_name);
                            archive.WriteToArchive("m_rate_units", (status.m_rate_units == null) ? "" : status.m_rate_units);
                            archive.WriteToArchive("m_sensor_type", (status.m_sensor_type == null) ? "" : status.m_sensor_type);
                            archive.WriteToArchive("m_unit_modifier", status.m_unit_modifier != null ? status.m_unit_modifier.Value : -1);
                            pieceObj.Dispose();
                        }
                    }

                    debugPos = "writing datastore results to archive";
                    archive.WriteToArchive("DatastoreCount", (uint)(hostObj._listDatastores == null ? 0 : hostObj._listDatastores.Count));
                    if (hostObj._listDatastores != null)
                    {
                        foreach (VMWareClient.VMwareDatastore status in hostObj._listDatastores)
                        {
                            ReqRespDNClient.XMLStartElement pieceObj = new ReqRespDNClient.XMLStartElement(archive, "Obj-Datastore");

                            archive.WriteToArchive("m_host", (status.m_host == null) ? "" : status.m_host);
                            archive.WriteToArchive("m_name", (status.m_name == null) ? "" : status.m_name);
                            archive.WriteToArchive("m_freeSpace", status.m_freeSpace);
                            archive.WriteToArchive("m_capacity", status.m_capacity);

                            pieceObj.Dispose();
                        }
                    }




                    debugPos = "writing more results to archive";
                    archive.WriteToArchive("_cpuUsageMHz", (int)(hostObj.CpuUsage == null ? -1 : hostObj.CpuUsage));
                    archive.WriteToArchive("_cpuUsagePercentage", (int)(hostObj.CpuUsagePercentage == null ? -1 : hostObj.CpuUsagePercentage));
                    archive.WriteToArchive("_memoryUsageMB", (int)(hostObj.MemoryUsageMB == null ? -1 : hostObj.MemoryUsageMB));
                    archive.WriteToArchive("_upTime", (int)(hostObj.UpTime == null ? -1 : hostObj.UpTime));
                    archive.WriteToArchive("_memoryUsagePercentage", (int)(hostObj.MemoryUsagePercentage == null ? -1 : hostObj.MemoryUsagePercentage));
                    archive.WriteToArchive("_systemModel", (hostObj.SystemModel == null) ? "" : hostObj.SystemModel);
                    archive.WriteToArchive("_systemVendor", (hostObj.SystemVendor == null) ? "" : hostObj.SystemVendor);
                    // HostName is written as is, without the null check the other strings get.
                    archive.WriteToArchive("_name", hostObj.HostName);
                    archive.WriteToArchive("_virtualMachineCount", (int)(hostObj.VirtualMachineCount == null ? -1 : hostObj.VirtualMachineCount));
                    archive.WriteToArchive("_vmWareBuild", (int)(hostObj.VMWareBuild == null ? -1 : hostObj.VMWareBuild));
                    archive.WriteToArchive("_vmWareProductName", (hostObj.VMWareProductName == null) ? "" : hostObj.VMWareProductName);
                    archive.WriteToArchive("_vmWareVersion", (hostObj.VMWareVersion == null) ? "" : hostObj.VMWareVersion);
                    archive.WriteToArchive("_runningVirtualMachineCount", (int)(hostObj.RunningVirtualMachineCount == null ? -1 : hostObj.RunningVirtualMachineCount));

                    debugPos = "done writing to archive";
                    // Cached only on this success path. Error paths set hostObj to null before
                    // reaching here.
                    SaveVMWareHostObj(hostObj, targetCompID, ref debugPos);
                    hostObj = null;

                }

            } // end try
            catch(Exception exp)
            {
                Request.RecordException(string.Format("HandleGetFullESXInfo - outer catch"), exp, string.Format("pos: {0}", debugPos));
                archive.WriteToArchive("ERRID", 3u);
                msg = string.Format("Failed while querying ESX server {0} for user {1}. {2}", targetCompName, userName, exp.Message);
                archive.WriteToArchive("ERRINFO", msg);

                // important - we MUST do this so that the processing catch 
                retCode = 5; // error 0x80000008
            }



            // send the results
            if (null != dexID && dexID.Length != 0)
            {
                ReqRespDNClient.Request req = new ReqRespDNClient.Request();
                string answer = null;
                ReqRespDNClient.Request.rrCode ansCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID, archive.GetXML()), ref answer, ref ansCode, true, "HandleGetFullESXInfo");
            }
            else
            {
                retCode = 6; // error 0x80000009
            }




            return retCode;
        }

        //
        // HandleESXVerify()
        //
        private static uint HandleESXVerify(CommandLine.Utility.Arguments cmdLine)
        {
            // Tests an ESX host without using the cache. INFO=CONNECT opens and closes a
            // connection and writes RES 1 or 0. INFO=AUTH also logs in and writes ERRID 0 with
            // ERRINFO OK on success, or ERRID 1 or 2 with text on failure. Any other INFO writes
            // nothing but still sends the empty record.
            ReqRespDNClient.XMLArchive archive = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);

            string dexID = "";
            uint retCode = 0;


            string targetCompName = "(not set)";
            string userName = "(not set)";
            string infoType = "(not set)";


            string debugPos = "";

            string msg = "";

            try
            {
                infoType = cmdLine["INFO"];
                targetCompName = cmdLine["SERVER"];
                dexID = cmdLine["DEXID"];
                bool bLogPW = cmdLine.Contains("LOG_PW");

                Request.RecordErrMsg(string.Format("HandleESXVerify - INFO:{0}  SERVER:{1}", infoType, targetCompName), "");

                if (infoType == "CONNECT")
                {
                    VMWareClient.VMWareHost hostObj = new VMWareClient.VMWareHost(targetCompName);
                    hostObj.AutomaticallyRefreshStaleConnection = true;
                    hostObj.IgnoreCertificateErrors = true;

                    bool res = false;

                    // We used to use ping here, but allowing the AggregatedReporting_b.exe to open a socket to the device has more thorough testing of the monitoring devices firewall connectivity
                    try
                    {
                        hostObj.Connect();
                        // Success requires both no exception and the Connected state.
                        if (VMWareClient.ConnectionState.Connected == hostObj.ConnectionState)
                        {
                            res = true;
                        }

                        hostObj.Disconnect();
                    }
                    catch (Exception exp)
                    {
                        Request.RecordException(string.Format("HandleESXVerify - test connect"), exp);

                        archive.WriteToArchive("ERRID", 1u);
                        string estr = string.Format("Failed to make ESX connection to {1}.  {0}", exp.Message, targetCompName);
                        archive.WriteToArchive("ERRINFO", estr);
                    }

                    // RES is written on every CONNECT path, and a thrown connect also adds ERRID 1
                    // with the message.
                    archive.WriteToArchive("RES", res ? 1u : 0u);
                    Request.RecordErrMsg("HandleESXVerify - CONNECT result", res ? "Success" : "Failed");




                }

                // we do NOT want to retain a login object -- we will renew opportunistically
                if (infoType == "AUTH")
                {
                    uint targetCompID = System.Convert.ToUInt32(("0" + cmdLine["CID"]));

                    userName = cmdLine["USER"];
                    string passWord = cmdLine["PW"];


                    VMWareClient.VMWareHost hostObj = null;

                    // This failes if the ESXi Firewall is configured Incorrectly -- which is a common setup failure.  Can detect early unlike login.
                    bool bDoLogin = true;

                    hostObj = new VMWareClient.VMWareHost(targetCompName);
                    hostObj.AutomaticallyRefreshStaleConnection = true;
                    hostObj.IgnoreCertificateErrors = true;

                    // reaquire this valid host object since it was mostly likely closed from a prior error
                    Request.RecordErrMsg("HandleESXVerify - creating new connection", "");

                    // connect to the host
                    try
                    {
                        hostObj.Connect();
                        Request.RecordErrMsg("HandleESXVerify - connect", "succeeded");
                    }
                    catch (Exception exp)
                    {
                        Request.RecordException(string.Format("HandleESXVerify - connect"), exp, string.Format("target: {0}", targetCompName));

 
                        archive.WriteToArchive("ERRID", 1u);
                        string estr = string.Format("Failed to make ESX connection to {1}.  {0}", exp.Message, targetCompName);
                        archive.WriteToArchive("ERRINFO", estr);


                        bDoLogin = false;
                    }



                    // we do NOT want to retain a login object -- we will renew opportunistically
                    if (0 != userName.Length && bDoLogin)
                    {
                        // Login is skipped when the connect failed or no user was given. With no
                        // user and a working connection, bDoLogin stays true and ERRID 0 is
                        // reported.
                        try
                        {
                            hostObj.Login(userName, passWord, ref msg);
                            LogAndClear("HandleESXVerify", ref msg); // if a login attempt fails, then it does Disconnect
                            string dbgMsg = string.Format("login succeeded - {0}, {1}", userName, "(not logged)");
                            Request.RecordErrMsg("HandleESXVerify - login", dbgMsg);
                            debugPos = "After login";
                        }
                        catch (Exception exp)
                        {
                            Request.RecordException(string.Format("HandleESXVerify - login[2]"), exp, string.Format("user: {0}", userName));
                            LogAndClear("HandleESXVerify - Login Exception", ref msg);

                            archive.WriteToArchive("ERRID", 2u);
                            string estr = string.Format("Failed to login to ESX server {1} as {2}. {0}", exp.Message, targetCompName, userName);
                            archive.WriteToArchive("ERRINFO", estr);

                            bDoLogin = false;
                        }

                        if (!bDoLogin)
                        {
                            hostObj.Disconnect();
                        }
                    } // end if we need to login
                    
                    if(bDoLogin)
                    {
                        // if bDoLogin is true at this point, the login was a success and now the SOAP interface works too
                        // (the login is now accepted as a proxy for SOAP functionality based on testing not accounting for SOAP issues in test results) 
                        archive.WriteToArchive("ERRID", 0u);
                        archive.WriteToArchive("ERRINFO", "OK");

                        hostObj.Logout();
                    }

                    // Disconnect runs on every AUTH path, after the logout when login succeeded.
                    hostObj.Disconnect();
                    bDoLogin = false;
                } // infoType == AUTH

            } // end try
            catch (Exception exp)
            {
                Request.RecordException(string.Format("HandleESXVerify - outer catch[2]"), exp, string.Format("pos: {0}, infoType: {1}", debugPos, infoType));

                archive.WriteToArchive("ERRID", 3u);
                msg = string.Format("Failed while querying ESX server {0} for user {1}. {2} {3}", targetCompName, userName, infoType, exp.Message);
                archive.WriteToArchive("ERRINFO", msg);

                // important - we MUST do this so that the processing catch 
                retCode = 5; // error 0x80000008
            }



            // send the results
            if (null != dexID && dexID.Length != 0)
            {
                ReqRespDNClient.Request req = new ReqRespDNClient.Request();
                string answer = null;
                ReqRespDNClient.Request.rrCode ansCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
                req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID, archive.GetXML()), ref answer, ref ansCode, true, "HandleESXVerify");
            }
            else
            {
                retCode = 6; // error 0x80000009
            }




            return retCode;
        }



        /// <summary>
        /// Passes the DEXID to GARTAZO.GetWMI and always reports 0.
        /// </summary>
        static private uint HandleWMIRequest(CommandLine.Utility.Arguments cmdLine)
        {
            GARTAZO.GetWMI wmiObj = new GARTAZO.GetWMI();
            wmiObj.HandleWMIRequest(cmdLine["DEXID"]);
            return 0;
        }


        /// <summary>
        /// Builds a two-factor setup QR code from KEY, APP and ACC and saves it as a PNG at
        /// OUTPATH. The manual entry key is stored under MANDEXID, and the call returns 1.
        /// </summary>
        static private uint HandleMake2FAQRCode(CommandLine.Utility.Arguments cmdLine)
        {
            string key = cmdLine["KEY"];
            string app = cmdLine["APP"];
            string account = cmdLine["ACC"];
            string outPath = cmdLine["OUTPATH"];
            string dexID = cmdLine["MANDEXID"];

            var tfa = new TwoFactorAuthenticator();
            SetupCode setupInfo = tfa.GenerateSetupCode(app, account, key, false, 3);

            string prefix = "data:image/png;base64,";
            // The setup image comes as a data URL. Dropping its 22-character prefix leaves base64
            // PNG bytes, which are decoded, loaded and saved.
            using (MemoryStream pngStream = new MemoryStream(Convert.FromBase64String(setupInfo.QrCodeSetupImageUrl.Substring(prefix.Length))))
            using (Image convImage = Image.FromStream(pngStream))
                convImage.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);

            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            string answer = null;
            ReqRespDNClient.Request.rrCode ansCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            req.SendRequest(RID_DATA_EXCHANGE_PUT, String.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID, setupInfo.ManualEntryKey), ref answer, ref ansCode, true, "HandleMake2FAQRCode");


            return 1;
        }

        /// <summary>
        /// Checks PIN against KEY and returns 1 for a valid code, 0 otherwise. ProcessReq stores
        /// that value for RETCODE polling.
        /// </summary>
        static private uint Handle2FAVerify(CommandLine.Utility.Arguments cmdLine)
        {
            string key = cmdLine["KEY"];
            string pin = cmdLine["PIN"];

            var tfa = new TwoFactorAuthenticator();

            bool isValid = tfa.ValidateTwoFactorPIN(key, pin);

            return (uint)(isValid ? 1 : 0);
        }


    } // end class
} // end namespace
