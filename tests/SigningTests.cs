/*
 * Exercises signing and certificate checks end to end. The first test puts a CA-issued certificate
 * and its key on a SoftHSM token and logs in through Pkcs11Service. It signs with
 * CadesSigningService through the card's sign callback, then checks the CMS with BouncyCastle and
 * by uploading it. The CA test fetches the server's hash list and expects trust only for an
 * unexpired certificate whose CA is listed. CertificateSelectionTests covers reading the user's
 * store and choosing among certificates from console input.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EImzaClient.Models;
using EImzaClient.Services;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace EImzaClient.Tests;

[Collection("server")]
public class SigningTests(StandInServer server)
{
    [Fact]
    public async Task CardSignatureVerifiesNamesItsCertificateAndIsAccepted()
    {
        using var signerCert = StandInServer.CreateCertificate("CN=Kart Sahibi, O=Test, C=TR", server.Ca, DateTimeOffset.Now.AddMonths(6));
        SoftHsm.CreateToken(signerCert);
        var document = "%PDF-1.7 kartla imzalanan belge"u8.ToArray();
        var id = await server.CreateRequestAsync("Kart ile", document);

        using var card = new Pkcs11Service(SoftHsm.Module);
        // A wrong PIN must fail with CKR_PIN_INCORRECT first. The next Login call closes that
        // session, whose Logout may throw, before opening a new one.
        Assert.Equal(CKR.CKR_PIN_INCORRECT, Assert.Throws<Pkcs11Exception>(() => card.Login("0000")).RV);
        // The token holds one certificate and one key under a shared CKA_ID, so exactly one entry
        // is expected.
        var info = Assert.Single(card.Login(SoftHsm.Pin));
        // CadesSigningService gets the certificate and a callback, and the signature bytes come
        // from the token through Pkcs11Service.Sign in the open session.
        var cms = new CadesSigningService().Sign(document, info.Certificate, data => Pkcs11Service.Sign(info, data));

        var signed = new CmsSignedData(cms);
        var signer = Assert.Single(signed.GetSignerInfos().GetSigners());
        var bcCert = new X509CertificateParser().ReadCertificate(signerCert.RawData);
        Assert.True(signer.Verify(bcCert));
        Assert.Equal(document, ((CmsProcessableByteArray)signed.SignedContent).GetByteArray());
        // The signing-certificate-v2 signed attribute must name the signer. Its hash is SHA-256
        // over the certificate's DER bytes, and its issuer name and serial must match the
        // certificate's.
        var essCert = SigningCertificateV2.GetInstance(
            signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2].AttrValues[0]).GetCerts()[0];
        Assert.Equal(SHA256.HashData(signerCert.RawData), essCert.GetCertHash());
        Assert.Equal(bcCert.IssuerDN.GetEncoded(), essCert.IssuerSerial.Issuer.GetNames()[0].Name.ToAsn1Object().GetEncoded());
        Assert.Equal(bcCert.SerialNumber, essCert.IssuerSerial.Serial.Value);

        // The server stores the signature only after verifying the CMS against the request's
        // document; a refusal would throw here.
        await new EImzaApiClient(server.Http, server.BaseUrl, StandInServer.ApiKey).UploadSignatureAsync(id, cms);
    }

    [Fact]
    public async Task CaCheckTrustsOnlyCertificatesWhoseCaIsInTheServersList()
    {
        var service = new CertificateService(server.Http);
        var trusted = await service.FetchTrustedCaHashesAsync(server.BaseUrl + "/api/trusted-ca-hashes");
        using var signerCert = StandInServer.CreateCertificate("CN=İmzacı", server.Ca, DateTimeOffset.Now.AddMonths(6));
        using var expired = StandInServer.CreateCertificate("CN=Süresi Dolmuş İmzacı", server.Ca, DateTimeOffset.Now.AddDays(-1));
        using var ca = X509CertificateLoader.LoadCertificate(server.Ca.RawData);
        // Adds the CA to the current user's intermediate store so that chain building can find the
        // signer's issuer. It is removed again in finally so the store is left as it was.
        using var intermediates = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
        intermediates.Open(OpenFlags.ReadWrite);
        intermediates.Add(ca);
        try
        {
            Assert.True(service.IsCertificateTrusted(signerCert, trusted));
            // The same certificate is rejected when the list lacks its CA's hash.
            Assert.False(service.IsCertificateTrusted(signerCert, new TrustedCaHashList { Hashes = { "00" } }));
            // This certificate is issued by the listed CA but expired a day ago, so it is
            // rejected.
            Assert.False(service.IsCertificateTrusted(expired, trusted));
        }
        finally
        {
            intermediates.Remove(ca);
        }

        // An unknown path must fail with a message naming the URL. xUnit's ThrowsAsync<Exception>
        // matches exactly Exception, not a subclass.
        var failure = await Assert.ThrowsAsync<Exception>(() => service.FetchTrustedCaHashesAsync(server.BaseUrl + "/yok"));
        Assert.Contains(server.BaseUrl + "/yok", failure.Message);
    }
}

public class CertificateSelectionTests
{
    [Fact]
    public void StoreGivesOnlyUnexpiredCertificatesWithTheirKey()
    {
        using var valid = StandInServer.CreateCertificate("CN=Geçerli", null, DateTimeOffset.Now.AddYears(1));
        using var expired = StandInServer.CreateCertificate("CN=Süresi Dolmuş", null, DateTimeOffset.Now.AddDays(-1));
        // Reloading only the raw bytes gives a copy of the certificate without its private key.
        using var keyless = X509CertificateLoader.LoadCertificate(
            StandInServer.CreateCertificate("CN=Anahtarsız", null, DateTimeOffset.Now.AddYears(1)).RawData);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var added = new[] { valid, expired, keyless };
        foreach (var cert in added) store.Add(cert);
        try
        {
            // GetSmartCardCertificates is expected to return unexpired certificates that have a
            // private key. The real store may hold other entries, so only these three are checked.
            var found = new CertificateService(new HttpClient()).GetSmartCardCertificates().Select(c => c.Thumbprint).ToList();
            Assert.Contains(valid.Thumbprint, found);
            Assert.DoesNotContain(expired.Thumbprint, found);
            Assert.DoesNotContain(keyless.Thumbprint, found);
        }
        finally
        {
            foreach (var cert in added) store.Remove(cert);
        }
    }

    [Fact]
    public void SelectCertificateTakesOneOrReadsTheChoice()
    {
        using var first = StandInServer.CreateCertificate("CN=Birinci", null, DateTimeOffset.Now.AddYears(1));
        using var second = StandInServer.CreateCertificate("CN=İkinci", null, DateTimeOffset.Now.AddYears(1));
        var output = Console.Out;
        // Console output is redirected during the calls and restored in finally.
        Console.SetOut(new StringWriter());
        try
        {
            // With a single certificate it is expected back without any input being read.
            Assert.Same(first, CertificateService.SelectCertificate(new() { first }));
            // Input '2' is expected to choose the second entry, so choices count from 1;
            // non-numeric input gives null.
            Console.SetIn(new StringReader("2\n"));
            Assert.Same(second, CertificateService.SelectCertificate(new() { first, second }));
            Console.SetIn(new StringReader("x\n"));
            Assert.Null(CertificateService.SelectCertificate(new() { first, second }));
        }
        finally
        {
            Console.SetOut(output);
        }
    }
}
