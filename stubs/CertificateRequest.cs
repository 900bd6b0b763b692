// Stand-in for the framework's CertificateRequest, which Mono's System.Core lacks. It is compiled
// only outside Windows; the signing is handed to BouncyCastle.
using System.Collections.ObjectModel;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates
{
    internal sealed class CertificateRequest
    {
        private readonly string subjectName;

        private readonly RSA key;

        private readonly HashAlgorithmName hashAlgorithm;

        private readonly RSASignaturePadding padding;

        public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();

        public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            this.subjectName = subjectName;
            this.key = key;
            this.hashAlgorithm = hashAlgorithm;
            this.padding = padding;
        }

        /// <summary>
        /// Builds an X.509 v3 certificate whose subject and issuer are both subjectName, carrying
        /// every extension in CertificateExtensions, and signs it with the key.
        /// </summary>
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            AsymmetricCipherKeyPair pair = DotNetUtilities.GetRsaKeyPair(key);
            X509Name name = new X509Name(subjectName);
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // Dates go to the generator unchecked here, unlike the framework's CreateSelfSigned,
            // which throws when notAfter is earlier than notBefore.
            generator.SetNotBefore(notBefore.UtcDateTime);
            generator.SetNotAfter(notAfter.UtcDateTime);
            generator.SetPublicKey(pair.Public);
            foreach (X509Extension extension in CertificateExtensions)
            {
                generator.AddExtension(new DerObjectIdentifier(extension.Oid.Value), extension.Critical, Asn1Object.FromByteArray(extension.RawData));
            }
            string algorithm = hashAlgorithm.Name + "WITHRSA" + (padding == RSASignaturePadding.Pss ? "ANDMGF1" : "");
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory(algorithm, pair.Private));
            // The certificate returned here carries no private key, unlike the framework's
            // CreateSelfSigned, which attaches the key it signed with.
            return new X509Certificate2(certificate.GetEncoded());
        }
    }
}
