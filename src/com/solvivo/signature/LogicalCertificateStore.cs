/*
 * Finds certificates usable for signing, both in the current user's personal Windows certificate
 * store and on a PKCS#11 token. For store certificates, only those with a private key are
 * considered, and each is identified by its subject DN as rendered by BouncyCastle. As a result,
 * the names listed by getCertificates have the same form that getCertificateByName compares
 * against. ValidatePrivateKey checks that a chosen certificate's key can be opened, and reports
 * every failure as a CryptographicException. GetPKICertificatesCommonNames gets the middleware
 * path from Pkcs11ProviderDetector and lists the certificate common names found on the first
 * token.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ValreVik.config;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using GemBox.Pdf;
using GemBox.Pdf.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace com.solvivo.signature
{
    internal class LogicalCertificateStore
    {

        /// <summary>
        /// Returns the first certificate that has a private key and whose subject DN string equals
        /// certificateName exactly, or null if none matches. Unlike getCertificates, this does not
        /// skip expired certificates.
        /// </summary>
        public static X509Certificate2 getCertificateByName(String certificateName)
        {
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadOnly);

            X509Certificate2 cert = null;
            X509CertificateParser certificateParser = new X509CertificateParser();

            foreach (X509Certificate2 certificate in certStore.Certificates)
            {
                if (certificate.HasPrivateKey)
                {
                    // Re-parsing RawData with BouncyCastle yields the DN in the same string form
                    // getCertificates returns, so a name picked from that list matches here.
                    X509Certificate parsedCertificate = certificateParser.ReadCertificate(certificate.RawData);

                    if (certificateName.Equals(parsedCertificate.SubjectDN.ToString()))
                    {
                        cert = certificate;
                        break;
                    }
                }

            }

            return cert;
        }

        /// <summary>
        /// Checks run in order: no certificate, then no private key, then a key that cannot be
        /// opened or reports a non-positive size.
        /// </summary>
        public static void ValidatePrivateKey(X509Certificate2 certificate)
        {
            if (certificate == null) throw new CryptographicException("No certificate has been selected.");
            if (!certificate.HasPrivateKey) throw new CryptographicException("The selected certificate does not have an associated private key.");

            try
            {
                // Reading PrivateKey and KeySize makes the cryptographic provider open the key, so
                // access problems surface here rather than later when signing.
                using (AsymmetricAlgorithm key = certificate.PrivateKey)
                {
                    if (key == null) throw new CryptographicException("The private key associated with the selected certificate cannot be opened.");
                    int keySize = key.KeySize;
                    if (keySize <= 0) throw new CryptographicException("The private key associated with the selected certificate is not usable.");
                }
            }
            catch (CryptographicException ex)
            {
                // The CryptographicExceptions thrown inside the try are also caught here, so
                // callers see this prefixed message with the inner message appended.
                throw new CryptographicException("The private key associated with the selected certificate is not accessible. " +
                    "Windows cryptographic provider returned: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                // Other exception types are converted, so callers only need to handle
                // CryptographicException.
                throw new CryptographicException("The private key associated with the selected certificate could not be opened. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Opens the store on every get and returns the subject DNs of certificates that have a
        /// private key and have not expired, in store enumeration order.
        /// </summary>
        public static List<string> getCertificates
        {
            get
            {
                List<string> certificates = new List<string>();
                X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certStore.Open(OpenFlags.ReadOnly);

                if (certStore.Certificates != null)
                {
                    foreach (X509Certificate2 certificate in certStore.Certificates)
                    {
                        if (certificate.HasPrivateKey)
                        {
                            // The expiration is read as a local-time string, parsed back with the
                            // current culture, and compared with the local time now, so a
                            // certificate that expires later today is still listed.
                            if (DateTime.Parse(certificate.GetExpirationDateString()) >= DateTime.Now)
                            {
                                X509CertificateParser certParser = new X509CertificateParser();
                                X509Certificate parsedCertificate = certParser.ReadCertificate(certificate.RawData);
                                certificates.Add(parsedCertificate.SubjectDN.ToString());
                            }
                        }
                    }
                }
                return certificates;
            }
        }

        /// <summary>
        /// Re-decodes the certificate's to-be-signed DER bytes to read the subject name; any
        /// decoding failure is rethrown as CertificateEncodingException with the original exception
        /// as inner.
        /// </summary>
        public static X509Name GetSubjectX509Principal(X509Certificate cert)
        {
            try
            {
                TbsCertificateStructure c = TbsCertificateStructure.GetInstance(
                        Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(cert.GetTbsCertificate()));

                return c.Subject;
            }
            catch (Exception e)
            {
                throw new CertificateEncodingException("Could not extract subject", e);
            }
        }

        public static List<String> GetPKICertificatesCommonNames()
        {
            var result = new List<string>();

            // Throws if no usable PKCS#11 library is configured or detected, and this method does
            // not catch that exception.
            var libraryPath = Pkcs11ProviderDetector.ResolveLibraryPath();

            // The GemBox license must be set before PdfPkcs11Module is created.
            ComponentInfo.SetLicense("YOUR-GEMBOX-PDF-LICENSE-KEY");

            using (var pkcs11Module = new PdfPkcs11Module(libraryPath, true))
            {
                // No tokens means no card or reader, which yields an empty list rather than an
                // error.
                if (pkcs11Module.Tokens == null || pkcs11Module.Tokens.Count == 0) return result;
                // Only the first token is read; any other tokens are ignored.
                var token = pkcs11Module.Tokens[0];

                IList<PdfPkcs11DigitalId> availableDigitalIds = token.DigitalIds;

                foreach (PdfPkcs11DigitalId digitalId in availableDigitalIds)
                {
                    // Digital IDs without a certificate are skipped.
                    if (digitalId.Certificate != null)
                        result.Add(digitalId.Certificate.SubjectCommonName);
                }

            }
            return result;
        }
    }
}
