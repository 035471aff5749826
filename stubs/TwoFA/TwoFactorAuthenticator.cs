// Replacement for the GoogleAuthenticator-style TwoFA library (TwoFactorAuthenticator, SetupCode), which is not
// served: TOTP and Base32 come from Otp.NET, the setup QR code (a PNG data URL of the otpauth:// URI) from QRCoder.
using System;
using System.Text;
using OtpNet;
using QRCoder;

namespace TwoFA
{
    public class SetupCode
    {
        public string ManualEntryKey { get; set; }
        public string QrCodeSetupImageUrl { get; set; }
    }

    public class TwoFactorAuthenticator
    {
        public SetupCode GenerateSetupCode(string issuer, string accountTitle, string accountSecretKey, bool secretIsBase32, int qrPixelsPerModule)
        {
            byte[] key = secretIsBase32 ? Base32Encoding.ToBytes(accountSecretKey) : Encoding.UTF8.GetBytes(accountSecretKey);
            string secret = Base32Encoding.ToString(key).TrimEnd('=');

            string label = string.IsNullOrEmpty(issuer) ? Uri.EscapeDataString(accountTitle) : Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(accountTitle);
            string uri = "otpauth://totp/" + label + "?secret=" + secret + (string.IsNullOrEmpty(issuer) ? "" : "&issuer=" + Uri.EscapeDataString(issuer));

            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M))
            {
                byte[] png = new PngByteQRCode(data).GetGraphic(qrPixelsPerModule);
                return new SetupCode
                {
                    ManualEntryKey = secret,
                    QrCodeSetupImageUrl = "data:image/png;base64," + Convert.ToBase64String(png)
                };
            }
        }

        // The current 30-second code, or the one a step before or after (clock drift).
        public bool ValidateTwoFactorPIN(string accountSecretKey, string pin)
        {
            if (string.IsNullOrEmpty(pin))
                return false;
            Totp totp = new Totp(Encoding.UTF8.GetBytes(accountSecretKey));
            return totp.VerifyTotp(pin.Trim(), out long matched, new VerificationWindow(1, 1));
        }
    }
}
