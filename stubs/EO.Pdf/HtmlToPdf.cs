// Stand-in for the EO.Pdf HTML-to-PDF renderer (EO.Pdf.HtmlToPdf and its options, EO.Pdf.Runtime): a plain
// converter, not a browser engine. It fetches the page (verifying an HTTPS certificate itself unless
// SSLVerificationMode is None) or takes the given HTML, keeps its visible text and writes
// a PDF of Options.PageSize holding that text in Helvetica, on as many pages as it needs; no script runs and no
// image is drawn, so Result.PageImages holds a blank white image per page. It cannot verify any licence key, so it
// stays unlicensed and stamps an evaluation line into every page it writes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace EO.Pdf
{
    public enum SSLVerificationMode
    {
        Full,
        None
    }

    public static class PdfPageSizes
    {
        public static readonly SizeF Letter = new SizeF(8.5f, 11f);
        public static readonly SizeF A4 = new SizeF(8.27f, 11.69f);
        public static readonly SizeF A3 = new SizeF(11.69f, 16.54f);
    }

    public class HtmlToPdfOptions
    {
        public SizeF PageSize { get; set; } = PdfPageSizes.Letter;  // inches
        public RectangleF OutputArea { get; set; }                   // inches; empty = the whole page
        public int MinLoadWaitTime { get; set; }                     // ms; nothing runs after load here
        public bool NoLink { get; set; }                             // no links are written here
        public bool GeneratePageImages { get; set; }
        public SSLVerificationMode SSLVerificationMode { get; set; }
        public CookieCollection Cookies { get; } = new CookieCollection();
        public string BaseUrl { get; set; }                          // resources are not loaded here
    }

    public class HtmlToPdfResult
    {
        public Image[] PageImages { get; internal set; } = new Image[0];
    }

    public static class Runtime
    {
        // No key can be verified by this stand-in: every key is refused and output stays marked as evaluation.
        public static void AddLicense(string key)
        {
            EO.Base.Runtime.Log("AddLicense: the key was not accepted; output stays marked as evaluation");
        }
    }

    public static class HtmlToPdf
    {
        private const string EvaluationLine = "Evaluation output: this HTML to PDF converter is not licensed";
        private const float FontSize = 10f;
        private const float Leading = 12f;

        [ThreadStatic] private static HtmlToPdfOptions t_options;
        [ThreadStatic] private static HtmlToPdfResult t_result;

        public static HtmlToPdfOptions Options => t_options ?? (t_options = new HtmlToPdfOptions());
        public static HtmlToPdfResult Result => t_result ?? (t_result = new HtmlToPdfResult());
        public static TimeSpan EngineIdleTimeout { get; set; }
        public static TextWriter DebugConsole { get; set; }

        public static HtmlToPdfResult ConvertUrl(string url, string file)
        {
            string html;
            try
            {
                html = Fetch(new Uri(url));
            }
            catch (Exception e)
            {
                EO.Base.Runtime.Log(string.Format("ConvertUrl: cannot load [{0}]: {1}", url, e.Message));
                throw;
            }
            return ConvertHtml(html, file);
        }

        public static HtmlToPdfResult ConvertHtml(string html, string file)
        {
            HtmlToPdfOptions options = Options;
            int pages = WritePdf(file, options, VisibleText(html));
            HtmlToPdfResult result = new HtmlToPdfResult();
            if (options.GeneratePageImages)
            {
                result.PageImages = new Image[pages];
                for (int i = 0; i < pages; i++)
                {
                    Bitmap page = new Bitmap((int)Math.Round(options.PageSize.Width * 96), (int)Math.Round(options.PageSize.Height * 96));
                    page.SetResolution(96, 96);
                    using (Graphics g = Graphics.FromImage(page))
                    {
                        g.Clear(Color.White);
                    }
                    result.PageImages[i] = page;
                }
            }
            t_result = result;
            EO.Base.Runtime.Log(string.Format("Converted {0} characters of HTML into [{1}]", html.Length, file));
            return result;
        }

        private static string Fetch(Uri uri)
        {
            WebRequest request = WebRequest.Create(uri);
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null)
            {
                http.CookieContainer = new CookieContainer();
                foreach (Cookie c in Options.Cookies)
                {
                    // a cookie given without a domain belongs to the page's own host
                    http.CookieContainer.Add(new Cookie(c.Name, c.Value, string.IsNullOrEmpty(c.Path) ? "/" : c.Path,
                        string.IsNullOrEmpty(c.Domain) ? uri.Host : c.Domain));
                }
                // the engine checks certificates itself, whatever the process's own callback would accept
                SSLVerificationMode mode = Options.SSLVerificationMode;
                http.ServerCertificateValidationCallback = (sender, cert, chain, errors) => mode == SSLVerificationMode.None || errors == SslPolicyErrors.None;
            }
            using (WebResponse response = request.GetResponse())
            {
                Encoding encoding = Encoding.UTF8;
                string charset = (response as HttpWebResponse)?.CharacterSet;
                if (!string.IsNullOrEmpty(charset))
                {
                    try { encoding = Encoding.GetEncoding(charset); } catch (ArgumentException) { }
                }
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        // The text a reader would see: scripts, styles, the head and comments dropped, block tags as line breaks.
        private static List<string> VisibleText(string html)
        {
            string s = Regex.Replace(html, @"<!--.*?-->|<(script|style|head|title)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/?(p|div|tr|li|ul|ol|table|h[1-6]|pre|section|header|footer|blockquote))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", " ");
            s = WebUtility.HtmlDecode(s);
            List<string> lines = new List<string>();
            foreach (string raw in s.Split('\n'))
            {
                string line = Regex.Replace(raw, @"\s+", " ").Trim();
                if (line.Length != 0)
                    lines.Add(line);
            }
            return lines;
        }

        // Writes the lines on as many pages as they need, each page opening with the evaluation line; returns the page count.
        private static int WritePdf(string file, HtmlToPdfOptions options, List<string> text)
        {
            float pageW = options.PageSize.Width * 72, pageH = options.PageSize.Height * 72;
            RectangleF area = options.OutputArea.IsEmpty ? new RectangleF(0, 0, options.PageSize.Width, options.PageSize.Height) : options.OutputArea;
            float left = area.X * 72, top = pageH - area.Y * 72 - FontSize;
            int maxChars = Math.Max(1, (int)(area.Width * 72 / (FontSize * 0.56f)));
            int linesPerPage = Math.Max(1, (int)((area.Height * 72 - FontSize) / Leading));  // below the evaluation line

            List<string> lines = new List<string>();
            foreach (string line in text)
            {
                string rest = line;
                while (rest.Length > maxChars)
                {
                    int cut = rest.LastIndexOf(' ', maxChars);
                    if (cut <= 0)
                        cut = maxChars;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart();
                }
                lines.Add(rest);
            }
            int pages = Math.Max(1, (lines.Count + linesPerPage - 1) / linesPerPage);

            // objects: 1 catalog, 2 page tree, 3 font, then a page and its content per page
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            StringBuilder kids = new StringBuilder();
            for (int p = 0; p < pages; p++)
            {
                StringBuilder content = new StringBuilder();
                content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1} TL {2:0.##} {3:0.##} Td\n({4}) Tj\n", FontSize, Leading, left, top, EvaluationLine);
                foreach (string line in lines.Skip(p * linesPerPage).Take(linesPerPage))
                {
                    content.Append("T* (");
                    foreach (char c in line)
                    {
                        char ch = c > 255 ? '?' : c;
                        if (ch == '(' || ch == ')' || ch == '\\')
                            content.Append('\\');
                        content.Append(ch);
                    }
                    content.Append(") Tj\n");
                }
                content.Append("ET");

                kids.AppendFormat("{0} 0 R ", objects.Count + 1);
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", pageW, pageH, objects.Count + 2));
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            objects[1] = "<< /Type /Pages /Kids [" + kids.ToString().TrimEnd() + "] /Count " + pages + " >>";

            Encoding latin1 = Encoding.GetEncoding(28591);
            using (MemoryStream pdf = new MemoryStream())
            {
                Action<string> write = t => { byte[] b = latin1.GetBytes(t); pdf.Write(b, 0, b.Length); };
                write("%PDF-1.4\n");
                long[] offsets = new long[objects.Count];
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets[i] = pdf.Position;
                    write(string.Format("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]));
                }
                long xref = pdf.Position;
                write("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                    write(offset.ToString("D10") + " 00000 n \n");
                write("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(file, pdf.ToArray());
            }
            return pages;
        }
    }
}

namespace EO.Base
{
    // Stand-in for EO.Base.Runtime: conversions run inside this process, so the worker executable is only noted;
    // GetLogs returns what the stand-in logged (licence refusals, pages that could not be loaded, conversions).
    public static class Runtime
    {
        private static readonly System.Text.StringBuilder s_log = new System.Text.StringBuilder();

        public static void InitWorkerProcessExecutable(string path)
        {
            Log(string.Format("Worker process [{0}] not started: conversions run in this process", path));
        }

        public static string GetLogs()
        {
            lock (s_log)
            {
                return s_log.ToString();
            }
        }

        internal static void Log(string message)
        {
            lock (s_log)
            {
                if (s_log.Length > 65536)
                    s_log.Remove(0, s_log.Length / 2);  // keep the recent part: the helper runs for days
                s_log.AppendFormat("{0:yyyy-MM-dd HH:mm:ss} {1}\n", DateTime.Now, message);
            }
        }
    }
}
