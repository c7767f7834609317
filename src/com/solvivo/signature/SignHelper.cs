/*
 * Builds CMS/PKCS#7 signatures with the .NET SignedCms API from a Windows certificate, and returns
 * a certificate's subject string.
 */
using ValreVik.config;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509;
using NLog;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace com.solvivo.signature
{
    class SignHelper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// With Detached true the signed content is left out of the output. Only the signer
        /// certificate is embedded, not its chain. Passing false for silent lets the provider show
        /// prompts such as a PIN dialog.
        /// </summary>
        public static byte[] signMessage(byte[] Message, X509Certificate2 SignerCertificate, bool Detached)
        {
            CmsSigner cmsSigner = new CmsSigner(SignerCertificate);
            cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
            ContentInfo contentInfo = new ContentInfo(Message);
            SignedCms signedCms = new SignedCms(contentInfo, Detached);
            signedCms.ComputeSignature(cmsSigner, false);
            return signedCms.Encode();
        }

        internal static string GetCertificateSubject(X509Certificate2 x509Certificate2)
        {
            return x509Certificate2.Subject;
        }
    }
}
