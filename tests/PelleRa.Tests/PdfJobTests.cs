using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using PAHost;
using Xunit;

namespace PelleRa.Tests
{
    // The PDF command through the program: a page served here on 127.0.0.1 (a port of its own per test, so the
    // helper's 15 s reuse keyed by URL + extension never joins two tests) rendered by the renderer's stand-in
    [Collection("PelleRa")]
    public class PdfJobTests : IDisposable
    {
        private readonly HelperFixture m_fx;
        private readonly HttpListener m_page = new HttpListener();
        /// <summary>
        /// One entry per page request, added under a lock by the serving thread.
        /// </summary>
        private readonly List<string> m_cookies = new List<string>();
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "pdfjob-" + Guid.NewGuid().ToString("N"));
        private readonly string m_url;

        public PdfJobTests(HelperFixture fx)
        {
            m_fx = fx;
            Directory.CreateDirectory(m_dir);
            // Nothing is bound to the port yet, so the listener takes it below.
            m_url = string.Format("http://127.0.0.1:{0}/page.html", CentralServer.FreePort());
            // The prefix is the URL without "page.html", so the listener answers any path on this
            // port.
            m_page.Prefixes.Add(m_url.Replace("page.html", ""));
            m_page.Start();
            // A background thread does not keep the process alive; its loop ends when Dispose
            // closes the listener and GetContext throws.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = m_page.GetContext();
                    lock (m_cookies)
                        m_cookies.Add(ctx.Request.Headers["Cookie"] ?? "");
                    // "?long": a page of 150 paragraphs, longer than any sheet
                    string rows = ctx.Request.Url.Query.Contains("long") ? string.Concat(Enumerable.Range(1, 150).Select(i => "<p>row " + i + "</p>")) : "";
                    // Every page carries the "Status page" heading that the PDF checks look for.
                    byte[] body = Encoding.UTF8.GetBytes("<html><body><h1>Status page</h1>" + rows + "</body></html>");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
                // listener closed
            }
        }

        public void Dispose()
        {
            m_page.Close();
            // Deleting recursively removes every output the test wrote.
            Directory.Delete(m_dir, true);
        }

        private uint Pdf(string query, string file, string options = "")
        {
            // The query is appended to the page URL as it stands, so it must begin with '?'; extra
            // options go last.
            return m_fx.Host.Run(string.Format("PDF|-URL={0}{1} -FILEOUT={2} -CONV_DELAY=0 {3}", m_url, query, Path.Combine(m_dir, file), options));
        }

        [Fact]
        public void PdfTakesPaperSizeAndLayoutSendsTheSessionCookieGoesOnOverPagesAndIsStampedAsEvaluation()
        {
            // SSID=abc in the URL must reach the page as the cookie app_sessionid=abc, which is
            // checked below.
            Assert.Equal(0u, Pdf("?SSID=abc&long", "r.pdf", "-PAPER_SIZE=1 -LAYOUT=1"));

            // Code page 28591 (ISO-8859-1) turns each byte into one char, so binary streams do not
            // break the text searches.
            string pdf = File.ReadAllText(Path.Combine(m_dir, "r.pdf"), Encoding.GetEncoding(28591));
            Assert.Contains("/MediaBox [0 0 841.68 595.44]", pdf);  // A4 landscape, points
            Assert.Contains("(Status page) Tj", pdf);
            // The 150 rows alone need more than 3 × 47 = 141 lines, so four pages.
            Assert.Contains("/Count 4", pdf);                     // 47 lines a page below the evaluation line
            Assert.Contains("(row 150) Tj", pdf);
            Assert.Contains("Evaluation output", pdf);            // the placeholder key licenses nothing
            Assert.Contains("app_sessionid=abc", m_cookies);
        }

        [Theory]
        [InlineData("r.jpg", "", "-DESIRED_WIDTH=960", 960, 480)]            // 10 x 5 inches
        [InlineData("r.png", "?long", "-PAPER_SIZE=2", 1122, 2 * 1588)]  // A3 portrait, 11.69 x 16.54 inches, two pages
        [InlineData("R.PNG", "", "", 816, 1056)]                         // Letter; the extension in capitals
        public void ImageIsThePagesSizeAt96DpiAndTheInterimPdfIsGone(string file, string query, string options, int width, int height)
        {
            Assert.Equal(0u, Pdf(query, file, options));

            // At 96 dpi: 10 × 96 = 960 by 5 × 96 = 480; A3 gives 11.69 × 96 ≈ 1122 by 16.54 × 96 ≈
            // 1588 per page, two pages stacked; Letter gives 8.5 × 96 = 816 by 11 × 96 = 1056.
            using (Image img = Image.FromFile(Path.Combine(m_dir, file)))
                Assert.Equal(new Size(width, height), img.Size);
            // The interim PDF with the image's base name has been removed.
            Assert.False(File.Exists(Path.Combine(m_dir, Path.ChangeExtension(file, ".pdf"))));
        }

        [Fact]
        public void SameUrlAgainWithin15SecondsCopiesTheFirstOutput()
        {
            Assert.Equal(0u, Pdf("?reuse", "first.pdf"));
            // The paper size differs, yet the same URL and the same .pdf extension within 15 s
            // give a copy of the first file.
            Assert.Equal(0u, Pdf("?reuse", "second.pdf", "-PAPER_SIZE=2"));

            Assert.Equal(File.ReadAllBytes(Path.Combine(m_dir, "first.pdf")), File.ReadAllBytes(Path.Combine(m_dir, "second.pdf")));
            Assert.Single(m_cookies);  // the page was fetched once
        }

        [Fact]
        public void HttpsPageWhoseCertificateDoesNotVerifyIsRefused()
        {
            // openssl's test server, with a certificate of its own making as an interceptor would show
            File.WriteAllText(Path.Combine(m_dir, "page.html"), "<html><body>Status page</body></html>");
            // Waits so that key.pem and cert.pem exist in m_dir before s_server reads them.
            Openssl("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem").WaitForExit();
            string url = string.Format("https://127.0.0.1:{0}/page.html", CentralServer.FreePort());
            // With -WWW, s_server serves page.html from its working directory on the URL's port.
            using (Process server = Openssl("s_server -quiet -WWW -accept " + new Uri(url).Port + " -cert cert.pem -key key.pem"))
            {
                try
                {
                    // the page is served: only its certificate stands in the way
                    for (int i = 0; !Served(url); i++, Thread.Sleep(100))
                        Assert.True(i < 50, "openssl s_server did not answer");

                    string file = Path.Combine(m_dir, "r.pdf");
                    // Refused with 0x80000008u, and no output file is written.
                    Assert.Equal(0x80000008u, m_fx.Host.Run(string.Format("PDF|-URL={0} -FILEOUT={1} -CONV_DELAY=0", url, file), 30));
                    Assert.False(File.Exists(file));
                }
                finally
                {
                    // Killed in finally so s_server does not outlive a failed assertion.
                    server.Kill();
                }
            }
        }

        private Process Openssl(string args)
        {
            // Runs in m_dir, so relative file names resolve there.
            return Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = m_dir, UseShellExecute = false, RedirectStandardError = true });
        }

        private static bool Served(string url)
        {
            HttpWebRequest probe = (HttpWebRequest)WebRequest.Create(url);
            // The probe accepts any certificate, so it tests only whether s_server answers.
            probe.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            try
            {
                using (probe.GetResponse())
                    return true;
            }
            catch (WebException)
            {
                // Any WebException, a refused connection included, counts as not served yet.
                return false;
            }
        }

        [Fact]
        public void UnreachableUrlAnswersLoadFailure()
        {
            // A free port with nothing listening, so the page cannot load.
            string url = string.Format("http://127.0.0.1:{0}/page.html", CentralServer.FreePort());
            string file = Path.Combine(m_dir, "r.pdf");
            // The same exit code as the refused certificate.
            Assert.Equal(0x80000008u, m_fx.Host.Run(string.Format("PDF|-URL={0} -FILEOUT={1} -CONV_DELAY=0", url, file), 30));
            Assert.False(File.Exists(file));
        }
    }
}
