/*
 * Builds the inputs the signing tests need and inspects their outputs without going through the
 * product code. Create writes blank PdfSharp documents, optionally password-protected. NewKeyPair,
 * NewCertificate and NewCertificateWithKey produce a self-signed RSA certificate and a PKCS#12
 * bundle for the certificate store. VerifySignature and Rects read a signed file as Latin-1 text
 * and pull values out with regular expressions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfSharp.Pdf;

namespace DigitalSignatureClient.Tests
{
    /// <summary>PDFs, certificates and signature checks made by the tests themselves.</summary>
    internal static class TestPdf
    {
        internal static string Create(int pages, string userPassword = null)
        {
            // Eight hex characters of a new GUID keep file names apart within the shared test
            // root.
            string path = Path.Combine(TestEnvironment.Root, "doc-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
            using (PdfDocument document = new PdfDocument())
            {
                for (int i = 0; i < pages; i++) document.AddPage();
                // The password is set only when one is passed, so the default call gives an
                // unprotected file.
                if (userPassword != null) document.SecuritySettings.UserPassword = userPassword;
                document.Save(path);
            }
            return path;
        }

        internal static AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        internal static Org.BouncyCastle.X509.X509Certificate NewCertificate(AsymmetricCipherKeyPair keys, string commonName)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=" + commonName + ", O=SolviVo Tests");
            // Ticks give each certificate a fresh serial. Issuer and subject are the same name,
            // and the certificate is signed with its own private key, so it is self-signed.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Backdated by a day so the certificate is already valid when used.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(keys.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
        }

        /// <summary>A certificate with its private key, as a PKCS#12 file protected by "test".</summary>
        internal static byte[] NewCertificateWithKey(string commonName)
        {
            AsymmetricCipherKeyPair keys = NewKeyPair();
            Org.BouncyCastle.X509.X509Certificate certificate = NewCertificate(keys, commonName);
            Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
            // The private key is stored with a one-certificate chain under the alias "key".
            store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            MemoryStream pfx = new MemoryStream();
            // This password must match the one used when the bundle is opened and imported.
            store.Save(pfx, "test".ToCharArray(), new SecureRandom());
            return pfx.ToArray();
        }

        internal static string Latin1(byte[] pdf)
        {
            // Latin-1 maps each byte to exactly one character, so string offsets equal byte
            // offsets; the byte-range checks rely on this.
            return Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
        }

        /// <summary>
        /// Checks the signature: its byte range covers the whole file but its own contents, and its
        /// CMS verifies over that range. Returns the signer certificate.
        /// </summary>
        internal static Org.BouncyCastle.X509.X509Certificate VerifySignature(byte[] pdf)
        {
            string text = Latin1(pdf);
            // Only the first /ByteRange in the file is checked.
            Match range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            if (!range.Success) throw new InvalidDataException("No signature byte range.");
            int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(range.Groups[i].Value)).ToArray();
            // For a range [0 a b c], the first part must start the file and the second must end
            // it: b + c equals the file length.
            if (r[0] != 0 || r[2] + r[3] != pdf.Length) throw new InvalidDataException("The byte range does not cover the file.");
            string hole = text.Substring(r[1], r[2] - r[1]);
            // The gap between a and b must be exactly the hex contents in angle brackets, with
            // nothing else left unsigned.
            if (!Regex.IsMatch(hole, "^<[0-9A-Fa-f]+>$")) throw new InvalidDataException("The range leaves out more than the contents.");
            byte[] contents = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(hole.Trim('<', '>'));
            // The signed bytes are the first a bytes followed by c bytes starting at offset b.
            byte[] signed = pdf.Take(r[1]).Concat(pdf.Skip(r[2]).Take(r[3])).ToArray();
            CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(signed), contents);
            // Exactly one signer is required, and exactly one certificate in the CMS must match
            // its ID.
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Org.BouncyCastle.X509.X509Certificate certificate = cms.GetCertificates().EnumerateMatches(signer.SignerID).Single();
            if (!signer.Verify(certificate)) throw new InvalidDataException("The CMS signature does not verify.");
            return certificate;
        }

        /// <summary>The widget rectangles of the file: llx, lly, urx, ury each.</summary>
        internal static double[][] Rects(byte[] pdf)
        {
            // Collects every /Rect array in the file in order. The numbers are parsed with the
            // invariant culture, so the decimal point is read the same way under any locale.
            return Regex.Matches(Latin1(pdf), @"/Rect\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]").Cast<Match>()
                .Select(m => Enumerable.Range(1, 4).Select(i => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }
    }
}
