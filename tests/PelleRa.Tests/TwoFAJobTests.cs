/*
 * Exercises the helper's two-factor commands against expected values computed in the test. The QR
 * test checks that a square PNG is written to a temp file and that the manual key lands in a slot.
 * The verify test expects 1 for a current pin and 0 for a pin that matches none of the steps
 * around the present time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using OtpNet;
using Xunit;

namespace PelleRa.Tests
{
    // MAKE2FAQRCODE and 2FAVERIFY through the program; the pins are computed here with Otp.NET
    [Collection("PelleRa")]
    public class TwoFAJobTests
    {
        private readonly HelperFixture m_fx;

        public TwoFAJobTests(HelperFixture fx)
        {
            m_fx = fx;
        }

        [Fact]
        public void QrCodeIsWrittenAsPngAndTheManualKeyGoesToTheSlot()
        {
            string png = Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // MAKE2FAQRCODE reports success as 1, not 0.
                Assert.Equal(1u, m_fx.Host.Run("MAKE2FAQRCODE|-KEY=secret123 -APP=Shop -ACC=ann@example.com -OUTPATH=" + png + " -MANDEXID=2fa-key"));

                using (Image img = Image.FromFile(png))
                {
                    Assert.Equal(ImageFormat.Png, img.RawFormat);
                    Assert.Equal(img.Width, img.Height);
                }
                // The manual key is the Base32 form of the UTF-8 secret with the trailing "="
                // padding removed.
                Assert.Equal(Base32Encoding.ToString(Encoding.UTF8.GetBytes("secret123")).TrimEnd('='), m_fx.Server.GetSlot("2fa-key"));
            }
            finally
            {
                File.Delete(png);
            }
        }

        [Fact]
        public void VerifyAnswersOneForTheCurrentPinAndZeroForAnother()
        {
            Totp totp = new Totp(Encoding.UTF8.GetBytes("secret123"));
            // The check passes only if Totp's defaults (30-second step, six digits) match what the
            // helper checks against.
            Assert.Equal(1u, m_fx.Host.Run("2FAVERIFY|-KEY=secret123 -PIN=" + totp.ComputeTotp()));
            // a one-character value and two spaces between the arguments
            Assert.Equal(1u, m_fx.Host.Run("2FAVERIFY|--KEY k  -PIN=" + new Totp(Encoding.UTF8.GetBytes("k")).ComputeTotp()));

            // a pin of none of the steps the check allows (the current one and one either side)
            string[] near = new[] { -30, 0, 30 }.Select(s => totp.ComputeTotp(DateTime.UtcNow.AddSeconds(s))).ToArray();
            // Only three pins are excluded, so among the four candidates 000000 to 000003 First
            // always finds one.
            string wrong = Enumerable.Range(0, 4).Select(i => i.ToString("D6")).First(p => !near.Contains(p));
            Assert.Equal(0u, m_fx.Host.Run("2FAVERIFY|-KEY=secret123 -PIN=" + wrong));
        }
    }
}
