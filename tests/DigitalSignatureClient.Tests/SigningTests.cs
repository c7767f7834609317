/*
 * Signs generated PDFs the way SignManager does and checks the result with TestPdf's own
 * byte-range and CMS check and its rectangle scan. The constructor puts the shared DSCConfigXML
 * into a known state: hidden signature, last page, and a centred 200 by 100 stamp. Each test
 * changes only what it exercises, and Dispose puts visibility and page back. Further tests cover
 * the expression evaluator's errors, refusal of password-protected input, and the settings round
 * trip through the saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using com.solvivo.signature;
using GemBox.Pdf.Security;
using ValreVik.config;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    public class SigningTests : IDisposable
    {
        private readonly DSCConfigXML config;

        public SigningTests()
        {
            TestEnvironment.Init();
            config = DSCConfigXML.Instance;
            config.ShowSignature = false;
            config.SignaturePage = "last";
            config.SignatureExprX = "PAGE_CENTER - SIGN_WIDTH / 2";
            config.SignatureExprY = "PAGE_MIDDLE - SIGN_HEIGHT / 2";
            config.SignatureWidth = 200;
            config.SignatureHeight = 100;
        }

        public void Dispose()
        {
            config.ShowSignature = false;
            config.SignaturePage = "last";
        }

        /// <summary>Signs as SignManager does, with the store certificate found by its name.</summary>
        private static byte[] Sign(string file, SignaturePosition position = null)
        {
            // Single fails unless exactly one certificate name in the store contains the signer
            // name, so a second import of the test certificate would break every signing test.
            string name = LogicalCertificateStore.getCertificates.Single(dn => dn.Contains(TestEnvironment.SignerName));
            X509Certificate2 certificate = LogicalCertificateStore.getCertificateByName(name);
            // Reason and location are checked as text in the visible-stamp test. A null position
            // leaves placement to the configured expressions.
            using (MemoryStream signedPdf = SignPDF.signDocument(certificate, "Approvazione", "Roma", file, position))
                return signedPdf.ToArray();
        }

        [Fact]
        public void HiddenSignatureVerifiesAndCoversTheFile()
        {
            byte[] pdf = Sign(TestPdf.Create(1));
            Assert.Contains("CN=" + TestEnvironment.SignerName, TestPdf.VerifySignature(pdf).SubjectDN.ToString());
            // A hidden signature still has a widget, but with zero width: llx equals urx in each
            // rectangle found.
            Assert.All(TestPdf.Rects(pdf), rect => Assert.Equal(rect[0], rect[2]));
        }

        [Fact]
        public void VisibleStampLandsAtTheResolvedRectangleWithReasonAndLocation()
        {
            config.ShowSignature = true;
            config.SignaturePage = "first";
            config.SignatureExprX = "PAGE_WIDTH - SIGN_WIDTH - 10";
            config.SignatureExprY = "20";
            byte[] pdf = Sign(TestPdf.Create(2));
            TestPdf.VerifySignature(pdf);
            string text = TestPdf.Latin1(pdf);
            Assert.Contains("Approvazione", text);
            Assert.Contains("Roma", text);
            double[] rect = Assert.Single(TestPdf.Rects(pdf));
            // With a 595-point-wide page, x = 595 - 200 - 10 = 385 and y = 20, so the stamp spans
            // 385 to 585 across and 20 to 120 up.
            Assert.Equal(new[] { 595 - 200 - 10.0, 20, 595 - 10.0, 120 }, rect, new RoundedComparer());
        }

        [Fact]
        public void PositionPassedInWinsAndIsClampedExpressionsAreNot()
        {
            config.ShowSignature = true;
            // An explicit position overrides the expressions: 30 + 100 = 130 and 40 + 50 = 90.
            byte[] pdf = Sign(TestPdf.Create(1), new SignaturePosition { PageIndex = 0, X = 30, Y = 40, Width = 100, Height = 50 });
            Assert.Equal(new[] { 30.0, 40, 130, 90 }, Assert.Single(TestPdf.Rects(pdf)), new RoundedComparer());

            config.SignatureExprX = "PAGE_WIDTH";
            config.SignatureExprY = "-50";
            using (GemBox.Pdf.PdfDocument document = GemBox.Pdf.PdfDocument.Load(TestPdf.Create(1)))
            {
                SignaturePosition clamped = SignPDF.ResolveConfiguredPosition(document, config, 0);
                // Expressions giving x 595 and y -50 are moved inside the page: x to 595 - 200 =
                // 395 and y to 0.
                Assert.Equal(new[] { 395.0, 0 }, new[] { clamped.X, clamped.Y });
            }
        }

        [Fact]
        public void AllPagesStampsEveryPageWithAnInvisibleField()
        {
            config.ShowSignature = true;
            config.SignaturePage = "all pages";
            byte[] pdf = Sign(TestPdf.Create(2));
            TestPdf.VerifySignature(pdf);
            using (PdfSharp.Pdf.PdfDocument signed = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                foreach (PdfSharp.Pdf.PdfPage page in signed.Pages)
                    Assert.NotEmpty(page.Resources.Elements.GetDictionary("/XObject").Elements);
            }
        }

        [Fact]
        public void PasswordProtectedPdfIsRefused()
        {
            // The user password set by TestPdf.Create makes signing throw instead of producing
            // output.
            Assert.Throws<InvalidPdfPasswordException>(() => Sign(TestPdf.Create(1, "secret")));
        }

        [Fact]
        public void ExpressionErrorsAreReported()
        {
            SignatureExpressionEvaluator evaluator = new SignatureExpressionEvaluator();
            Dictionary<string, double> macros = new Dictionary<string, double> { { "PAGE_WIDTH", 595 } };
            // Macro names match case-insensitively and a leading minus is accepted: -2 * 595 =
            // -1190.
            Assert.Equal(-1190, evaluator.Evaluate("-2*page_width", macros));
            // A comma is read as a decimal point: (1.5 + 1) * 1 = 2.5.
            Assert.Equal(2.5, evaluator.Evaluate("(1,5 + 1) * 1", macros));
            // Blank input raises ArgumentException. Unknown macros, unbalanced brackets and two
            // operands with no operator raise FormatException. Division by zero throws instead of
            // giving infinity.
            Assert.Throws<ArgumentException>(() => evaluator.Evaluate(" ", macros));
            Assert.Throws<FormatException>(() => evaluator.Evaluate("SIGN_WIDTH", macros));
            Assert.Throws<FormatException>(() => evaluator.Evaluate("(1 + 2", macros));
            Assert.Throws<FormatException>(() => evaluator.Evaluate("10 20", macros));
            Assert.Throws<DivideByZeroException>(() => evaluator.Evaluate("1 / (2 - 2)", macros));
        }

        [Fact]
        public void SignatureSettingsRoundTripThroughConfigXml()
        {
            config.ShowDocumentPreview = true;
            config.SignaturePage = "dynamic";
            config.SignatureWidth = 200.5;
            config.SignatureLocation = "Milano";
            config.SignatureImageType = "Custom";
            config.CustomSignatureImage = "/tmp/stamp.png";
            config.Pkcs11Automatic = false;
            config.Pkcs11LibraryPath = "/usr/lib/softhsm/libsofthsm2.so";
            config.ApiKey = "KEY-123";
            config.Save();
            // Changed after saving, so the true value read back below can only come from the file.
            config.ShowDocumentPreview = false;

            DSCConfigXML read = (DSCConfigXML)Activator.CreateInstance(typeof(DSCConfigXML), true);
            Assert.True(read.ShowDocumentPreview);
            Assert.Equal("dynamic", read.SignaturePage);
            Assert.Equal(200.5, read.SignatureWidth);
            Assert.Equal("Milano", read.SignatureLocation);
            // The image type is read back in lower case.
            Assert.Equal("custom", read.SignatureImageType);
            Assert.Equal("/tmp/stamp.png", read.CustomSignatureImage);
            Assert.False(read.Pkcs11Automatic);
            Assert.Equal("/usr/lib/softhsm/libsofthsm2.so", read.Pkcs11LibraryPath);
            Assert.Equal("KEY-123", read.ApiKey);
            // The API key round-trips but must not appear as plain text in the settings file.
            Assert.DoesNotContain("KEY-123", File.ReadAllText(read.configFilename));
            // Puts automatic PKCS#11 and the logo image type back on the shared singleton and
            // saves them to the file.
            config.Pkcs11Automatic = true;
            config.SignatureImageType = "logo";
            config.Save();
        }

        /// <summary>
        /// Compares within 0.01. The constant hash sends every value to the same bucket, so
        /// near-equal values are never separated by hash before Equals decides.
        /// </summary>
        private sealed class RoundedComparer : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 0.01; }
            public int GetHashCode(double value) { return 0; }
        }
    }
}
