using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("DigitalSignatureClient.Tests.ExitLast", "DigitalSignatureClient.Tests")]
[assembly: TestCaseOrderer("DigitalSignatureClient.Tests.ExitLast", "DigitalSignatureClient.Tests")]

namespace DigitalSignatureClient.Tests
{
    /// <summary>
    /// Settings under a temporary folder, and GemBox's free key set before product code runs.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dsc-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            GemBox.Pdf.ComponentInfo.SetLicense("FREE-LIMITED-KEY");
            // Mono's certmgr can't read every PKCS#12 file BouncyCastle writes, and the store can't
            // pair every key it imports with its certificate, so either one is made again.
            for (int attempt = 0; attempt < 5 && !ImportIntoUserStore(TestPdf.NewCertificateWithKey(SignerName)); attempt++) { }
        }

        internal const string SignerName = "Mario Rossi";

        /// <summary>
        /// Puts a certificate and its key into Mono's CurrentUser My store, as a user does.
        /// </summary>
        private static bool ImportIntoUserStore(byte[] pfx)
        {
            string pfxFile = Path.Combine(Root, "signer.pfx");
            File.WriteAllBytes(pfxFile, pfx);
            X509Certificate2 certificate = new X509Certificate2(pfx, "test");
            File.WriteAllBytes(Path.Combine(Root, "signer.cer"), certificate.RawData);
            if (!Run("certmgr", "-importKey -c -p test My \"" + pfxFile + "\"").Contains("1 keys(s) imported")
                || !Run("certmgr", "-add -c My \"" + Path.Combine(Root, "signer.cer") + "\"").Contains("1 certificate(s) added"))
                return false;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Cast<X509Certificate2>().Any(c => c.HasPrivateKey);
        }

        private static string Run(string program, string arguments)
        {
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        internal static void Init() { }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        internal static string NewFolder(string name)
        {
            string folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

namespace DigitalSignatureClient.Tests
{
    /// <summary>
    /// File > Exit ends Windows Forms for the whole process under Mono, so the job tests run after
    /// the other classes and the exit test last.
    /// </summary>
    public sealed class ExitLast : Xunit.ITestCollectionOrderer, Xunit.Sdk.ITestCaseOrderer
    {
        public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections)
        {
            return System.Linq.Enumerable.OrderBy(collections, c => c.DisplayName.EndsWith(".JobTests"));
        }

        public System.Collections.Generic.IEnumerable<T> OrderTestCases<T>(System.Collections.Generic.IEnumerable<T> testCases) where T : Xunit.Abstractions.ITestCase
        {
            return System.Linq.Enumerable.OrderBy(testCases, t => t.TestMethod.Method.Name.Contains("Exit"));
        }
    }
}
