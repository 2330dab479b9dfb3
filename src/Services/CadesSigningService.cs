/*
 * Builds a CAdES-style CMS SignedData that carries the data inside it. The signed attributes are
 * built once: content type, signing time, SHA-256 message digest, signing-certificate-v2 and a
 * MIME type. Their DER SET encoding goes to a signing delegate, either the certificate's RSA key
 * or a caller's function. The same attribute table and the returned signature then go to
 * BouncyCastle's generator. There, ExternalSignatureFactory and ExternalSignatureCalculator
 * replace its own signing step with the precomputed bytes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace EImzaClient.Services
{
    // CMS signedAttributes oluşturulur, imzalanır, CmsSignedData şablonuna gömülür
    public class CadesSigningService
    {
        /// <summary>
        /// Signs in-process with the certificate's RSA private key, using SHA-256 and PKCS#1 v1.5
        /// padding. A certificate without an RSA private key throws before anything is built.
        /// </summary>
        public byte[] Sign(byte[] dataToSign, X509Certificate2 signerCert)
        {
            var rsa = signerCert.GetRSAPrivateKey()
                ?? throw new InvalidOperationException("RSA private key bulunamadı.");
            return SignInternal(dataToSign, signerCert, attrBytes =>
                rsa.SignData(attrBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        /// <summary>
        /// signFunc gets the DER bytes of the signed-attribute SET. It must return a raw signature
        /// that matches the algorithm BuildCmsSignedData picks: ECDSA if the certificate has an EC
        /// public key, else RSA.
        /// </summary>
        public byte[] Sign(byte[] dataToSign, X509Certificate2 signerCert, Func<byte[], byte[]> signFunc)
        {
            return SignInternal(dataToSign, signerCert, signFunc);
        }

        private byte[] SignInternal(byte[] dataToSign, X509Certificate2 signerCert, Func<byte[], byte[]> signFunc)
        {
            // The attributes are built once and passed unchanged to BuildCmsSignedData, so the
            // signing time and digests that were signed are the ones written into the signer info.
            var signedAttrs = BuildSignedAttributes(dataToSign, signerCert);

            // Canonical DER: explicit SET wrapper (0x31 0x len <attrs>)
            var setTemplate = new DerSet(signedAttrs.ToAsn1EncodableVector());
            // CMS verifiers hash signed attributes in their DER SET form, so the signature must
            // cover exactly these bytes.
            byte[] toSign = setTemplate.GetEncoded("DER");

            var signature = signFunc(toSign);

            return BuildCmsSignedData(dataToSign, signerCert, signedAttrs, signature);
        }

        // RFC 5652 zorunlu attribute'ları + ESSCertIDv2
        private static AttributeTable BuildSignedAttributes(byte[] data, X509Certificate2 signerCert)
        {
            var attrs = new Asn1EncodableVector();

            // 1. content-type = pkcs7-data
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.ContentType,
                new DerSet(CmsObjectIdentifiers.Data)));

            // 2. signing-time
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.SigningTime,
                new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(DateTime.UtcNow))));

            // 3. message-digest
            var messageDigest = System.Security.Cryptography.SHA256.HashData(data);
            // The digest covers the whole content with SHA-256, the same hash the signature
            // algorithm uses.
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                CmsAttributes.MessageDigest,
                new DerSet(new DerOctetString(messageDigest))));

            // 4. ESSCertIDv2 — signing-certificate-v2 (1.2.840.113549.1.9.16.2.47)
            var certHash = System.Security.Cryptography.SHA256.HashData(signerCert.RawData);
            // certHash is the SHA-256 of the certificate's full DER encoding, which ties the
            // signature to this exact certificate.
            var signingCertificateV2 = BuildEssCertV2(certHash, signerCert);
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47"),
                new DerSet(signingCertificateV2)));

            // 5. MIME türü (özel OID)
            string mimeType = DetectMimeType(data);
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(
                new DerObjectIdentifier("0.4.0.1733.2.1"),
                new DerSet(new DerUtf8String(mimeType))));

            return new AttributeTable(attrs);
        }

        private static string DetectMimeType(byte[] data)
        {
            // Input shorter than four bytes, or input whose leading bytes match none of the fixed
            // signatures below, falls back to text/plain. The JPEG check reads only three bytes.
            if (data.Length >= 4)
            {
                if (data[0]==0x25 && data[1]==0x50 && data[2]==0x44 && data[3]==0x46) return "application/pdf";
                if (data[0]==0xFF && data[1]==0xD8 && data[2]==0xFF)                    return "image/jpeg";
                if (data[0]==0x89 && data[1]==0x50 && data[2]==0x4E && data[3]==0x47)  return "image/png";
                if (data[0]==0xD0 && data[1]==0xCF && data[2]==0x11 && data[3]==0xE0)  return "application/msword";
                if (data[0]==0x50 && data[1]==0x4B && data[2]==0x03 && data[3]==0x04) return "application/zip";
            }
            return "text/plain";
        }

        private static DerSequence BuildEssCertV2(byte[] certHash, X509Certificate2 cert)
        {
            var sha256 = new AlgorithmIdentifier(
                new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"));  // id-sha256

            // The issuer-serial pair names the certificate by issuer and serial number.
            // SerialNumber is a hex string parsed in base 16; for example, "0A1B" becomes 2587.
            var issuerSerial = new DerSequence(
                new GeneralNames(new GeneralName(GeneralName.DirectoryName,
                    X509Name.GetInstance(cert.IssuerName.RawData))),
                new DerInteger(new BigInteger(cert.SerialNumber, 16)));

            var essCertIdV2 = new DerSequence(
                sha256,
                new DerOctetString(certHash),
                issuerSerial);

            // The single ESSCertIDv2 goes into the certs sequence, and that goes into the outer
            // SigningCertificateV2 sequence without the optional policies field.
            return new DerSequence(new DerSequence(essCertIdV2));
        }

        // CmsSignedData şablonu oluştur, signedAttrs ile signerInfo'yu yeniden kur
        private static byte[] BuildCmsSignedData(
            byte[] content, X509Certificate2 signerCert,
            AttributeTable signedAttrs, byte[] signature)
        {
            // BouncyCastle needs its own certificate type, so the .NET certificate is parsed again
            // from its DER bytes.
            var bcCert = new X509CertificateParser().ReadCertificate(signerCert.RawData);

            var gen = new CmsSignedDataGenerator();

            // ECDSA sertifika mı? İmza şemasını buna göre seç
            var ecdsa = signerCert.GetECDsaPublicKey();
            // The choice depends only on the key type in the certificate, not on how signFunc
            // actually signed.
            string sigAlg = ecdsa != null ? "SHA256withECDSA" : "SHA256withRSA";

            // SimpleAttributeTableGenerator hands back the prebuilt table unchanged, so the
            // attributes in the output match the bytes that were signed.
            var signerInfoGen = new SignerInfoGeneratorBuilder()
                .WithSignedAttributeGenerator(new SimpleAttributeTableGenerator(signedAttrs))
                .Build(new ExternalSignatureFactory(sigAlg, signature), bcCert);

            gen.AddSignerInfoGenerator(signerInfoGen);
            // Only the signer's own certificate is embedded; no chain certificates are added.
            gen.AddCertificates(CollectionUtilities.CreateStore(new[] { bcCert }));

            var processable = new CmsProcessableByteArray(content);
            // With encapsulate set to true, the content is stored inside the SignedData, so the
            // result is an attached signature.
            var cmsSignedData = gen.Generate(processable, encapsulate: true);
            return cmsSignedData.GetEncoded();
        }
    }

    // Dış imzayı BouncyCastle CmsSignedDataGenerator'a enjekte eder
    internal class ExternalSignatureFactory : Org.BouncyCastle.Crypto.ISignatureFactory
    {
        private readonly string _algorithm;
        private readonly byte[] _precomputedSignature;

        public ExternalSignatureFactory(string algorithm, byte[] signature)
        {
            _algorithm = algorithm;
            _precomputedSignature = signature;
        }

        /// <summary>
        /// Gives the signature algorithm identifier recorded for the signer. It must describe how
        /// the precomputed bytes were made.
        /// </summary>
        public object AlgorithmDetails
        {
            get
            {
                // ECDSA sertifikalarda ECDSA; RSA sertifikalarda RSA algo
                if (_algorithm.Contains("ECDSA", StringComparison.OrdinalIgnoreCase))
                    return new AlgorithmIdentifier(
                        Org.BouncyCastle.Asn1.X9.X9ObjectIdentifiers.ECDsaWithSha256);
                return new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption);
            }
        }

        public Org.BouncyCastle.Crypto.IStreamCalculator<Org.BouncyCastle.Crypto.IBlockResult> CreateCalculator()
        {
            // Each calculator returns the same precomputed signature.
            return new ExternalSignatureCalculator(_precomputedSignature);
        }
    }

    /// <summary>
    /// Stream takes the bytes BouncyCastle would sign, but GetResult ignores them and returns the
    /// signature passed in. That signature must therefore already cover the same encoded
    /// attributes.
    /// </summary>
    internal class ExternalSignatureCalculator : Org.BouncyCastle.Crypto.IStreamCalculator<Org.BouncyCastle.Crypto.IBlockResult>
    {
        private readonly byte[] _signature;

        public Stream Stream { get; } = new System.IO.MemoryStream();

        public ExternalSignatureCalculator(byte[] signature)
        {
            _signature = signature;
        }

        public Org.BouncyCastle.Crypto.IBlockResult GetResult() => new SimpleBlockResult(_signature);
    }
}
