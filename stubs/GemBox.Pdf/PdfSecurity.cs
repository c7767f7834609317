// Stand-in for GemBox.Pdf's signing classes: a detached CMS (SHA-256, signer certificate
// included) made with BouncyCastle, with a key from the user's store or on a PKCS#11 token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GemBox.Pdf.Security
{
    public class InvalidPdfPasswordException : Exception
    {
        public InvalidPdfPasswordException(string message, Exception inner) : base(message, inner) { }
    }

    public enum PdfSignatureFormat { PKCS7, CAdES }

    public enum PdfSignatureLevel { None, PAdES_B_B, PAdES_B_T, PAdES_B_LT, PAdES_B_LTA }

    public sealed class PdfCertificate
    {
        internal PdfCertificate(byte[] rawData) { Inner = new X509Certificate2(rawData); }

        internal X509Certificate2 Inner { get; }

        public string Subject => Inner.Subject;

        public string SubjectCommonName => Inner.GetNameInfo(X509NameType.SimpleName, false);
    }

    public class PdfDigitalId
    {
        private readonly X509Certificate2 certificate;

        public PdfDigitalId(X509Certificate2 certificate) { this.certificate = certificate; }

        internal virtual X509Certificate2 SigningCertificate => certificate;

        internal string CertificateSubject => SigningCertificate.Subject;

        internal virtual ISignatureFactory CreateSignatureFactory()
        {
            RSA rsa = certificate.GetRSAPrivateKey();
            if (rsa == null) throw new CryptographicException("The certificate has no RSA private key.");
            AsymmetricCipherKeyPair pair = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true));
            return new Asn1SignatureFactory("SHA256WITHRSA", pair.Private);
        }
    }

    public sealed class PdfSigner
    {
        public PdfSigner(PdfDigitalId digitalId) { DigitalId = digitalId; }

        internal PdfDigitalId DigitalId { get; }

        public PdfSignatureFormat SignatureFormat { get; set; }

        public PdfSignatureLevel SignatureLevel { get; set; }

        /// <summary>
        /// SignatureFormat and SignatureLevel are never read in this stub, so every signature comes
        /// out as the same plain detached CMS with SHA-256 and the signer certificate, unlike
        /// GemBox.Pdf, which uses them to add CAdES attributes and to build the chosen PAdES level.
        /// </summary>
        internal byte[] CreateCms(byte[] content)
        {
            Org.BouncyCastle.X509.X509Certificate certificate = new X509CertificateParser().ReadCertificate(DigitalId.SigningCertificate.RawData);
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(DigitalId.CreateSignatureFactory(), certificate));
            generator.AddCertificate(certificate);
            return generator.Generate(new CmsProcessableByteArray(content), false).GetEncoded();
        }
    }

    /// <summary>Loads a PKCS#11 library through Pkcs11Interop.</summary>
    public sealed class PdfPkcs11Module : IDisposable
    {
        private readonly IPkcs11Library library;

        public PdfPkcs11Module(string libraryPath, bool multiThreaded)
        {
            ComponentInfo.CheckLicense();
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath,
                multiThreaded ? AppType.MultiThreaded : AppType.SingleThreaded);
            Tokens = new List<PdfPkcs11Token>();
            foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
            {
                // An uninitialized token (SoftHSM always shows one) holds nothing to sign with.
                if (slot.GetTokenInfo().TokenFlags.TokenInitialized) Tokens.Add(new PdfPkcs11Token(slot));
            }
        }

        public IList<PdfPkcs11Token> Tokens { get; }

        public void Dispose()
        {
            foreach (PdfPkcs11Token token in Tokens) token.Close();
            library.Dispose();
        }
    }

    public sealed class PdfPkcs11Token
    {
        private readonly ISlot slot;
        private ISession session;

        internal PdfPkcs11Token(ISlot slot) { this.slot = slot; }

        internal ISession Session => session ?? (session = slot.OpenSession(SessionType.ReadOnly));

        public void Login(string pin)
        {
            Session.Login(CKU.CKU_USER, pin);
        }

        public void Logout()
        {
            Session.Logout();
        }

        /// <summary>
        /// Each certificate with a key of the same CKA_ID: the private key once logged in, else the
        /// public key, since private objects are hidden before login.
        /// </summary>
        public IList<PdfPkcs11DigitalId> DigitalIds
        {
            get
            {
                List<PdfPkcs11DigitalId> result = new List<PdfPkcs11DigitalId>();
                IObjectAttributeFactory attributes = Session.Factories.ObjectAttributeFactory;
                foreach (IObjectHandle handle in Session.FindAllObjects(new List<IObjectAttribute> { attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) }))
                {
                    List<IObjectAttribute> values = Session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                    byte[] id = values[1].GetValueAsByteArray();
                    IObjectHandle key = FindKey(CKO.CKO_PRIVATE_KEY, id) ?? FindKey(CKO.CKO_PUBLIC_KEY, id);
                    if (key != null) result.Add(new PdfPkcs11DigitalId(this, id, new PdfCertificate(values[0].GetValueAsByteArray())));
                }
                return result;
            }
        }

        internal IObjectHandle FindKey(CKO keyClass, byte[] id)
        {
            IObjectAttributeFactory attributes = Session.Factories.ObjectAttributeFactory;
            List<IObjectHandle> keys = Session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, keyClass),
                attributes.Create(CKA.CKA_ID, id)
            });
            return keys.Count > 0 ? keys[0] : null;
        }

        internal void Close()
        {
            if (session != null) session.Dispose();
            session = null;
        }
    }

    public sealed class PdfPkcs11DigitalId : PdfDigitalId
    {
        private readonly PdfPkcs11Token token;
        private readonly byte[] id;

        internal PdfPkcs11DigitalId(PdfPkcs11Token token, byte[] id, PdfCertificate certificate) : base(certificate.Inner)
        {
            this.token = token;
            this.id = id;
            Certificate = certificate;
        }

        public PdfCertificate Certificate { get; }

        /// <summary>The signature is computed on the token; the key never leaves it.</summary>
        internal override ISignatureFactory CreateSignatureFactory()
        {
            IObjectHandle key = token.FindKey(CKO.CKO_PRIVATE_KEY, id);
            if (key == null) throw new CryptographicException("The private key is not available; log in to the token first.");
            return new TokenSignatureFactory(token.Session, key);
        }

        private sealed class TokenSignatureFactory : ISignatureFactory
        {
            private readonly ISession session;
            private readonly IObjectHandle key;

            internal TokenSignatureFactory(ISession session, IObjectHandle key)
            {
                this.session = session;
                this.key = key;
            }

            public object AlgorithmDetails => new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);

            public IStreamCalculator<IBlockResult> CreateCalculator() => new TokenSignatureCalculator(session, key);
        }

        private sealed class TokenSignatureCalculator : IStreamCalculator<IBlockResult>
        {
            private readonly ISession session;
            private readonly IObjectHandle key;
            private readonly MemoryStream data = new MemoryStream();

            internal TokenSignatureCalculator(ISession session, IObjectHandle key)
            {
                this.session = session;
                this.key = key;
            }

            public Stream Stream => data;

            public IBlockResult GetResult()
            {
                using (IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS))
                    return new SimpleBlockResult(session.Sign(mechanism, key, data.ToArray()));
            }
        }
    }
}
