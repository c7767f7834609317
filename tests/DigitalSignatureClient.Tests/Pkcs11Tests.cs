/*
 * Makes a SoftHSM2 token once, in the static constructor of SoftHsmToken, to stand in for a smart
 * card. A C# static constructor runs once, on first use of the class, so JobTests get the same
 * token. The constructor writes a config for a fresh tokens folder and sets SOFTHSM2_CONF. It then
 * makes a key pair and certificate through TestPdf, initialises a token, and stores the private
 * key, public key and certificate in it with pkcs11-tool. Pkcs11Tests points the settings at that
 * library before each test, then checks signing, a wrong PIN, and the library path and library
 * checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.solvivo.signature;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using ValreVik.config;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    /// <summary>
    /// A SoftHSM2 token made for the run, standing in for a smart card: an RSA key and its
    /// certificate under one CKA_ID. The settings point the custom PKCS#11 library at SoftHSM.
    /// </summary>
    internal static class SoftHsmToken
    {
        internal const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        internal const string Pin = "1234";
        internal const string SignerName = "Token Signer";
        internal static readonly X509Certificate Certificate;

        static SoftHsmToken()
        {
            TestEnvironment.Init();
            string folder = TestEnvironment.NewFolder("softhsm");
            Directory.CreateDirectory(Path.Combine(folder, "tokens"));
            // SOFTHSM2_CONF is set in this process, so softhsm2-util, pkcs11-tool and the library
            // loaded later all read this config. Processes started from here inherit the variable.
            File.WriteAllText(Path.Combine(folder, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(folder, "tokens") + "\nobjectstore.backend = file\nlog.level = ERROR\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(folder, "softhsm2.conf"));
            AsymmetricCipherKeyPair keys = TestPdf.NewKeyPair();
            Certificate = TestPdf.NewCertificate(keys, SignerName);
            File.WriteAllBytes(Path.Combine(folder, "key.der"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(keys.Private).GetDerEncoded());
            File.WriteAllBytes(Path.Combine(folder, "pub.der"), SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keys.Public).GetDerEncoded());
            File.WriteAllBytes(Path.Combine(folder, "cert.der"), Certificate.GetEncoded());
            // --free takes the first free slot, and the user PIN 1234 is the one the tests log in
            // with.
            Run("softhsm2-util", "--init-token --free --label dsc --pin " + Pin + " --so-pin 0000");
            foreach (string type in new[] { "privkey", "pubkey", "cert" })
            {
                // Maps each pkcs11-tool object type to its DER file. All three objects go in under
                // id 01, so the key and certificate pair up on the token.
                string file = Path.Combine(folder, type == "privkey" ? "key.der" : type == "pubkey" ? "pub.der" : "cert.der");
                Run("pkcs11-tool", "--module " + Library + " --login --pin " + Pin + " --write-object " + file + " --type " + type + " --id 01 --label signer");
            }
        }

        internal static void UseAsCustomLibrary()
        {
            // Turns off automatic detection and names the SoftHSM library as the custom PKCS#11
            // library.
            DSCConfigXML.Instance.Pkcs11Automatic = false;
            DSCConfigXML.Instance.Pkcs11LibraryPath = Library;
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A failing tool throws with its combined output. Because this happens inside the
                // static constructor, the first use of SoftHsmToken fails with a
                // TypeInitializationException.
                if (process.ExitCode != 0) throw new InvalidOperationException(program + " failed: " + output);
            }
        }
    }

    public class Pkcs11Tests
    {
        /// <summary>
        /// Runs before each test and restores the library path, which
        /// LibraryPathAndLibraryChecksReportTheirErrors changes. The first call also triggers the
        /// token setup.
        /// </summary>
        public Pkcs11Tests()
        {
            SoftHsmToken.UseAsCustomLibrary();
        }

        [Fact]
        public void DocumentIsSignedOnTheToken()
        {
            string subject;
            byte[] pdf;
            using (MemoryStream signed = SignPDF.signDocument(DSCConfigXML.Instance, "Approvazione", "Roma", TestPdf.Create(1),
                SoftHsmToken.Pin, SoftHsmToken.SignerName, out subject))
                pdf = signed.ToArray();
            // The signature must verify against the token's certificate, and the returned subject
            // must equal .NET's Subject string for that certificate.
            Assert.Equal(SoftHsmToken.Certificate, TestPdf.VerifySignature(pdf));
            Assert.Equal(new System.Security.Cryptography.X509Certificates.X509Certificate2(SoftHsmToken.Certificate.GetEncoded()).Subject, subject);
            // The token must list exactly one common name, the signer's.
            Assert.Equal(new[] { SoftHsmToken.SignerName }, LogicalCertificateStore.GetPKICertificatesCommonNames());
        }

        [Fact]
        public void WrongPinFails()
        {
            string subject;
            // Signs with "0000", the SO PIN given at setup, not the user PIN. The failure must
            // carry the PKCS#11 code CKR_PIN_INCORRECT.
            Exception refused = Assert.ThrowsAny<Exception>(() => SignPDF.signDocument(DSCConfigXML.Instance, "", "", TestPdf.Create(1), "0000", SoftHsmToken.SignerName, out subject));
            Assert.Contains("CKR_PIN_INCORRECT", refused.Message);
        }

        [Fact]
        public void LibraryPathAndLibraryChecksReportTheirErrors()
        {
            DSCConfigXML.Instance.Pkcs11LibraryPath = Path.Combine(TestEnvironment.Root, "missing.so");
            // A configured path to a missing file makes ResolveLibraryPath throw
            // FileNotFoundException. Once the setting is restored, it resolves to the SoftHSM
            // library.
            Assert.Throws<FileNotFoundException>(() => Pkcs11ProviderDetector.ResolveLibraryPath());
            SoftHsmToken.UseAsCustomLibrary();
            Assert.Equal(SoftHsmToken.Library, Pkcs11ProviderDetector.ResolveLibraryPath());

            string notALibrary = Path.Combine(TestEnvironment.Root, "not-a-library.so");
            File.WriteAllText(notALibrary, "text");
            // TestLibrary reports problems in Error instead of throwing. A text file gives some
            // error, a missing file gives exactly "File not found.", and SoftHSM gives no error
            // and a token present.
            Assert.False(string.IsNullOrEmpty(Pkcs11ProviderDetector.TestLibrary(notALibrary).Error));
            Assert.Equal("File not found.", Pkcs11ProviderDetector.TestLibrary(Path.Combine(TestEnvironment.Root, "missing.so")).Error);
            Pkcs11ProviderInfo token = Pkcs11ProviderDetector.TestLibrary(SoftHsmToken.Library);
            Assert.Null(token.Error);
            Assert.True(token.HasToken);
        }
    }
}
